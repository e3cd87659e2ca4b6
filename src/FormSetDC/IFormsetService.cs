/*
 * Contract for a form session bound to one visit and its form set. It reads and writes question
 * values, optionally inside a sub-card instance, answers status and visibility queries, and
 * reports completion. Changes surface through three events: completion refresh, any value change
 * in the form, and performance metrics for the UI layer. It is IAsyncDisposable, so its owner
 * should await disposal when finished.
 */
using Bio.Models;

namespace Bio.Core.FormSetDC;

/// <summary>
/// Both the visit entity and its id are exposed, alongside the form set entity.
/// </summary>
public interface IFormsetService : IAsyncDisposable
{
    Guid PatientEventID { get; }
    public patient_event PatientEvent { get; }
    public form_form_set FormSet { get; }
    /// <summary>
    /// 完成度变化事件，当相关数据发生变化并刷新完成度后触发
    /// </summary>
    event Action? OnCompletionPercentageChanged;
    
    /// <summary>
    /// 表单数据发生任何变化时触发事件
    /// </summary>
    event Action? OnQuestionValueChangedInForm;
    
    /// <summary>
    /// 性能指标事件，用于UI层监听性能数据
    /// </summary>
    event Action<FormsetPerformanceMetrics>? OnPerformanceMetrics;
    Task InitializeAsync();
    List<Guid> GetSubCardIdList(Guid cardId);
    /// <summary>
    /// GetSubCardIdList returns a mutable List, while GetAllSubCardIdList returns a read-only list;
    /// the databox view keeps the same split.
    /// </summary>
    IReadOnlyList<Guid> GetAllSubCardIdList(Guid cardId);
    Task<Guid> AddSubCard(Guid cardId);
    Task DeleteSubCard(Guid cardId, Guid subCardId);

    /// <summary>
    /// The value may be null. A null subCardId addresses the question outside any sub-card.
    /// triggerRules defaults to true, so callers must pass false explicitly to opt out.
    /// </summary>
    Task SetQuestionValue(form_question question, object? value, Guid? subCardId = null, bool triggerRules = true);
    object? GetQuestionValue(form_question question, Guid? subCardId = null);

    /// <summary>
    /// Returns a plain bool; the Strict variant below narrows multi-instance checks to the given
    /// subCardId.
    /// </summary>
    bool TryGetQuestionStatus(form_question question, Guid? subCardId = null);

    /// <summary>
    /// 精准的多实例题目状态求值方法
    /// 对于多实例卡片，仅检查指定的 subCardId 实例
    /// </summary>
    bool TryGetQuestionStatusStrict(form_question question, Guid? subCardId = null);

    bool TryGetCardStatus(Guid cardId);

    /// <summary>
    /// Visible options are returned as strings for one question, optionally within a sub-card.
    /// </summary>
    List<string> GetQuestionVisibleOptions(form_question question, Guid? subCardId = null);
    decimal GetFormCompletedPercent(Guid formId);
    decimal GetFormSetCompletedPercent();
    List<form_question> GetNoAnswerRequiredQuestionList();
    /// <summary>
    /// Takes (questionName, answer) pairs and returns (formName, answer) pairs; the ByCard and
    /// ByForm variants take a card or a form instead of an explicit list.
    /// </summary>
    List<(string formName, object answer)> GetSortedResult(List<(string questionName, object answer)> CardQuestionList);
    List<(string formName, object answer)> GetSortedResultByCard(form_card card);
    List<(string formName, object answer)> GetSortedResultByForm(form_form form);

    void NotifyQuestionValueChanged();

    /// <summary>
    /// All answers come back as a single string.
    /// </summary>
    string GetAllQuestionAnswer();

    /// <summary>
    /// 根据患者访视ID删除该访视定义的所有数据表（内置和动态表单）中的相关数据。
    /// </summary>
    /// <param name="patientEventId">要删除数据的患者访视ID。</param>
    /// <param name="cancellationToken">取消操作的令牌。</param>
    /// <returns>表示异步操作的任务，如果操作成功则为 true，否则为 false。</returns>
    Task<bool> DeletePatientEventDataAsync(Guid patientEventId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 获取加载过程中的警告信息列表
    /// </summary>
    /// <returns>警告信息列表</returns>
    List<string> GetDataLoadingWarnings();
}
