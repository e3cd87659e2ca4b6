using System.Collections.Concurrent;

namespace Bio.Core.FormSetDC;

/// <summary>
/// 联动规则一次执行返回的数据变化，由 FormsetService 应用到数据盒子。
/// </summary>
public class DataboxChanges
{
    /// <summary>
    /// 答案变化；值为 null 表示清空答案
    /// </summary>
    public Dictionary<QuestionKey, object?> AnswerChanges { get; } = new();

    /// <summary>
    /// 卡片级可见性变化
    /// </summary>
    public Dictionary<Guid, bool> CardVisibilityChanges { get; } = new();

    /// <summary>
    /// 按子卡片实例的卡片可见性变化
    /// </summary>
    public Dictionary<(Guid CardId, Guid? SubCardId), bool> ScopedCardVisibilityChanges { get; } = new();

    /// <summary>
    /// 题目可见性变化
    /// </summary>
    public Dictionary<QuestionKey, bool> QuestionVisibilityChanges { get; } = new();

    /// <summary>
    /// 题目配置变化（如 image_hotspot_url、image_hotspots）
    /// </summary>
    public Dictionary<QuestionKey, ConcurrentDictionary<string, string>> QuestionConfigChanges { get; } = new();

    /// <summary>
    /// 可见选项变化；空列表表示隐藏全部选项
    /// </summary>
    public Dictionary<QuestionKey, List<string>> OptionVisibilityChanges { get; } = new();

    /// <summary>
    /// 子卡片关联变化（存于 linked_card_sub_id）；值为 null 表示解除关联
    /// </summary>
    public Dictionary<(Guid CardId, Guid SubCardId), Guid?> LinkedSubCardChanges { get; } = new();

    /// <summary>
    /// 要删除的子卡片实例
    /// </summary>
    public HashSet<(Guid CardId, Guid SubCardId)> SubCardDeleteChanges { get; } = new();

    /// <summary>
    /// 要清除的耗材使用记录
    /// </summary>
    public HashSet<(Guid QuestionId, Guid? SubCardId)> ConsumableUsageClearChanges { get; } = new();

    public bool HasChanges()
    {
        return AnswerChanges.Count > 0
            || CardVisibilityChanges.Count > 0
            || ScopedCardVisibilityChanges.Count > 0
            || QuestionVisibilityChanges.Count > 0
            || QuestionConfigChanges.Count > 0
            || OptionVisibilityChanges.Count > 0
            || LinkedSubCardChanges.Count > 0
            || SubCardDeleteChanges.Count > 0
            || ConsumableUsageClearChanges.Count > 0;
    }
}

/// <summary>
/// 本次编辑（含其触发的规则级联）中一个答案的变化
/// </summary>
public sealed record QuestionValueChange(object? OldValue, object? NewValue);
