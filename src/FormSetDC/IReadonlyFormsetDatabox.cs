/*
 * Read-only view of a FormsetDatabox. It exposes ids and names for the visit, form set, patient
 * and optional project, plus Try lookups that return whether data exists and pass the result
 * through an out parameter. Answers, visibility, config values and visible options are keyed by
 * QuestionKey, which can name a sub-card instance. Sub-cards can be navigated by owner card,
 * parent sub-card and linked sub-card.
 */
using Bio.Models;

namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// 提供 FormsetDatabox 的只读访问接口。
    /// 这些属性旨在供 IFormsetService 持有的副本使用，以调用子服务方法。
    /// </summary>
    public interface IReadonlyFormsetDatabox
    {
        Guid PatientEventID { get; }
        
        string PatientEventName { get; }
        
        Guid FormSetID { get; }

        string? FormSetName { get; }

        Guid PatientID { get; }

        Guid? ProjectID { get; }

        /// <summary>
        /// For a question id, the tuple holds the mapping id, owning card, target table and column,
        /// and optional answer logic and config strings.
        /// </summary>
        bool TryGetQuestionToTableColumn(Guid questionId, out (Guid mappingID, Guid cardId, string mappingTableName, string columnName, string? answerLogic, string? answerConfig) mapping);
        /// <summary>
        /// A true result can still carry a null answer, because the out value is nullable.
        /// </summary>
        bool TryGetQuestionAnswer(QuestionKey key, out object? answerValue);
        IReadOnlyList<Guid> GetSubCardIdList(Guid cardId);
        /// <summary>
        /// This overload checks a card as a whole; the overload taking subCardId checks one
        /// instance.
        /// </summary>
        bool TryGetCardVisibility(Guid cardId, out bool isVisible);
        
        /// <summary>
        /// 精准的多实例题目可见性检查方法
        /// 对于多实例卡片，仅检查指定的 QuestionKey.SubCardId 实例
        /// </summary>
        bool TryGetQuestionVisibility(QuestionKey key, out bool isVisible);
        bool TryGetQuestionConfigValue(QuestionKey questionKey, string configKey, out string? configValue);
        bool TryGetQuestionVisibleOptions(QuestionKey questionKey, out List<string> visibleOptions);
        /// <summary>
        /// One question id can map to several keys, so callers get a collection rather than a
        /// single key.
        /// </summary>
        IReadOnlyCollection<QuestionKey> GetQuestionKeysForQuestionId(Guid questionId);
        IReadOnlyList<Guid> GetAllSubCardIdList(Guid cardId);
        /// <summary>
        /// This overload lists only the sub-cards of a card that sit under the given parent
        /// sub-card.
        /// </summary>
        IReadOnlyList<Guid> GetSubCardIdList(Guid cardId, Guid parentSubCardId);
        bool TryGetCardVisibility(Guid cardId, Guid? subCardId, out bool isVisible);
        bool TryGetQuestionValueChange(QuestionKey key, out QuestionValueChange change);
        /// <summary>
        /// Returns one linked sub-card, while GetLinkedSubCardIdList returns every linked id as a
        /// list.
        /// </summary>
        bool TryGetLinkedSubCardId(Guid subCardId, out Guid linkedSubCardId);
        IReadOnlyList<Guid> GetLinkedSubCardIdList(Guid subCardId);
        /// <summary>
        /// The out parent is nullable, so a true result can still report no parent sub-card.
        /// </summary>
        bool TryGetSubCardParent(Guid subCardId, out Guid? parentSubCardId);
        bool TryGetSubCardOwnerCardId(Guid subCardId, out Guid ownerCardId);
    }
}
