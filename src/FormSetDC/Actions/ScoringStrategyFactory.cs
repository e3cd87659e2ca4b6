/*
 * Maps a scoring strategy name to a question-scoring strategy instance, built once per factory
 * with the factory's logger and shared by every lookup.
 */
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.Actions;

/// <summary>
/// 计分策略工厂
/// </summary>
internal class ScoringStrategyFactory
{
    private readonly ILogger _logger;
    private readonly Dictionary<string, IQuestionScoringStrategy> _strategies;

    public ScoringStrategyFactory(ILogger logger)
    {
        _logger = logger;
        // Lookup ignores case, so "valuemapping" and "ValueMapping" resolve to the same instance.
        _strategies = new Dictionary<string, IQuestionScoringStrategy>(StringComparer.OrdinalIgnoreCase)
        {
            ["ExactMatch"] = new ExactMatchScoringStrategy(logger),
            ["NumericRange"] = new NumericRangeScoringStrategy(logger),
            ["DirectNumericValue"] = new DirectNumericValueScoringStrategy(logger),
            ["ValueMapping"] = new ValueMappingScoringStrategy(logger)
        };
    }

    public IQuestionScoringStrategy? GetStrategy(string strategyName)
    {
        // A null, empty or unknown name logs a warning and returns null, which the caller must
        // handle because no default strategy is substituted.
        if (string.IsNullOrEmpty(strategyName) || !_strategies.TryGetValue(strategyName, out var strategy))
        {
            _logger.LogWarning($"未找到名为 '{strategyName}' 的计分策略");
            return null;
        }
        return strategy;
    }
}
