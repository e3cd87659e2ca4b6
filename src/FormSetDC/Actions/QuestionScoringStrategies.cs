/*
 * Turns one question's answer into a numeric score using one of four rule formats, each given the
 * raw answer, a JSON rules element shaped for that strategy, and a fallback score. Exact match and
 * value mapping read the rules as a JSON object whose property names are answer texts and whose
 * values are scores. Numeric range reads an array of bound objects, and direct numeric value
 * ignores the rules. A null answer, or one that cannot be matched or parsed, gets the supplied
 * default.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.Actions;

/// <summary>
/// 精确匹配计分策略
/// </summary>
internal class ExactMatchScoringStrategy : IQuestionScoringStrategy
{
    private readonly ILogger _logger;

    public ExactMatchScoringStrategy(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Properties are checked in document order, and the first name equal to the answer text
    /// ignoring case wins: with rules {"Yes":2,"No":0} the answer "yes" scores 2 and "maybe" falls
    /// back to the default.
    /// </summary>
    public double CalculateScore(object answer, JsonElement rules, double defaultValue)
    {
        if (answer == null) return defaultValue;

        // 将答案转换为字符串进行匹配
        string answerStr = answer.ToString();
        if (string.IsNullOrEmpty(answerStr)) return defaultValue;

        // 遍历规则找出匹配项
        foreach (var rule in rules.EnumerateObject())
        {
            if (rule.Name.Equals(answerStr, StringComparison.OrdinalIgnoreCase))
            {
                return rule.Value.GetDouble();
            }
        }

        return defaultValue;
    }
}

/// <summary>
/// 数值范围计分策略
/// </summary>
internal class NumericRangeScoringStrategy : IQuestionScoringStrategy
{
    private readonly ILogger _logger;

    public NumericRangeScoringStrategy(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Rules are an array of objects with optional lowerBound, upperBound and score; a missing or
    /// null bound leaves that side open, and the first rule in array order whose range contains the
    /// answer supplies the score.
    /// </summary>
    public double CalculateScore(object answer, JsonElement rules, double defaultValue)
    {
        if (answer == null) return defaultValue;

        // 尝试将答案转换为数值
        if (!double.TryParse(answer.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double numericAnswer))
        {
            _logger.LogWarning($"数值范围计分策略: 无法将答案 '{answer}' 转换为数值，将使用默认分值");
            return defaultValue;
        }

        // 遍历范围规则
        foreach (var rangeRule in rules.EnumerateArray())
        {
            // 获取下界和上界
            double? lowerBound = null;
            if (rangeRule.TryGetProperty("lowerBound", out var lowerBoundElem))
            {
                if (!lowerBoundElem.ValueKind.Equals(JsonValueKind.Null))
                {
                    lowerBound = lowerBoundElem.GetDouble();
                }
            }

            double? upperBound = null;
            if (rangeRule.TryGetProperty("upperBound", out var upperBoundElem))
            {
                if (!upperBoundElem.ValueKind.Equals(JsonValueKind.Null))
                {
                    upperBound = upperBoundElem.GetDouble();
                }
            }

            // 获取分值
            if (!rangeRule.TryGetProperty("score", out var scoreElem))
            {
                _logger.LogWarning("数值范围计分策略: 规则中缺少score字段");
                continue;
            }

            double score = scoreElem.GetDouble();

            // 判断是否在范围内
            bool isInRange = true;
            // The lower bound is inclusive and the upper bound exclusive, so adjacent ranges do
            // not overlap: with ranges [open,18.5) scoring 1 and [18.5,24) scoring 2, the answer
            // 18.5 fails the first and scores 2.
            if (lowerBound.HasValue && numericAnswer < lowerBound.Value)
                isInRange = false;
            if (upperBound.HasValue && numericAnswer >= upperBound.Value)
                isInRange = false;

            if (isInRange)
            {
                return score;
            }
        }

        return defaultValue;
    }
}

internal class DirectNumericValueScoringStrategy : IQuestionScoringStrategy
{
    private readonly ILogger _logger;

    public DirectNumericValueScoringStrategy(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The parsed answer itself is the score and the rules are not read, so "3.5" scores 3.5 and
    /// only an unparsable answer yields the default.
    /// </summary>
    public double CalculateScore(object answer, JsonElement rules, double defaultValue)
    {
        if (answer == null) return defaultValue;

        // 尝试将答案转换为数值
        if (!double.TryParse(answer.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double numericAnswer))
        {
            _logger.LogWarning($"直接数值计分策略: 无法将答案 '{answer}' 转换为数值，将使用默认分值");
            return defaultValue;
        }
        return numericAnswer;
    }
}

/// <summary>
/// 值映射计分策略（适用于固定值映射到分数）
/// </summary>
internal class ValueMappingScoringStrategy : IQuestionScoringStrategy
{
    private readonly ILogger _logger;

    public ValueMappingScoringStrategy(ILogger logger)
    {
        _logger = logger;
    }

    public double CalculateScore(object answer, JsonElement rules, double defaultValue)
    {
        if (answer == null) return defaultValue;

        // 将答案转换为字符串
        string answerStr = answer.ToString();
        if (string.IsNullOrEmpty(answerStr)) return defaultValue;

        // 如果答案是List<string> (来自CHECKBOX题型)，则计算所有选项的加权和
        if (answer is List<string> multipleAnswers)
        {
            if (multipleAnswers.Count == 0) return defaultValue;

            double totalScore = 0;
            // Tracks whether any option matched at all, so a selection where nothing matches
            // returns the default rather than 0.
            bool hasMatchedRule = false;

            foreach (var singleAnswer in multipleAnswers)
            {
                bool matched = false;

                foreach (var rule in rules.EnumerateObject())
                {
                    if (rule.Name.Equals(singleAnswer, StringComparison.OrdinalIgnoreCase))
                    {
                        totalScore += rule.Value.GetDouble();
                        matched = true;
                        hasMatchedRule = true;
                        break;
                    }
                }

                if (!matched)
                {
                    _logger.LogDebug($"值映射计分策略: 多选答案中的选项 '{singleAnswer}' 没有对应的映射规则");
                }
            }

            // 如果没有任何选项匹配，则返回默认分值
            return hasMatchedRule ? totalScore : defaultValue;
        }

        // 单值答案
        foreach (var rule in rules.EnumerateObject())
        {
            // Single answers are looked up as in exact match, by case-insensitive property name in
            // document order.
            if (rule.Name.Equals(answerStr, StringComparison.OrdinalIgnoreCase))
            {
                return rule.Value.GetDouble();
            }
        }

        _logger.LogDebug($"值映射计分策略: 答案 '{answerStr}' 没有对应的映射规则，将使用默认分值");
        return defaultValue;
    }
}
