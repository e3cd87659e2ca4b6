/*
 * Holds the in-memory state of one patient event's form set. Answers and question visibility are
 * keyed by QuestionKey (card, optional sub-card instance, question). It also holds card
 * visibility, config values and visible options, plus the instance tree with its parent, owner and
 * link relations, and a log of answer changes made during an edit. The Try getters report a
 * default of visible or an empty option list when nothing is stored. Writers add a key before
 * setting its answer. AddQuestionKey and AddSubCard ignore duplicates. RemoveSubCard clears every
 * map that refers to one instance but leaves its child instances to the caller.
 */
using System.Collections.Concurrent;
using Bio.Models;

namespace Bio.Core.FormSetDC;

/// <summary>
/// 一个患者事件的表单集数据盒子：答案、可见性、题目配置、可见选项、子卡片树和本次编辑的变化记录。
/// 由 FormsetDataboxService 创建和写入，规则处理器通过 IReadonlyFormsetDatabox 只读访问。
/// </summary>
public class FormsetDatabox : IReadonlyFormsetDatabox
{
    /// <summary>
    /// A key counts as added when it is present here, not when its value is non-null, because
    /// AddQuestionKey stores null.
    /// </summary>
    private readonly Dictionary<QuestionKey, object?> _answers = new();
    // 题目ID -> 键（按加载与新增顺序）
    private readonly Dictionary<Guid, List<QuestionKey>> _questionKeys = new();
    private readonly Dictionary<QuestionKey, bool> _questionVisibleStatus = new();
    private readonly Dictionary<Guid, bool> _cardVisibleStatus = new();
    private readonly Dictionary<QuestionKey, ConcurrentDictionary<string, string>> _questionConfigValues = new();
    private readonly Dictionary<QuestionKey, List<string>> _questionVisibleOptions = new();
    // 子卡片树：卡片ID -> 实例（按顺序）；实例 -> 所属卡片、父实例、关联实例
    private readonly Dictionary<Guid, List<Guid>> _cardSubCardIds = new();
    /// <summary>
    /// Also serves as the registry of known instances: AddSubCard and RemoveSubCard decide
    /// membership by this map alone.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _subCardOwnerCardIds = new();
    /// <summary>
    /// A null value marks a top-level instance. GetValueOrDefault also yields null for an id
    /// missing here, so such ids count as top-level too.
    /// </summary>
    private readonly Dictionary<Guid, Guid?> _subCardParents = new();
    /// <summary>
    /// Holds only existing links; clearing a link removes the entry instead of storing null.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _linkedSubCardIds = new();
    private readonly Dictionary<QuestionKey, QuestionValueChange> _questionValueChanges = new();
    /// <summary>
    /// Filled by SetQuestionToTableColumn, which leaves the answerLogic and answerConfig fields
    /// null.
    /// </summary>
    private readonly Dictionary<Guid, (Guid mappingID, Guid cardId, string mappingTableName, string columnName, string? answerLogic, string? answerConfig)> _questionToTableColumn = new();

    public FormsetDatabox(patient_event patientEvent, form_form_set formSet)
    {
        PatientEvent = patientEvent;
        FormSet = formSet;
        PatientEventID = patientEvent.id;
        PatientID = patientEvent.patient_id;
        FormSetID = formSet.id;
        FormSetName = formSet.name;
        ProjectID = formSet.project_id;
    }

    public patient_event PatientEvent { get; }
    public form_form_set FormSet { get; }

    public Guid PatientEventID { get; }
    public string PatientEventName { get; set; } = string.Empty;
    public Guid FormSetID { get; }
    public string? FormSetName { get; }
    public Guid PatientID { get; set; }
    public Guid? ProjectID { get; }

    /// <summary>
    /// 按子卡片实例的卡片可见性，键为 (cardId, subCardId)
    /// </summary>
    public Dictionary<(Guid cardId, Guid? subCardId), bool> ScopedCardVisibleStatus { get; } = new();

    /// <summary>
    /// 表单ID -> 完成度（0-100）
    /// </summary>
    public Dictionary<Guid, decimal> FormCompletedPercent { get; } = new();
    public decimal FormSetCompletedPercent { get; set; }

    public List<string> DataLoadingWarnings { get; } = new();

    /// <summary>
    /// Yields keys grouped by question id, each group in the order its keys were added.
    /// </summary>
    public IEnumerable<QuestionKey> AllQuestionKeys => _questionKeys.Values.SelectMany(keys => keys);

    #region 读取

    public bool TryGetQuestionToTableColumn(Guid questionId, out (Guid mappingID, Guid cardId, string mappingTableName, string columnName, string? answerLogic, string? answerConfig) mapping)
        => _questionToTableColumn.TryGetValue(questionId, out mapping);

