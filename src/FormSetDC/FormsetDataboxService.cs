/*
 * Builds, saves and measures a patient event's databox against the target wide tables.
 * CreateDataObject reads the event's rows from each of the form set's tables and sorts them by
 * creation. It then rebuilds the instance tree and creates in-memory instances for plain cards
 * nested inside instanced cards. Finally it seeds a key for each question per instance and copies
 * column values into answers. SetQuestionAnswer updates or inserts the row for one key, while
 * AddSubCard and DeleteSubCard write rows in one transaction and change the databox only after
 * commit. Completion percentages count the keys returned by GetRequiredQuestionKeys.
 */
using System.Collections;
using System.Diagnostics;
using Bio.Common;
using Bio.Core.FormSetDC.Actions;
using Bio.Core.FormSetDC.V2.Internal;
using Bio.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Bio.Core.FormSetDC;

/// <summary>
/// 数据盒子服务：从 target 宽表加载患者事件的数据盒子，写回答案，增删子卡片实例，计算完成度。
/// 宽表中每个 (患者事件, 卡片, 卡片实例) 一行；题目的列为 form_question.table_name/column_name。
/// </summary>
public class FormsetDataboxService : IFormsetDataboxService
{
    private readonly ITargetDataService _targetDataService;
    private readonly IFormsetStaticDataService _formsetStaticDataService;
    private readonly ILogger<FormsetDataboxService> _logger;

    public FormsetDataboxService(
        ITargetDataService targetDataService,
        IFormsetStaticDataService formsetStaticDataService,
        ILogger<FormsetDataboxService> logger)
    {
        _targetDataService = targetDataService;
        _formsetStaticDataService = formsetStaticDataService;
        _logger = logger;
    }

