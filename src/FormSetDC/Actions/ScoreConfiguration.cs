/*
 * Describes how a form's answers are scored: one rule per question naming its scoring strategy,
 * plus the total-score strategy name, its options and the output format settings.
 */
using System.Text.Json;

namespace Bio.Core.FormSetDC.Actions;

internal class ScoreConfiguration
{
    // 题目级别计分配置
    public List<QuestionScoringRule> QuestionScoringRules { get; set; } = new();

    // 总分计算策略
    public string TotalScoreStrategy { get; set; } = "Sum"; // Sum, WeightedSum, Average
    public JsonElement? TotalScoreOptions { get; set; } // 策略特定选项

    // 结果输出配置
    public string OutputFormat { get; set; } = "String"; // String, Number
    public int? OutputDecimals { get; set; } = 2; // 数值输出时的小数位数
}

internal class QuestionScoringRule
{
    public string ScoringStrategy { get; set; } = "ExactMatch"; // ExactMatch, NumericRange, DirectNumericValue, ValueMapping
    public JsonElement Rules { get; set; } // 策略特定的规则配置
    /// <summary>
    /// Among the total strategies, only weighted sum uses this, and it treats null as 1.
    /// </summary>
    public double? Weight { get; set; } // 该题目在总分中的权重
    public double DefaultValue { get; set; } = 0;
    public string? Description { get; set; }
}