    public bool TryGetQuestionAnswer(QuestionKey key, out object? answerValue)
        => _answers.TryGetValue(key, out answerValue);

    /// <summary>
    /// 顶层实例（没有父实例）
    /// </summary>
    public IReadOnlyList<Guid> GetSubCardIdList(Guid cardId)
        => GetAllSubCardIdList(cardId).Where(id => _subCardParents.GetValueOrDefault(id) == null).ToList();

    /// <summary>
    /// 父实例为 parentSubCardId 的实例
    /// </summary>
    public IReadOnlyList<Guid> GetSubCardIdList(Guid cardId, Guid parentSubCardId)
        => GetAllSubCardIdList(cardId).Where(id => _subCardParents.GetValueOrDefault(id) == parentSubCardId).ToList();

    /// <summary>
    /// 该卡片在本事件中的全部实例，不论父实例
    /// </summary>
    public IReadOnlyList<Guid> GetAllSubCardIdList(Guid cardId)
        => _cardSubCardIds.TryGetValue(cardId, out var ids) ? ids : Array.Empty<Guid>();

    /// <summary>
    /// Returns false when no card-level status was ever set, but still reports visible, so callers
    /// can use the out value directly.
    /// </summary>
    public bool TryGetCardVisibility(Guid cardId, out bool isVisible)
    {
        if (_cardVisibleStatus.TryGetValue(cardId, out isVisible)) return true;
        isVisible = true;
        return false;
    }

    /// <summary>
    /// 实例范围内的有效可见性（实例、祖先实例、卡片级，默认可见）
    /// </summary>
    public bool TryGetCardVisibility(Guid cardId, Guid? subCardId, out bool isVisible)
    {
        // Always returns true, because the resolver always produces a value.
        isVisible = FormsetScopeResolver.IsCardEffectivelyVisible(FormSet, this, cardId, subCardId);
        return true;
    }

    public bool TryGetQuestionVisibility(QuestionKey key, out bool isVisible)
    {
        if (_questionVisibleStatus.TryGetValue(key, out isVisible)) return true;
        isVisible = true;
        return false;
    }

    /// <summary>
    /// configValue is reset first, so a miss at either the question level or the config-key level
    /// yields null.
    /// </summary>
    public bool TryGetQuestionConfigValue(QuestionKey questionKey, string configKey, out string? configValue)
    {
        configValue = null;
        return _questionConfigValues.TryGetValue(questionKey, out var config) && config.TryGetValue(configKey, out configValue);
    }

    public bool TryGetQuestionVisibleOptions(QuestionKey questionKey, out List<string> visibleOptions)
    {
        // Returns the stored list itself, so changes made by the caller affect the databox. On a
        // miss it returns a new empty list together with false.
        if (_questionVisibleOptions.TryGetValue(questionKey, out visibleOptions!)) return true;
        visibleOptions = new List<string>();
        return false;
    }

    /// <summary>
    /// Returns the live key list for the question, or an empty array when none was added.
    /// </summary>
    public IReadOnlyCollection<QuestionKey> GetQuestionKeysForQuestionId(Guid questionId)
        => _questionKeys.TryGetValue(questionId, out var keys) ? keys : Array.Empty<QuestionKey>();

    public bool TryGetQuestionValueChange(QuestionKey key, out QuestionValueChange change)
        => _questionValueChanges.TryGetValue(key, out change!);

    public bool TryGetLinkedSubCardId(Guid subCardId, out Guid linkedSubCardId)
        => _linkedSubCardIds.TryGetValue(subCardId, out linkedSubCardId);

    /// <summary>
    /// 反向关联：关联到 subCardId 的实例
    /// </summary>
    public IReadOnlyList<Guid> GetLinkedSubCardIdList(Guid subCardId)
        => _linkedSubCardIds.Where(kv => kv.Value == subCardId).Select(kv => kv.Key).ToList();

    public bool TryGetSubCardParent(Guid subCardId, out Guid? parentSubCardId)
        => _subCardParents.TryGetValue(subCardId, out parentSubCardId);

    public bool TryGetSubCardOwnerCardId(Guid subCardId, out Guid ownerCardId)
        => _subCardOwnerCardIds.TryGetValue(subCardId, out ownerCardId);

    public IReadOnlyDictionary<QuestionKey, QuestionValueChange> QuestionValueChanges => _questionValueChanges;

    #endregion

    #region 写入（FormsetDataboxService 与 FormsetService 使用）

    /// <summary>
    /// A null column_name is stored as an empty string, and the mapping id comes from
    /// column_definition_id.
    /// </summary>
    public void SetQuestionToTableColumn(form_question question)
        => _questionToTableColumn[question.id] = (question.column_definition_id, question.card_id, question.table_name, question.column_name ?? string.Empty, null, null);