    public async Task<FormsetDatabox> CreateDataObject(
        patient_event patientEvent,
        form_form_set formSet,
        Action<FormsetPerformanceMetrics>? performanceCallback = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var startTime = DateTime.Now;
        var dataObject = new FormsetDatabox(patientEvent, formSet);
        // ToDictionary throws if the form set lists the same card id twice.
        var cards = formSet.form_card.ToDictionary(c => c.id);

        foreach (var card in cards.Values)
        {
            // Initial card-level visibility comes from is_hidden alone.
            dataObject.SetCardVisibility(card.id, !card.is_hidden);
            foreach (var question in card.form_question)
                dataObject.SetQuestionToTableColumn(question);
        }

        // 读取各宽表中本事件的行，按创建顺序
        var rows = new List<Dictionary<string, object>>();
        // A form set with no table list loads no rows, so its databox holds only seeded null
        // answers.
        foreach (var tableName in _formsetStaticDataService.TablenameDict.GetValueOrDefault(formSet.id) ?? new List<string>())
        {
            // A missing table adds a warning instead of throwing, and its questions stay null.
            if (!await _targetDataService.TableExistsAsync(tableName))
            {
                dataObject.DataLoadingWarnings.Add($"目标表 target.{tableName} 不存在，其题目答案为空");
                continue;
            }
            foreach (var row in await _targetDataService.QueryByPatientEventIdAsync(tableName, patientEvent.id))
            {
                // The source table is tagged because a card's questions may be spread over several
                // tables. The answer pass later matches each row only to questions of that table.
                row["__table"] = tableName;
                rows.Add(row);
            }
        }
        // Rows are sorted across all tables by created_at, then id, so instance lists follow
        // creation order whatever the table read order. The casts throw if a row lacks these
        // columns or holds other types.
        rows = rows.OrderBy(r => (DateTime)r["created_at"]).ThenBy(r => (Guid)r["id"]).ToList();

        // 子卡片实例：行中的实例，以及只被子行引用的父实例
        foreach (var row in rows)
        {
            var cardId = (Guid)row["card_id"];
            if (!cards.ContainsKey(cardId))
            {
                dataObject.DataLoadingWarnings.Add($"target.{row["__table"]} 行 {row["id"]} 的卡片 {cardId} 不在表单集中，已忽略");
                continue;
            }
            // A database null in card_sub_id fails the Guid pattern, so such rows create no
            // instance. Since AddSubCard ignores known ids, the first row by creation order sets
            // an instance's parent.
            if (row["card_sub_id"] is Guid subCardId)
            {
                dataObject.AddSubCard(cardId, subCardId, row["parent_card_sub_id"] as Guid?);
                dataObject.SetLinkedSubCard(subCardId, row["linked_card_sub_id"] as Guid?);
            }
        }
        // Second pass: parent ids that rows reference but that never appeared as instances are
        // registered as top-level instances of the parent card, so their children stay reachable.
        foreach (var row in rows)
        {
            if (row["parent_card_sub_id"] is Guid parentSubCardId && cards.TryGetValue((Guid)row["card_id"], out var card)
                && !dataObject.TryGetSubCardOwnerCardId(parentSubCardId, out _)
                && GetInstanceParentCard(cards, card) is { } parentCard)
            {
                dataObject.AddSubCard(parentCard.id, parentSubCardId, null);
            }
        }

        // 多实例卡片内的普通卡片：每个父实例至少有一个实例（写入答案时才落库）
        foreach (var card in cards.Values.OrderBy(c => GetDepth(cards, c)))
        {
            // Cards are sorted by depth so parent instances exist before their children get
            // theirs. Example: a depth-2 plain card finds the instances its depth-1 parent
            // received earlier in this loop. Multiple cards and top-level cards are skipped.
            if (IsMultiple(card) || GetInstanceParentCard(cards, card) is not { } parentCard) continue;
            foreach (var parentSubCardId in dataObject.GetAllSubCardIdList(parentCard.id).ToList())
            {
                if (dataObject.GetSubCardIdList(card.id, parentSubCardId).Count == 0)
                    dataObject.AddSubCard(card.id, SequentialGuidGenerator.NewGuid(), parentSubCardId);
            }
        }

        // 每个题目在每个实例下一个键，答案默认为空
        foreach (var card in cards.Values)
            SeedQuestionKeys(dataObject, cards, card, dataObject.GetAllSubCardIdList(card.id));

        // AddQuestionKey covers keys from rows that were not seeded and does nothing otherwise. A
        // column missing from the row leaves the answer null. Later rows overwrite earlier ones
        // for the same key.
        foreach (var row in rows)
        {
            var cardId = (Guid)row["card_id"];
            if (!cards.TryGetValue(cardId, out var card)) continue;
            var tableName = (string)row["__table"];
            foreach (var question in card.form_question.Where(q => q.table_name == tableName && !string.IsNullOrEmpty(q.column_name)))
            {
                var key = new QuestionKey(cardId, row["card_sub_id"] as Guid?, question.id);
                dataObject.AddQuestionKey(key);
                if (row.TryGetValue(question.column_name!, out var value))
                    dataObject.SetAnswer(key, value);
            }
        }

        // Both duration fields take the same elapsed time.
        performanceCallback?.Invoke(new FormsetPerformanceMetrics
        {
            OperationType = PerformanceOperationType.DataObjectCreation,
            TotalDurationMs = stopwatch.ElapsedMilliseconds,
            ServerDurationMs = stopwatch.ElapsedMilliseconds,
            StartTime = startTime,
            EndTime = DateTime.Now,
            AdditionalMetrics = { ["RowCount"] = rows.Count, ["WarningCount"] = dataObject.DataLoadingWarnings.Count }
        });
        return dataObject;
    }

    public (Type answerType, object answerValue) GetQuestionAnswer(FormsetDatabox dataObject, QuestionKey questionKey)
    {
        // A missing key throws. A stored null answer returns typeof(object) with a null value.
        if (!dataObject.TryGetQuestionAnswer(questionKey, out var answer))
            throw new KeyNotFoundException($"数据盒子中没有题目键 {questionKey}");
        return (answer?.GetType() ?? typeof(object), answer!);
    }

