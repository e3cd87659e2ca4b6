/*
 * Internal contract that scores one answer against JSON rules, with a default value supplied.
 */
using System.Text.Json;

namespace Bio.Core.FormSetDC.Actions
{
    /// <summary>
    /// 题目计分策略接口
    /// </summary>
    internal interface IQuestionScoringStrategy
    {
        double CalculateScore(object answer, JsonElement rules, double defaultValue);
    }
}
