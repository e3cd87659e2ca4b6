/*
 * Stores three C# scoring scripts as strings. Each script reads answers and writes Score through
 * names it never declares (question1 to question3, QuestionDict, Score, LogInfo, LogError), so
 * whatever runs them must supply those names. On any exception, each script sets Score to 0.
 */
using System;
using System.Collections.Generic;

namespace Bio.Core.FormSetDC.Actions
{
    public static class ScoreScriptExample
    {
        /// <summary>
        /// Sums three per-question scores. Question1: no gives 1, yes gives 2. Question2: mild,
        /// moderate and severe give 1, 2 and 3. Question3 is read as a number: 1 up to 10, 2
        /// strictly between 10 and 20, 3 from 20 up. Unmatched or unparsable answers score 0.
        /// Example: yes, severe, 15 gives 2+3+2=7, plus 2 for the yes-with-severe combination, so
        /// 9.
        /// </summary>
        public static string SimpleYesNoExample = @"
// 初始化答案变量
double answer1 = 0;
double answer2 = 0;
double answer3 = 0;

// 记录日志
LogInfo(""开始计算评分"");

try {
    // 问题1评分规则 (是/否题)
    if (question1 as string == ""否"") {
        answer1 = 1;
    } else if (question1 as string == ""是"") {
        answer1 = 2;
    }
    
    // 问题2评分规则 (程度题)
    string q2 = question2 as string;
    if (q2 == ""轻度"") {
        answer2 = 1;
    } else if (q2 == ""中度"") {
        answer2 = 2;
    } else if (q2 == ""重度"") {
        answer2 = 3;
    }
    
    // 问题3评分规则 (数值范围)
    double q3Value = 0;
    if (question3 != null && double.TryParse(question3.ToString(), out q3Value)) {
        if (q3Value > 10 && q3Value < 20) {
            answer3 = 2;
        } else if (q3Value >= 20) {
            answer3 = 3;
        } else {
            answer3 = 1;
        }
    }
    
    // 计算总分
    double totalScore = answer1 + answer2 + answer3;
    
    // 可以添加更复杂的逻辑
    if (answer1 == 2 && answer2 == 3) {
        totalScore += 2; // 特殊组合加分
    }
    
    // 输出格式化
    totalScore = Math.Round(totalScore * 10) / 10; // 保留一位小数
    
    // 设置最终分数
    Score = totalScore;
    
    LogInfo($""评分计算完成: {totalScore}"");
}
catch (Exception ex) {
    LogError(""评分计算出错"", ex);
    Score = 0; // 出错时使用默认值
}
";

        /// <summary>
        /// Question1 must be a List&lt;string&gt;, otherwise the score stays 0. Each entry adds its
        /// weight, so duplicates count twice: A, C and D give 1+3-1=3.
        /// </summary>
        public static string MultiSelectExample = @"
// 初始化答案变量
double totalScore = 0;

try {
    // 处理多选题
    var selections = question1 as System.Collections.Generic.List<string>;
    if (selections != null) {
        foreach (var item in selections) {
            switch (item) {
                case ""选项A"": totalScore += 1; break;
                case ""选项B"": totalScore += 2; break;
                case ""选项C"": totalScore += 3; break;
                case ""选项D"": totalScore -= 1; break; // 负分选项
            }
        }
    }
    
    // 设置最终分数
    Score = totalScore;
}
catch (Exception ex) {
    LogError(""多选题评分计算出错"", ex);
    Score = 0;
}
";

        /// <summary>
        /// Maps question1 to question9 from QuestionDict to 0–3 each, so totals run 0–27. The
        /// severity text is only logged, never stored in Score; a total of 12 logs moderate.
        /// </summary>
        public static string PHQ9Example = @"
// PHQ-9抑郁量表评分脚本
double totalScore = 0;
string severity = """";

try {
    // 处理9个问题的答案
    for (int i = 1; i <= 9; i++) {
        var questionKey = $""question{i}"";
        var answer = QuestionDict[questionKey] as string;
        
        // 将答案转换为分数
        double score = 0;
        switch (answer) {
            case ""完全没有"": score = 0; break;
            case ""有几天"": score = 1; break;
            case ""一半以上时间"": score = 2; break;
            case ""几乎每天"": score = 3; break;
        }
        
        totalScore += score;
        LogInfo($""问题{i}得分: {score}"");
    }
    
    // 确定抑郁严重程度
    if (totalScore >= 0 && totalScore <= 4) {
        severity = ""无抑郁"";
    } else if (totalScore >= 5 && totalScore <= 9) {
        severity = ""轻度抑郁"";
    } else if (totalScore >= 10 && totalScore <= 14) {
        severity = ""中度抑郁"";
    } else if (totalScore >= 15 && totalScore <= 19) {
        severity = ""中重度抑郁"";
    } else if (totalScore >= 20) {
        severity = ""重度抑郁"";
    }
    
    LogInfo($""PHQ-9总分: {totalScore}, 抑郁程度: {severity}"");
    
    // 设置最终分数
    Score = totalScore;
}
catch (Exception ex) {
    LogError(""PHQ-9评分计算出错"", ex);
    Score = 0;
}
";
    }
}
