/*
 * Internal contract that combines per-question scores, each with an optional weight, into one
 * total.
 */
using System.Text.Json;

namespace Bio.Core.FormSetDC.Actions
{
    /// <summary>
    /// 总分计算策略接口
    /// </summary>
    internal interface ITotalScoreStrategy
    {
        double CalculateTotalScore(List<(double score, double? weight)> individualScores, JsonElement? options);
    }
}
