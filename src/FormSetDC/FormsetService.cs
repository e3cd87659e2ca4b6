/*
 * Holds the answers of one patient event's form set in a databox and drives each edit through one
 * cycle. Each edit writes to the databox, runs the linker rules the change touches, applies what
 * those rules return, then refreshes completion percentages and raises the change events.
 * InitializeAsync must run first: it loads the event, picks the form set from static data, builds
 * the databox and runs every rule once. Rule runs cascade: objects changed by one round select the
 * rules for the next round, with a per-rule cap so cycles end. It also orders answers by the
 * designer's pre/next chains and serializes all answers as JSON.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using Bio.Core.FormSetDC.Actions;
using Bio.Core.FormSetDC.V2.Internal;
using Bio.Core.Services;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC;

/// <summary>
/// 一个患者事件的表单集服务：页面通过它显示和填写该事件的表单。
/// 由 FormSetServiceFactory 创建，拥有传入的作用域并随自身释放。
/// </summary>
public class FormsetService : IFormsetService
{
    private readonly AsyncServiceScope _serviceScope;
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    private readonly IStaticDataService _staticDataService;
    private readonly IFormsetDataboxService _databoxService;
    private readonly ILogger<FormsetService> _logger;
    private readonly IFormsetLinkerRuleExecutor _linkerRuleExecutor;
    /// <summary>
    /// Assigned by LoadDataObjectAsync and replaced wholesale when event data is deleted; unusable
    /// before InitializeAsync.
    /// </summary>
    private FormsetDatabox _dataObject = null!;

    public FormsetService(
        AsyncServiceScope serviceScope,
        IDbContextFactory<CubeDbContext> contextFactory,
        Guid patientEventID,
        IStaticDataService staticDataService,
        IFormsetDataboxService databoxService,
        ILogger<FormsetService> logger,
        IFormsetLinkerRuleExecutor linkerRuleExecutor)
    {
        _serviceScope = serviceScope;
        _contextFactory = contextFactory;
        PatientEventID = patientEventID;
        _staticDataService = staticDataService;
        _databoxService = databoxService;
        _logger = logger;
        _linkerRuleExecutor = linkerRuleExecutor;
    }

    public Guid PatientEventID { get; }
    public patient_event PatientEvent { get; private set; } = null!;
    public form_form_set FormSet { get; private set; } = null!;

    public event Action? OnCompletionPercentageChanged;
    /// <summary>
    /// Raised after every edit by AfterChangeAsync, and on demand by NotifyQuestionValueChanged.
    /// </summary>
    public event Action? OnQuestionValueChangedInForm;
    public event Action<FormsetPerformanceMetrics>? OnPerformanceMetrics;

    public async Task InitializeAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        // Wall-clock start and end go into the metrics; durations come from the stopwatch.
        var startTime = DateTime.Now;
        await using (var context = await _contextFactory.CreateDbContextAsync())
        {
            // The event is read without tracking; a missing event stops initialization with an
            // exception.
            PatientEvent = await context.patient_event.AsNoTracking().FirstOrDefaultAsync(e => e.id == PatientEventID)
                ?? throw new InvalidOperationException($"未找到患者事件 {PatientEventID}");
        }
        // The form set comes from cached static data, not from the database, so it must already be
        // loaded there.
        FormSet = _staticDataService.FormSetList.FirstOrDefault(fs => fs.id == PatientEvent.form_set_id)
            ?? throw new InvalidOperationException($"静态数据中未找到患者事件 {PatientEventID} 的表单集 {PatientEvent.form_set_id}");

        await LoadDataObjectAsync();
        // Runs after the load rules, so the first percentages reflect rule-driven answers and
        // visibility.
        await _databoxService.RefreshFormCompletedPercent(_dataObject, FormSet, RaisePerformanceMetrics);

        // Total and server durations are the same stopwatch reading here.
        RaisePerformanceMetrics(new FormsetPerformanceMetrics
        {
            OperationType = PerformanceOperationType.Initialization,
            TotalDurationMs = stopwatch.ElapsedMilliseconds,
            ServerDurationMs = stopwatch.ElapsedMilliseconds,
            StartTime = startTime,
            EndTime = DateTime.Now
        });
    }

    public List<Guid> GetSubCardIdList(Guid cardId) => _databoxService.GetSubCardIdList(_dataObject, cardId);

    public IReadOnlyList<Guid> GetAllSubCardIdList(Guid cardId) => _dataObject.GetAllSubCardIdList(cardId);

    public async Task<Guid> AddSubCard(Guid cardId)
    {
        var subCardId = await _databoxService.AddSubCard(_dataObject, cardId);
        // Clearing after the add leaves the change record holding only what the following rules
        // write.
        _dataObject.ClearQuestionValueChanges();
        // 新实例的题目尚无规则结果（可见性、选项、计算值）：执行发布或订阅该卡片及其题目的规则
        var cardObjectIds = FormSet.form_card.Where(c => c.id == cardId).SelectMany(c => c.form_question).Select(q => q.id).Append(cardId).ToList();
        await RunRulesAsync(GetRulesFor(cardObjectIds, cardObjectIds));
        await AfterChangeAsync();
        return subCardId;
    }

    public async Task DeleteSubCard(Guid cardId, Guid subCardId)
    {
        await _databoxService.DeleteSubCard(_dataObject, cardId, subCardId);
        _dataObject.ClearQuestionValueChanges();
        // Only rules that publish the card run; rules that merely subscribe to it are not
        // selected.
        await RunRulesAsync(GetRulesFor(new[] { cardId }));
        await AfterChangeAsync();
    }

    public async Task SetQuestionValue(form_question question, object? value, Guid? subCardId = null, bool triggerRules = true)
    {
        // Throws KeyNotFoundException when no answer key fits the question under this sub-card.
        var key = ResolveQuestionKey(question, subCardId);
        // 变化记录只反映本次编辑
        _dataObject.ClearQuestionValueChanges();
        // The old value is read before the write so the change record can carry both sides.
        _dataObject.TryGetQuestionAnswer(key, out var oldValue);
        await _databoxService.SetQuestionAnswer(_dataObject, key, value!);
        _dataObject.RecordQuestionValueChange(key, oldValue, value);
        // 引用规则按订阅者所选的文本关联来源行：订阅该题的引用规则也执行
        if (triggerRules)
            await RunRulesAsync(GetRulesFor(new[] { question.id, question.card_id }, new[] { question.id },
                r => r.action_function?.StartsWith("Reference.", StringComparison.OrdinalIgnoreCase) == true));
        await AfterChangeAsync();
    }

    public object? GetQuestionValue(form_question question, Guid? subCardId = null)
        => _databoxService.GetQuestionAnswer(_dataObject, ResolveQuestionKey(question, subCardId)).answerValue;

    public bool TryGetQuestionStatus(form_question question, Guid? subCardId = null)
    {
        var keys = _dataObject.GetQuestionKeysForQuestionId(question.id);
        // When a key matches the sub-card, only that key decides. Otherwise the question counts as
        // visible if any of its keys is visible anywhere.
        if (QuestionKeyMatcher.TryFindMatchingQuestionKey(_dataObject, keys, subCardId, out var key, question.card_id))
            return IsQuestionKeyVisible(key);
        return keys.Any(IsQuestionKeyVisible);
    }

    public bool TryGetQuestionStatusStrict(form_question question, Guid? subCardId = null)
    {
        // Only keys with exactly this sub-card id count; a null subCardId matches only keys
        // without a sub-card, and no keys means not visible.
        var keys = _dataObject.GetQuestionKeysForQuestionId(question.id).Where(k => k.SubCardId == subCardId).ToList();
        return keys.Count > 0 && keys.Any(IsQuestionKeyVisible);
    }

    public bool TryGetCardStatus(Guid cardId)
        => FormsetScopeResolver.IsCardEffectivelyVisible(FormSet, _dataObject, cardId, null);

    public List<string> GetQuestionVisibleOptions(form_question question, Guid? subCardId = null)
    {
        var keys = _dataObject.GetQuestionKeysForQuestionId(question.id);
        if (QuestionKeyMatcher.TryFindMatchingQuestionKey(_dataObject, keys, subCardId, out var key, question.card_id)
            && _dataObject.TryGetQuestionVisibleOptions(key, out var visibleOptions))
            return visibleOptions;
        // Without a matching key or stored rule result, all of the question's configured options
        // are offered, or none if it has no subset.
        return question.select_sorted_option_subset?.ToList() ?? new List<string>();
    }

    public decimal GetFormCompletedPercent(Guid formId) => _databoxService.GetFormCompletedPercent(_dataObject, formId);

    public decimal GetFormSetCompletedPercent() => _databoxService.GetFormSetCompletedPercent(_dataObject, FormSet.id);

    public List<form_question> GetNoAnswerRequiredQuestionList()
    {
        // Shared across the whole call so each card and sub-card pair is evaluated once.
        var visibilityCache = new Dictionary<(Guid cardId, Guid? subCardId), bool>();
        return FormsetDataboxService.GetRequiredQuestionKeys(_dataObject, FormSet, FormSet.form_card, visibilityCache)
            .Where(item => !QuestionKeyMatcher.HasMeaningfulAnswer(_dataObject, item.Key))
            .Select(item => item.Question)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// 按设计器中的顺序（表单 sort_index，容器内 pre_uid/next_uid 链）排列给定的题目答案
    /// </summary>
    public List<(string formName, object answer)> GetSortedResult(List<(string questionName, object answer)> CardQuestionList)
    {
        // Maps each display name to its first position in the designer order across all forms.
        // Answers are computed along the way but only the names are used.
        var order = FormSet.form_form.OrderBy(f => f.sort_index)
            .SelectMany(f => GetSortedResultByForm(f))
            .Select(item => item.formName)
            .Distinct()
            .Select((name, index) => (name, index))
            .ToDictionary(x => x.name, x => x.index);
        // Unknown names get int.MaxValue and go last. OrderBy is stable, so ties keep input order:
        // with order A, B and input X, B, A the result is A, B, X.
        return CardQuestionList
            .OrderBy(item => order.TryGetValue(item.questionName, out var index) ? index : int.MaxValue)
            .Select(item => (item.questionName, item.answer))
            .ToList();
    }

    public List<(string formName, object answer)> GetSortedResultByCard(form_card card)
    {
        var result = new List<(string formName, object answer)>();
        // The card from the loaded form set supplies the question list; the passed card's own
        // questions are used only when it is not found there.
        var questions = FormSet.form_card.FirstOrDefault(c => c.id == card.id)?.form_question ?? card.form_question;
        // Child cards and questions share one chain; child cards recurse and contribute their rows
        // in place.
        foreach (var item in OrderChain(FormSet.form_card.Where(c => c.parent_id == card.id), questions))
        {
            if (item is form_question question)
                result.Add((question.display_name, GetAnswerForResult(question)));
            else
                result.AddRange(GetSortedResultByCard((form_card)item));
        }
        return result;
    }

    public List<(string formName, object answer)> GetSortedResultByForm(form_form form)
        => OrderChain(FormSet.form_card.Where(c => c.form_id == form.id && c.parent_id == null), Array.Empty<form_question>())
            .SelectMany(card => GetSortedResultByCard((form_card)card))
            .ToList();

    public void NotifyQuestionValueChanged() => OnQuestionValueChangedInForm?.Invoke();

    /// <summary>
    /// 全部答案的 JSON：每个题目键一项
    /// </summary>
    public string GetAllQuestionAnswer()
    {
        // Question ids must be unique across cards, or ToDictionary throws.
        var questions = FormSet.form_card.SelectMany(c => c.form_question).ToDictionary(q => q.id);
        var answers = _dataObject.AllQuestionKeys.Select(key =>
        {
            _dataObject.TryGetQuestionAnswer(key, out var answer);
            return new
            {
                card_id = key.CardId,
                sub_card_id = key.SubCardId,
                question_id = key.QuestionId,
                question_name = questions.TryGetValue(key.QuestionId, out var question) ? question.display_name : null,
                answer
            };
        });
        // The relaxed encoder keeps non-ASCII text such as Chinese names unescaped in the output.
        return JsonSerializer.Serialize(answers, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    public async Task<bool> DeletePatientEventDataAsync(Guid patientEventId, CancellationToken cancellationToken = default)
    {
        var deleted = await _databoxService.DeleteTargetDataByPatientEventIdAsync(patientEventId);
        // The databox is rebuilt and rules rerun only when the deleted event is the one this
        // service holds.
        if (deleted && patientEventId == PatientEventID)
        {
            await LoadDataObjectAsync();
            await AfterChangeAsync();
        }
        return deleted;
    }

    public List<string> GetDataLoadingWarnings() => _dataObject.DataLoadingWarnings.ToList();

    /// <summary>
    /// Disposing the scope also disposes services resolved from it, including those fetched in
    /// ApplyChangesAsync.
    /// </summary>
    public ValueTask DisposeAsync() => _serviceScope.DisposeAsync();

    /// <summary>
    /// 表单集的联动规则（按 priority 升序）；PACS_CALCULATION 规则经 PacsCalculationRuleSupport 手动执行，不在此列
    /// </summary>
    private List<form_linker_rule> GetRules()
        => (_staticDataService.LinkerRules.GetValueOrDefault(FormSet.id) ?? new List<form_linker_rule>())
            .Where(r => !string.Equals(r.action_function, PacsCalculationRuleSupport.ActionFunction, StringComparison.OrdinalIgnoreCase))
            .ToList();

    /// <summary>
    /// 发布对象含 publishedIds 之一的规则，以及订阅对象含 subscribedIds 之一（且满足 subscriberRule）的规则，按 priority 顺序
    /// </summary>
    private List<form_linker_rule> GetRulesFor(IReadOnlyCollection<Guid> publishedIds, IReadOnlyCollection<Guid>? subscribedIds = null, Func<form_linker_rule, bool>? subscriberRule = null)
        => GetRules().Where(r => r.publish_obj_id?.Any(publishedIds.Contains) == true
            || (subscribedIds != null && (subscriberRule?.Invoke(r) ?? true) && r.subscribe_obj_id?.Any(subscribedIds.Contains) == true)).ToList();

    /// <summary>
    /// 依次执行规则并应用其变化；规则改动的答案与题目可见性再触发以其为发布对象的规则，直到没有新的变化
    /// （每条规则在一次级联中最多执行 MaxRuleRunsPerCascade 次）
    /// </summary>
    private async Task RunRulesAsync(List<form_linker_rule> rules)
    {
        // Example: rules A and B that keep changing each other's published questions each run 10
        // times. In round 11 both are skipped, nothing changes and the cascade ends.
        const int MaxRuleRunsPerCascade = 10;
        var stopwatch = Stopwatch.StartNew();
        var startTime = DateTime.Now;
        // Counts per rule id across all rounds of this cascade.
        var runs = new Dictionary<Guid, int>();
        var executed = 0;
        while (rules.Count > 0)
        {
            var changedObjectIds = new HashSet<Guid>();
            foreach (var rule in rules)
            {
                // The count rises before the check, so a rule past its cap is skipped in this and
                // every later round while the others still run.
                if ((runs[rule.id] = runs.GetValueOrDefault(rule.id) + 1) > MaxRuleRunsPerCascade)
                {
                    _logger.LogWarning("联动规则 {RuleId} 在一次级联中执行超过 {Max} 次，停止级联", rule.id, MaxRuleRunsPerCascade);
                    continue;
                }
                executed++;
                var changes = await _linkerRuleExecutor.ExecuteRuleAsync(_dataObject, rule);
                // A null result means the rule changed nothing.
                if (changes != null)
                    changedObjectIds.UnionWith(await ApplyChangesAsync(changes));
            }
            // The next round takes only rules publishing a changed object; subscribers are not
            // added here, and an empty set yields no rules and ends the loop.
            rules = GetRulesFor(changedObjectIds);
        }

        RaisePerformanceMetrics(new FormsetPerformanceMetrics
        {
            OperationType = PerformanceOperationType.RulesExecution,
            TotalDurationMs = stopwatch.ElapsedMilliseconds,
            ServerDurationMs = stopwatch.ElapsedMilliseconds,
            StartTime = startTime,
            EndTime = DateTime.Now,
            AdditionalMetrics = { ["RuleCount"] = executed }
        });
    }

    /// <summary>
    /// 把规则返回的变化应用到数据盒子并保存，返回答案或可见性被改动的题目与增删实例的卡片
    /// </summary>
    private async Task<HashSet<Guid>> ApplyChangesAsync(DataboxChanges changes)
    {
        var changedObjectIds = new HashSet<Guid>();
        foreach (var (key, value) in changes.AnswerChanges)
        {
            // Answers for keys the databox does not hold are dropped.
            if (!_dataObject.TryGetQuestionAnswer(key, out var oldValue)) continue;
            // Only a write that SetQuestionAnswer reports as true is recorded and marks the
            // question and its card as changed.
            if (await _databoxService.SetQuestionAnswer(_dataObject, key, value!))
            {
                _dataObject.RecordQuestionValueChange(key, oldValue, value);
                changedObjectIds.Add(key.QuestionId);
                changedObjectIds.Add(key.CardId);
            }
        }
        // Card visibility changes are applied but do not feed the cascade.
        foreach (var (cardId, visible) in changes.CardVisibilityChanges)
            _dataObject.SetCardVisibility(cardId, visible);
        foreach (var ((cardId, subCardId), visible) in changes.ScopedCardVisibilityChanges)
            _dataObject.ScopedCardVisibleStatus[(cardId, subCardId)] = visible;
        foreach (var (key, visible) in changes.QuestionVisibilityChanges)
        {
            // 显示隐藏规则只在发布者可见时显示订阅者，隐藏要沿规则链传下去
            if (_dataObject.TryGetQuestionVisibility(key, out var wasVisible) && wasVisible != visible)
                changedObjectIds.Add(key.QuestionId);
            _dataObject.SetQuestionVisibility(key, visible);
        }
        foreach (var (key, config) in changes.QuestionConfigChanges)
            _dataObject.SetQuestionConfig(key, config);
        foreach (var (key, options) in changes.OptionVisibilityChanges)
            _dataObject.SetQuestionVisibleOptions(key, options);

        // The target data service is resolved from the owned scope only when links are present.
        if (changes.LinkedSubCardChanges.Count > 0)
        {
            var targetDataService = _serviceScope.ServiceProvider.GetRequiredService<ITargetDataService>();
            foreach (var ((cardId, subCardId), linkedSubCardId) in changes.LinkedSubCardChanges)
            {
                _dataObject.SetLinkedSubCard(subCardId, linkedSubCardId);
                // Each table mapped to the card gets linked_card_sub_id written on the row for
                // this event, card and sub-card; tables with no such row are skipped.
                foreach (var tableName in _serviceScope.ServiceProvider.GetRequiredService<IFormsetStaticDataService>().CardIdToTableNamesDict.GetValueOrDefault(cardId) ?? new HashSet<string>())
                {
                    if (await targetDataService.QueryRowIdAsync(tableName, PatientEventID, cardId, subCardId) is Guid rowId)
                        await targetDataService.UpdateColumnAsync(tableName, rowId, "linked_card_sub_id", linkedSubCardId!);
                }
            }
        }

        foreach (var (cardId, subCardId) in changes.SubCardDeleteChanges)
        {
            // Sub-cards already gone are skipped, so a repeated delete in one batch is ignored.
            if (!_dataObject.GetAllSubCardIdList(cardId).Contains(subCardId)) continue;
            await _databoxService.DeleteSubCard(_dataObject, cardId, subCardId);
            changedObjectIds.Add(cardId);
        }

        // Resolved as optional: when no consumable service is registered, usage clear changes are
        // dropped.
        var consumableDataService = _serviceScope.ServiceProvider.GetService<IConsumableDataService>();
        if (consumableDataService != null)
        {
            foreach (var (questionId, subCardId) in changes.ConsumableUsageClearChanges)
                await consumableDataService.DeleteUsageAsync(PatientEventID, questionId, subCardId);
        }
        return changedObjectIds;
    }

    /// <summary>
    /// 从宽表建立数据盒子并执行全部规则；规则在此造成的变化不算编辑
    /// </summary>
    private async Task LoadDataObjectAsync()
    {
        _dataObject = await _databoxService.CreateDataObject(PatientEvent, FormSet, RaisePerformanceMetrics);
        // All rules run, not only those touched by a change, so visibility, options and computed
        // values exist for every question.
        await RunRulesAsync(GetRules());
        // Changes made by rules during loading are not reported as edits.
        _dataObject.ClearQuestionValueChanges();
    }

    private async Task AfterChangeAsync()
    {
        // Percentages are refreshed before the events so handlers read current values.
        await _databoxService.RefreshFormCompletedPercent(_dataObject, FormSet, RaisePerformanceMetrics);
        OnQuestionValueChangedInForm?.Invoke();
        OnCompletionPercentageChanged?.Invoke();
    }

    /// <summary>
    /// 界面可能传入外层实例的 ID，由 QuestionKeyMatcher 找到题目所在的键
    /// </summary>
    private QuestionKey ResolveQuestionKey(form_question question, Guid? subCardId)
    {
        if (!QuestionKeyMatcher.TryFindMatchingQuestionKey(_dataObject, _dataObject.GetQuestionKeysForQuestionId(question.id), subCardId, out var key, question.card_id))
            throw new KeyNotFoundException($"题目 {question.display_name}（{question.id}）在实例 {subCardId} 下没有答案键");
        return key;
    }

    private bool IsQuestionKeyVisible(QuestionKey key)
    {
        // A key with no recorded visibility reads as hidden. A visible key still needs its card to
        // be effectively visible in the key's sub-card scope.
        _dataObject.TryGetQuestionVisibility(key, out var visible);
        return visible && FormsetScopeResolver.IsCardEffectivelyVisible(FormSet, _dataObject, key.CardId, key.SubCardId);
    }

    private object GetAnswerForResult(form_question question)
    {
        var answers = _dataObject.GetQuestionKeysForQuestionId(question.id)
            .Select(key => _dataObject.TryGetQuestionAnswer(key, out var answer) ? answer : null)
            .ToList();
        // One key gives its answer directly; zero or several keys give the list, empty for zero,
        // with null for each key lacking an answer.
        return (answers.Count == 1 ? answers[0] : answers)!;
    }

    /// <summary>
    /// 容器内卡片与题目按 pre_uid/next_uid 链排列；不在链上的项排在最后
    /// </summary>
    private static List<object> OrderChain(IEnumerable<form_card> cards, IEnumerable<form_question> questions)
    {
        // Cards and questions are merged so one chain can interleave them.
        var items = cards.Select(c => (id: c.id, pre: c.pre_uid, next: c.next_uid, item: (object)c))
            .Concat(questions.Select(q => (id: q.id, pre: q.pre_uid, next: q.next_uid, item: (object)q)))
            .ToList();
        // Ids must be unique among the cards and questions of one container, or ToDictionary
        // throws.
        var byId = items.ToDictionary(i => i.id);
        var seen = new HashSet<Guid>();
        var result = new List<object>();
        // A head is an item with no predecessor or whose predecessor lies outside this container.
        foreach (var head in items.Where(i => i.pre == null || !byId.ContainsKey(i.pre.Value)))
        {
            // seen.Add stops the walk on a cycle or at an item already emitted from another head.
            for (var current = head; seen.Add(current.id);)
            {
                result.Add(current.item);
                // The walk ends when next is empty or points outside the container.
                if (current.next is not Guid next || !byId.TryGetValue(next, out current)) break;
            }
        }
        // Example: A next B, B next C, plus D whose pre is unknown and E, F pointing only at each
        // other. A and D are heads, so the order is A, B, C, D, then E, F in input order.
        result.AddRange(items.Where(i => !seen.Contains(i.id)).Select(i => i.item));
        return result;
    }

    private void RaisePerformanceMetrics(FormsetPerformanceMetrics metrics) => OnPerformanceMetrics?.Invoke(metrics);
}
