/*
 * Combines per-question scores, each paired with an optional weight, into one total by summing,
 * weighting or averaging. Each of the three strategies returns 0 for a null or empty list.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.Actions;

/// <summary>
/// 总分计算策略: 简单求和
/// </summary>
internal class SumTotalScoreStrategy : ITotalScoreStrategy
{
    private readonly ILogger _logger;

    public SumTotalScoreStrategy(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Weights are ignored here, so [(2, 0.5), (4, null)] totals 6.
    /// </summary>
    public double CalculateTotalScore(List<(double score, double? weight)> individualScores, JsonElement? options)
    {
        if (individualScores == null || individualScores.Count == 0) return 0;
        return individualScores.Sum(item => item.score);
    }
}

/// <summary>
/// 总分计算策略: 加权求和
/// </summary>
internal class WeightedSumTotalScoreStrategy : ITotalScoreStrategy
{
    private readonly ILogger _logger;

    public WeightedSumTotalScoreStrategy(ILogger logger)
    {
        _logger = logger;
    }

    public double CalculateTotalScore(List<(double score, double? weight)> individualScores, JsonElement? options)
    {
        if (individualScores == null || individualScores.Count == 0) return 0;

        double totalScore = 0;
        foreach (var (score, weight) in individualScores)
        {
            // A missing weight counts as 1, so [(2, 0.5), (4, null)] totals 2*0.5 + 4 = 5.
            double weightValue = weight ?? 1.0; // 默认权重为1
            totalScore += score * weightValue;
        }

        return totalScore;
    }
}

/// <summary>
/// 总分计算策略: 平均值
/// </summary>
internal class AverageTotalScoreStrategy : ITotalScoreStrategy
{
    private readonly ILogger _logger;

    public AverageTotalScoreStrategy(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Weights are ignored. The plain mean is rounded to roundingDigits from options, or to 2
    /// places if that is absent, so scores 1, 2 and 2 give 5/3, which becomes 1.67.
    /// </summary>
    public double CalculateTotalScore(List<(double score, double? weight)> individualScores, JsonElement? options)
    {
        if (individualScores == null || individualScores.Count == 0) return 0;

        int roundingDigits = 2; // 默认保留2位小数
        if (options != null && options?.TryGetProperty("roundingDigits", out var roundingDigitsElem) == true)
        {
            // The property must be a JSON integer or GetInt32 throws, and Math.Round then throws
            // for a digit count outside 0 to 15.
            roundingDigits = roundingDigitsElem.GetInt32();
        }

        double totalScore = individualScores.Sum(item => item.score);
        double average = totalScore / individualScores.Count;

        return Math.Round(average, roundingDigits);
    }
}