    /// <summary>
    /// 加入一个键，答案为空、可见；已存在则不变
    /// </summary>
    public void AddQuestionKey(QuestionKey key)
    {
        // Re-adding an existing key keeps its current answer and visibility instead of resetting
        // them.
        if (_answers.ContainsKey(key)) return;
        _answers[key] = null;
        _questionVisibleStatus[key] = true;
        if (!_questionKeys.TryGetValue(key.QuestionId, out var keys))
            _questionKeys[key.QuestionId] = keys = new List<QuestionKey>();
        keys.Add(key);
    }

    public void SetAnswer(QuestionKey key, object? value) => _answers[key] = value;

    public void SetCardVisibility(Guid cardId, bool isVisible) => _cardVisibleStatus[cardId] = isVisible;

    public void SetQuestionVisibility(QuestionKey key, bool isVisible) => _questionVisibleStatus[key] = isVisible;

    /// <summary>
    /// Merges configs: incoming entries overwrite matching config keys, and keys not in the
    /// incoming set are kept.
    /// </summary>
    public void SetQuestionConfig(QuestionKey key, ConcurrentDictionary<string, string> config)
    {
        if (!_questionConfigValues.TryGetValue(key, out var current))
            _questionConfigValues[key] = current = new ConcurrentDictionary<string, string>();
        foreach (var kv in config) current[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Replaces the whole option list for the key.
    /// </summary>
    public void SetQuestionVisibleOptions(QuestionKey key, List<string> options) => _questionVisibleOptions[key] = options;

    public void AddSubCard(Guid cardId, Guid subCardId, Guid? parentSubCardId)
    {
        // An id that is already known is ignored, even under a different card, so the first card
        // and parent recorded stay in place.
        if (_subCardOwnerCardIds.ContainsKey(subCardId)) return;
        if (!_cardSubCardIds.TryGetValue(cardId, out var ids))
            _cardSubCardIds[cardId] = ids = new List<Guid>();
        ids.Add(subCardId);
        _subCardOwnerCardIds[subCardId] = cardId;
        _subCardParents[subCardId] = parentSubCardId;
    }

    /// <summary>
    /// A null link removes any existing link for the instance.
    /// </summary>
    public void SetLinkedSubCard(Guid subCardId, Guid? linkedSubCardId)
    {
        if (linkedSubCardId.HasValue) _linkedSubCardIds[subCardId] = linkedSubCardId.Value;
        else _linkedSubCardIds.Remove(subCardId);
    }

    /// <summary>
    /// 移除一个实例及其全部键、答案、状态与关联（不含子实例）
    /// </summary>
    public void RemoveSubCard(Guid subCardId)
    {
        // An unknown instance is a no-op. Removing both outgoing and incoming links leaves no
        // entry pointing at the removed id.
        if (!_subCardOwnerCardIds.Remove(subCardId, out var cardId)) return;
        _cardSubCardIds[cardId].Remove(subCardId);
        _subCardParents.Remove(subCardId);
        _linkedSubCardIds.Remove(subCardId);
        foreach (var linked in _linkedSubCardIds.Where(kv => kv.Value == subCardId).Select(kv => kv.Key).ToList())
            _linkedSubCardIds.Remove(linked);
        foreach (var key in ScopedCardVisibleStatus.Keys.Where(k => k.subCardId == subCardId).ToList())
            ScopedCardVisibleStatus.Remove(key);
        // The inner lists are changed while the outer dictionary is not. The ToList snapshot keeps
        // the loop from changing a list it is still enumerating. A question whose keys are all
        // removed keeps an empty list.
        foreach (var keys in _questionKeys.Values)
        {
            foreach (var key in keys.Where(k => k.SubCardId == subCardId).ToList())
            {
                keys.Remove(key);
                _answers.Remove(key);
                _questionVisibleStatus.Remove(key);
                _questionConfigValues.Remove(key);
                _questionVisibleOptions.Remove(key);
                _questionValueChanges.Remove(key);
            }
        }
    }

    /// <summary>
    /// 记录本次编辑中的答案变化；同一键保留最早的旧值
    /// </summary>
    public void RecordQuestionValueChange(QuestionKey key, object? oldValue, object? newValue)
    {
        // Example: an edit changes A to B, then a rule cascade changes B to C, so the stored
        // change becomes (A, C).
        if (_questionValueChanges.TryGetValue(key, out var existing)) oldValue = existing.OldValue;
        _questionValueChanges[key] = new QuestionValueChange(oldValue, newValue);
    }

    /// <summary>
    /// After clearing, the next change recorded for a key keeps the old value it is given.
    /// </summary>
    public void ClearQuestionValueChanges() => _questionValueChanges.Clear();

    #endregion
}