    public async Task<bool> SetQuestionAnswer(FormsetDatabox dataObject, QuestionKey questionKey, object answer)
    {
        if (!dataObject.TryGetQuestionAnswer(questionKey, out var oldValue))
            throw new KeyNotFoundException($"数据盒子中没有题目键 {questionKey}");
        // First throws when the question or card is not in the form set.
        var question = dataObject.FormSet.form_question.First(q => q.id == questionKey.QuestionId);
        var card = dataObject.FormSet.form_card.First(c => c.id == questionKey.CardId);
        if (string.IsNullOrEmpty(question.column_name))
            throw new InvalidOperationException($"题目 {question.display_name} 没有对应的列");

        // The row is found by event, card and sub-card. Instances created only in memory at load
        // have no row yet, so they take the insert branch.
        var rowId = await _targetDataService.QueryRowIdAsync(question.table_name, dataObject.PatientEventID, card.id, questionKey.SubCardId);
        if (rowId.HasValue)
        {
            await _targetDataService.UpdateColumnAsync(question.table_name, rowId.Value, question.column_name, answer);
        }
        else
        {
            // A new row carries the identity and organisation columns from BuildRow, with the
            // parent and link read from the databox.
            var data = BuildRow(dataObject, card, questionKey.SubCardId);
            data[question.column_name] = answer;
            await _targetDataService.InsertAsync(question.table_name, data);
        }

        // The databox changes only after the write returns. Example: old [1,2] and new [1,2]
        // compare element by element, so the method returns false.
        dataObject.SetAnswer(questionKey, answer);
        return !AnswersEqual(oldValue, answer);
    }

    /// <summary>
    /// Returns only top-level instances.
    /// </summary>
    public List<Guid> GetSubCardIdList(FormsetDatabox dataObject, Guid cardId)
        => dataObject.GetSubCardIdList(cardId).ToList();

    public async Task<Guid> AddSubCard(FormsetDatabox dataObject, Guid cardId)
    {
        var cards = dataObject.FormSet.form_card.ToDictionary(c => c.id);
        // A nested card is placed under the parent card's last listed instance. When there is
        // none, the default Guid.Empty becomes null and the new instance is top-level.
        var card = cards[cardId];
        // 嵌套的多实例卡片加在父卡片最近的实例下
        Guid? parentSubCardId = GetInstanceParentCard(cards, card) is { } parentCard
            ? dataObject.GetAllSubCardIdList(parentCard.id).LastOrDefault() is var last && last != Guid.Empty ? last : null
            : null;

        await using var conn = await _targetDataService.CreateConnectionAsync();
        // One transaction covers the new instance and its plain child instances across all their
        // tables, so a failure writes nothing.
        await using var transaction = await conn.BeginTransactionAsync();
        var added = new List<(form_card Card, Guid SubCardId, Guid? ParentSubCardId)>();
        var subCardId = SequentialGuidGenerator.NewGuid();
        // The recursive insert fills the added list with the instance and each plain descendant it
        // creates.
        await InsertInstanceAsync(dataObject, cards, card, subCardId, parentSubCardId, conn, transaction, added);
        await transaction.CommitAsync();

        // Keys are seeded only for the new instances.
        foreach (var (addedCard, addedSubCardId, addedParentSubCardId) in added)
        {
            dataObject.AddSubCard(addedCard.id, addedSubCardId, addedParentSubCardId);
            SeedQuestionKeys(dataObject, cards, addedCard, new[] { addedSubCardId });
        }
        // Returns only the outer instance's id, not those of its auto-created children.
        return subCardId;
    }

