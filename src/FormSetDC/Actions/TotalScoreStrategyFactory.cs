/*
 * Resolves a total-score strategy name such as Sum, WeightedSum or Average to one shared instance,
 * created when the factory is built.
 */
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.Actions;

/// <summary>
/// 总分计分策略工厂
/// </summary>
internal class TotalScoreStrategyFactory
{
    private readonly ILogger _logger;
    private readonly Dictionary<string, ITotalScoreStrategy> _strategies;

    public TotalScoreStrategyFactory(ILogger logger)
    {
        _logger = logger;
        // Names match regardless of case.
        _strategies = new Dictionary<string, ITotalScoreStrategy>(StringComparer.OrdinalIgnoreCase)
        {
            ["Sum"] = new SumTotalScoreStrategy(logger),
            ["WeightedSum"] = new WeightedSumTotalScoreStrategy(logger),
            ["Average"] = new AverageTotalScoreStrategy(logger)
        };
    }

    public ITotalScoreStrategy? GetStrategy(string strategyName)
    {
        // A null, empty or unregistered name is logged as a warning and yields null rather than
        // falling back to Sum.
        if (string.IsNullOrEmpty(strategyName) || !_strategies.TryGetValue(strategyName, out var strategy))
        {
            _logger.LogWarning($"未找到名为 '{strategyName}' 的总分策略");
            return null;
        }
        return strategy;
    }
}