    public async Task DeleteSubCard(FormsetDatabox dataObject, Guid cardId, Guid subCardId)
    {
        // 实例及其下嵌套的全部实例
        var targets = new List<(Guid CardId, Guid SubCardId)> { (cardId, subCardId) };
        // Breadth-first walk: the list grows during the loop, so an index loop is used, since
        // foreach would throw. Children are found through the in-memory parent links. Example:
        // deleting A whose child B has child C yields [A, B, C].
        for (var i = 0; i < targets.Count; i++)
        {
            foreach (var card in dataObject.FormSet.form_card)
            {
                foreach (var childSubCardId in dataObject.GetSubCardIdList(card.id, targets[i].SubCardId))
                    targets.Add((card.id, childSubCardId));
            }
        }

        await using var conn = await _targetDataService.CreateConnectionAsync();
        await using var transaction = await conn.BeginTransactionAsync();
        // Rows are deleted from every table mapped to each target's card.
        foreach (var (targetCardId, targetSubCardId) in targets)
        {
            foreach (var tableName in GetCardTableNames(targetCardId))
                await _targetDataService.DeleteByCardSubIdAsync(tableName, dataObject.PatientEventID, targetCardId, targetSubCardId, conn, transaction);
        }
        await transaction.CommitAsync();

        // RemoveSubCard does not cascade, so each target in the walk is removed explicitly, and
        // only after commit.
        foreach (var (_, targetSubCardId) in targets)
            dataObject.RemoveSubCard(targetSubCardId);
    }

    /// <summary>
    /// An unknown form yields 0.
    /// </summary>
    public decimal GetFormCompletedPercent(FormsetDatabox dataObject, Guid formId)
        => dataObject.FormCompletedPercent.GetValueOrDefault(formId);

    /// <summary>
    /// A form set id that does not match this databox yields 0.
    /// </summary>
    public decimal GetFormSetCompletedPercent(FormsetDatabox dataObject, Guid formSetId)
        => dataObject.FormSetID == formSetId ? dataObject.FormSetCompletedPercent : 0;

    /// <summary>
    /// 完成度 = 已答的可见题目键 ÷ 可见题目键 × 100（保留两位小数）；提示标签不计，卡片按实例范围判断可见
    /// </summary>
    public Task RefreshFormCompletedPercent(FormsetDatabox dataObject, form_form_set formSet, Action<FormsetPerformanceMetrics>? performanceCallback = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var startTime = DateTime.Now;
        // The cache is shared by all forms in one refresh, so each (card, instance) visibility is
        // resolved once.
        var visibilityCache = new Dictionary<(Guid cardId, Guid? subCardId), bool>();
        int totalCount = 0, totalAnswered = 0;
        foreach (var form in formSet.form_form)
        {
            int count = 0, answered = 0;
            foreach (var (key, _) in GetRequiredQuestionKeys(dataObject, formSet, form.form_card, visibilityCache))
            {
                count++;
                // A form with no required keys gets 0, not 100, as Percent returns.
                if (QuestionKeyMatcher.HasMeaningfulAnswer(dataObject, key)) answered++;
            }
            dataObject.FormCompletedPercent[form.id] = Percent(answered, count);
            totalCount += count;
            totalAnswered += answered;
        }
        // The set-level figure pools counts instead of averaging the forms. Example: form A is 1/1
        // and form B is 0/3, so the result is 1/4 = 25.00, not 50.
        dataObject.FormSetCompletedPercent = Percent(totalAnswered, totalCount);

        performanceCallback?.Invoke(new FormsetPerformanceMetrics
        {
            OperationType = PerformanceOperationType.CompletionCalculation,
            TotalDurationMs = stopwatch.ElapsedMilliseconds,
            ServerDurationMs = stopwatch.ElapsedMilliseconds,
            StartTime = startTime,
            EndTime = DateTime.Now
        });
        // Runs synchronously and returns a finished task.
        return Task.CompletedTask;
    }

    public async Task<bool> DeleteTargetDataByPatientEventIdAsync(Guid patientEventId)
    {
        try
        {
            // Covers every table known to any form set, not only this event's. Deletes already
            // done before an exception stay in place, since no transaction spans them.
            var tableNames = _formsetStaticDataService.TablenameDict.Values.SelectMany(t => t).Distinct().ToList();
            foreach (var tableName in tableNames)
            {
                if (await _targetDataService.TableExistsAsync(tableName))
                    await _targetDataService.DeleteByPatientEventIdAsync(tableName, patientEventId);
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除患者事件 {PatientEventId} 的目标表数据失败", patientEventId);
            return false;
        }
    }

    /// <summary>
    /// 需要作答的题目键：可见、所在卡片在该实例范围内可见、不是提示标签
    /// </summary>
    internal static IEnumerable<(QuestionKey Key, form_question Question)> GetRequiredQuestionKeys(
        FormsetDatabox dataObject,
        form_form_set formSet,
        IEnumerable<form_card> cards,
        IDictionary<(Guid cardId, Guid? subCardId), bool> visibilityCache)
    {
        foreach (var card in cards)
        {
            foreach (var question in card.form_question.Where(q => !q.is_tip_label))
            {
                // Only keys belonging to this card are counted for the question.
                foreach (var key in dataObject.GetQuestionKeysForQuestionId(question.id).Where(k => k.CardId == card.id))
                {
                    // A key without a stored status counts as visible.
                    dataObject.TryGetQuestionVisibility(key, out var questionVisible);
                    if (questionVisible && FormsetScopeResolver.IsCardEffectivelyVisible(formSet, dataObject, card.id, key.SubCardId, visibilityCache))
                        yield return (key, question);
                }
            }
        }
    }

    /// <summary>
    /// Example: 1 of 3 gives 33.33, and a count of 0 gives 0 with no division.
    /// </summary>
    private static decimal Percent(int answered, int count)
        => count == 0 ? 0 : Math.Round(answered * 100m / count, 2);

    /// <summary>
    /// Non-string collections are compared element by element in order. Strings and scalars use
    /// Equals, so old null and new null count as equal.
    /// </summary>
    private static bool AnswersEqual(object? a, object? b)
        => a is IEnumerable x && b is IEnumerable y && a is not string && b is not string
            ? x.Cast<object?>().SequenceEqual(y.Cast<object?>())
            : Equals(a, b);

    private async Task InsertInstanceAsync(
        FormsetDatabox dataObject,
        Dictionary<Guid, form_card> cards,
        form_card card,
        Guid subCardId,
        Guid? parentSubCardId,
        NpgsqlConnection conn,
        NpgsqlTransaction transaction,
        List<(form_card Card, Guid SubCardId, Guid? ParentSubCardId)> added)
    {
        // Each instance is recorded before its children, so the added list runs from parents to
        // children.
        added.Add((card, subCardId, parentSubCardId));
        foreach (var tableName in GetCardTableNames(card.id))
        {
            // Each table gets its own row with a fresh row id and the same instance id.
            var data = BuildRow(dataObject, card, subCardId, parentSubCardId);
            await _targetDataService.InsertAsync(tableName, data, conn, transaction);
        }
        // 实例内的普通子卡片随之各建一个实例
        foreach (var child in cards.Values.Where(c => !IsMultiple(c) && GetInstanceParentCard(cards, c)?.id == card.id))
            await InsertInstanceAsync(dataObject, cards, child, SequentialGuidGenerator.NewGuid(), subCardId, conn, transaction, added);
    }

    private static Dictionary<string, object> BuildRow(FormsetDatabox dataObject, form_card card, Guid? subCardId, Guid? parentSubCardId = null)
    {
        // When no parent is passed, the parent is read from the databox. A new instance that is
        // not yet in the databox relies on the passed parent.
        if (subCardId.HasValue && parentSubCardId == null)
            dataObject.TryGetSubCardParent(subCardId.Value, out parentSubCardId);
        Guid? linkedSubCardId = subCardId.HasValue && dataObject.TryGetLinkedSubCardId(subCardId.Value, out var linked) ? linked : null;
        return new Dictionary<string, object>
        {
            ["id"] = SequentialGuidGenerator.NewGuid(),
            ["patient_id"] = dataObject.PatientID,
            ["patient_event_id"] = dataObject.PatientEventID,
            ["card_id"] = card.id,
            ["card_sub_id"] = subCardId!,
            ["parent_card_sub_id"] = parentSubCardId!,
            ["linked_card_sub_id"] = linkedSubCardId!,
            ["card_name"] = card.name,
            ["form_id"] = card.form_id,
            ["form_name"] = card.form_name!,
            ["form_set_id"] = dataObject.FormSetID,
            ["form_set_name"] = dataObject.FormSetName!,
            ["project_id"] = card.project_id!,
            ["project_name"] = card.project_name!,
            ["ward_id"] = card.ward_id!,
            ["ward_name"] = card.ward_name!,
            ["department_id"] = card.department_id!,
            ["department_name"] = card.department_name!,
            ["hospital_id"] = card.hospital_id!,
            ["hospital_name"] = card.hospital_name!
        };
    }

    /// <summary>
    /// A card outside any instance scope gets one key with a null sub-card, whatever ids are
    /// passed.
    /// </summary>
    private static void SeedQuestionKeys(FormsetDatabox dataObject, Dictionary<Guid, form_card> cards, form_card card, IEnumerable<Guid> subCardIds)
    {
        var instanced = IsMultiple(card) || GetInstanceParentCard(cards, card) != null;
        foreach (var question in card.form_question)
        {
            if (!instanced)
            {
                dataObject.AddQuestionKey(new QuestionKey(card.id, null, question.id));
                continue;
            }
            foreach (var subCardId in subCardIds)
                dataObject.AddQuestionKey(new QuestionKey(card.id, subCardId, question.id));
        }
    }

    /// <summary>
    /// A card with no table mapping yields no tables, so nothing is inserted or deleted for it.
    /// </summary>
    private IEnumerable<string> GetCardTableNames(Guid cardId)
        => _formsetStaticDataService.CardIdToTableNamesDict.GetValueOrDefault(cardId) ?? Enumerable.Empty<string>();

    /// <summary>
    /// The type is compared without regard to case.
    /// </summary>
    private static bool IsMultiple(form_card card)
        => string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 卡片实例所属的父卡片：最近的有实例的祖先卡片（多实例卡片或其范围内的卡片），
    /// 否则按 related_form_id 关联到本表单的多实例卡片；没有则为 null（顶层卡片）
    /// </summary>
    private static form_card? GetInstanceParentCard(Dictionary<Guid, form_card> cards, form_card card)
    {
        // A card with no scope owner is top-level, so there is no parent.
        if (!FormsetScopeResolver.TryFindScopeOwnerCardId(cards, card.id, out var ownerCardId))
            return null;
        // Walks the parent chain and returns the first ancestor that is the owner or lies inside
        // some scope itself.
        for (var parentId = card.parent_id; parentId.HasValue && cards.TryGetValue(parentId.Value, out var parent); parentId = parent.parent_id)
        {
            if (parent.id == ownerCardId || FormsetScopeResolver.TryFindScopeOwnerCardId(cards, parent.id, out _))
                return parent;
        }
        // Falls back to the owner card when no ancestor qualifies.
        return cards[ownerCardId];
    }

    /// <summary>
    /// Top-level cards have depth 0, and each instance parent adds 1.
    /// </summary>
    private static int GetDepth(Dictionary<Guid, form_card> cards, form_card card)
        => GetInstanceParentCard(cards, card) is { } parent ? GetDepth(cards, parent) + 1 : 0;
}
