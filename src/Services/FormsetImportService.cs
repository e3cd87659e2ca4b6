/*
 * Stages imported answers and repeating sub-cards against the target wide tables. Initialization
 * keeps only questions mapped to both a table and a column, and every staging call checks its ids
 * against that cache. Commit folds the staged adds and values into one pending row per table and
 * card instance, deletes earlier sub-card rows, then updates or inserts. The staged lists are
 * cleared only once the transaction has committed.
 */
using Bio.Common;
using Bio.Core.FormSetDC;
using Bio.Core.FormSetDC.V2.Internal;
using Bio.Models;
using Microsoft.EntityFrameworkCore;

namespace Bio.Core.Services;

/// <summary>
/// 表单集数据导入服务：InitializeImportAsync 缓存表单集、卡片与题目的表列映射；增加子卡、设置题目值、
/// 删除子卡的操作先积攒在内存中，CommitBatchAsync 在一个事务中写入 target 宽表，DiscardImportAsync 丢弃。
/// 行的布局与 FormsetDataboxService 写入的相同：每个 (访视, 卡片, 卡片实例) 一行，普通卡片的 card_sub_id 为空。
/// </summary>
public class FormsetImportService : IFormsetImportService
{
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    private readonly ITargetDataService _targetDataService;
    /// <summary>
    /// A null _formSet is the marker for "not initialized". The card and question maps are rebuilt
    /// on each initialization.
    /// </summary>
    private FormSetMetadata? _formSet;
    private readonly Dictionary<Guid, CardMetadata> _cards = new();
    private readonly Dictionary<Guid, QuestionMetadata> _questions = new();
    private readonly List<SubCardAddOperation> _subCardAdds = new();
    private readonly List<ValueUpdateOperation> _valueUpdates = new();
    private readonly List<SubCardDeleteOperation> _subCardDeletes = new();

    public FormsetImportService(IDbContextFactory<CubeDbContext> contextFactory, ITargetDataService targetDataService)
    {
        _contextFactory = contextFactory;
        _targetDataService = targetDataService;
    }

    public async Task InitializeImportAsync(Guid formSetId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var formSet = await context.form_form_set.AsNoTracking()
            .Include(fs => fs.form_card).ThenInclude(c => c.form_question)
            .FirstOrDefaultAsync(fs => fs.id == formSetId, cancellationToken)
            ?? throw new InvalidOperationException($"未找到表单集 {formSetId}");

        // A form set that is not found throws before this line, so the previous form set and its
        // staged work stay untouched. Otherwise pending operations are dropped, because they refer
        // to ids from the old set.
        Discard();
        _cards.Clear();
        _questions.Clear();
        _formSet = new FormSetMetadata
        {
            Id = formSet.id, Name = formSet.name,
            ProjectId = formSet.project_id, ProjectName = formSet.project_name,
            WardId = formSet.ward_id, WardName = formSet.ward_name,
            DepartmentId = formSet.department_id, DepartmentName = formSet.department_name,
            HospitalId = formSet.hospital_id, HospitalName = formSet.hospital_name
        };
        foreach (var card in formSet.form_card)
        {
            // Questions without a table or column name are ignored, so setting their value later
            // throws KeyNotFoundException.
            var questions = card.form_question.Where(q => !string.IsNullOrEmpty(q.table_name) && !string.IsNullOrEmpty(q.column_name)).ToList();
            // A card's tables are the distinct tables of its mapped questions. A card with no
            // mapped questions has no tables, so its staged sub-cards write no rows.
            _cards[card.id] = new CardMetadata
            {
                Type = card.type, Name = card.name, FormId = card.form_id, FormName = card.form_name,
                AssociatedTableNames = questions.Select(q => q.table_name).Distinct().ToList()
            };
            foreach (var question in questions)
                _questions[question.id] = new QuestionMetadata { TableName = question.table_name, ColumnName = question.column_name, CardId = card.id };
        }
    }

    /// <summary>
    /// The generated id is returned at once, so callers can attach values to the new sub-card
    /// before commit.
    /// </summary>
    public Task<Guid> AddSubCardImportAsync(Guid patientEventId, Guid patientId, Guid cardId, CancellationToken cancellationToken = default)
        => AddSubCardWithIdImportAsync(patientEventId, patientId, cardId, SequentialGuidGenerator.NewGuid(), cancellationToken);

    public Task<Guid> AddSubCardWithIdImportAsync(Guid patientEventId, Guid patientId, Guid cardId, Guid subCardId, CancellationToken cancellationToken = default)
    {
        // Called only for its checks: it throws if the service is not initialized or the card is
        // outside the form set.
        GetCard(cardId);
        _subCardAdds.Add(new SubCardAddOperation { PatientEventId = patientEventId, PatientId = patientId, CardId = cardId, SubCardId = subCardId });
        return Task.FromResult(subCardId);
    }

    public Task SetQuestionValueImportAsync(Guid patientEventId, Guid patientId, Guid questionId, object? value, Guid? subCardId = null, CancellationToken cancellationToken = default)
    {
        if (_formSet == null) throw NotInitialized();
        if (!_questions.TryGetValue(questionId, out var question))
            throw new KeyNotFoundException($"题目 {questionId} 不在表单集 {_formSet.Id} 中或没有对应的列");
        // A null subCardId addresses the card's plain row. The key records the question's card so
        // that deletes and commit can group by card.
        _valueUpdates.Add(new ValueUpdateOperation
        {
            PatientEventId = patientEventId, PatientId = patientId,
            Key = new ImportQuestionKey(question.CardId, questionId, subCardId), Value = value!
        });
        return Task.CompletedTask;
    }

    public Task DeleteAllSubCardsImportAsync(Guid patientEventId, Guid cardId, CancellationToken cancellationToken = default)
    {
        GetCard(cardId);
        _subCardDeletes.Add(new SubCardDeleteOperation { PatientEventId = patientEventId, CardId = cardId });
        // 此前积攒的该卡片的子卡及其题目值一并删除
        _subCardAdds.RemoveAll(a => a.PatientEventId == patientEventId && a.CardId == cardId);
        // Values of the plain row (no sub-card id) survive. Operations staged after this call are
        // kept, so the delete only cancels what came before it.
        _valueUpdates.RemoveAll(v => v.PatientEventId == patientEventId && v.Key.CardId == cardId && v.Key.SubCardId.HasValue);
        return Task.CompletedTask;
    }

    public async Task CommitBatchAsync(CancellationToken cancellationToken = default)
    {
        var formSet = _formSet ?? throw NotInitialized();
        // 每个 (表, 卡片实例) 一行：新增的子卡建行，题目值写入其列
        var instances = new Dictionary<(string TableName, InstanceKey Key), InstanceData>();
        // Returns the pending row for a (table, instance) pair. It creates the row on first use,
        // with the patient id of the first operation that touches it.
        InstanceData Instance(string tableName, InstanceKey key, Guid patientId)
        {
            if (!instances.TryGetValue((tableName, key), out var data))
                instances[(tableName, key)] = data = new InstanceData { PatientId = patientId };
            return data;
        }
        // Every staged sub-card gets a row in each of its card's tables even without values, so an
        // empty sub-card still exists after commit.
        foreach (var add in _subCardAdds)
        {
            foreach (var tableName in _cards[add.CardId].AssociatedTableNames)
                Instance(tableName, new InstanceKey(add.PatientEventId, add.CardId, add.SubCardId), add.PatientId);
        }
        foreach (var update in _valueUpdates)
        {
            var question = _questions[update.Key.QuestionId];
            // Several values for the same question and instance collapse to the last one staged.
            Instance(question.TableName, new InstanceKey(update.PatientEventId, update.Key.CardId, update.Key.SubCardId), update.PatientId)
                .ColumnValues[question.ColumnName] = update.Value;
        }

        await using var conn = await _targetDataService.CreateConnectionAsync();
        // If any statement throws, the transaction is disposed without a commit and rolls back.
        // Discard is not reached, so the staged lists remain.
        await using var transaction = await conn.BeginTransactionAsync(cancellationToken);
        // All deletes run before any writes. Sub-cards staged after a DeleteAllSubCardsImportAsync
        // call are therefore written once the old rows are gone.
        foreach (var delete in _subCardDeletes)
        {
            foreach (var tableName in _cards[delete.CardId].AssociatedTableNames)
            {
                foreach (var row in await _targetDataService.QueryByPatientEventIdAsync(tableName, delete.PatientEventId, conn, transaction))
                {
                    // Only this card's rows that have a sub-card id are deleted. Equals compares
                    // the boxed Guid by value. The plain row and other cards' rows in the same
                    // table stay.
                    if (Equals(row["card_id"], delete.CardId) && row["card_sub_id"] != null)
                        await _targetDataService.DeleteByIdAsync(tableName, (Guid)row["id"], conn, transaction);
                }
            }
        }
        foreach (var ((tableName, key), data) in instances)
        {
            // A row that already exists for this event, card and sub-card gets only the staged
            // columns updated. Otherwise a full row with the fixed columns is inserted.
            var rowId = await _targetDataService.QueryRowIdAsync(tableName, key.PatientEventId, key.CardId, key.SubCardId, conn, transaction);
            if (rowId.HasValue)
            {
                await _targetDataService.UpdateColumnsAsync(tableName, rowId.Value, data.ColumnValues, conn, transaction);
                continue;
            }
            var row = BuildRow(formSet, _cards[key.CardId], key, data.PatientId);
            foreach (var (column, value) in data.ColumnValues)
                row[column] = value!;
            await _targetDataService.InsertAsync(tableName, row, conn, transaction);
        }
        await transaction.CommitAsync(cancellationToken);
        // Card and question caches are kept, so another batch can be staged without initializing
        // again.
        Discard();
    }

    public Task DiscardImportAsync(CancellationToken cancellationToken = default)
    {
        Discard();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Disposing drops staged work without writing it.
        Discard();
        return ValueTask.CompletedTask;
    }

    private void Discard()
    {
        _subCardAdds.Clear();
        _valueUpdates.Clear();
        _subCardDeletes.Clear();
    }

    private CardMetadata GetCard(Guid cardId)
    {
        if (_formSet == null) throw NotInitialized();
        return _cards.TryGetValue(cardId, out var card) ? card : throw new KeyNotFoundException($"卡片 {cardId} 不在表单集 {_formSet.Id} 中");
    }

    private static InvalidOperationException NotInitialized() => new("请先调用 InitializeImportAsync 初始化导入服务");

    /// <summary>
    /// 新行的固定列，同 FormsetDataboxService.BuildRow；范围（项目、病区、科室、医院）取自表单集
    /// </summary>
    private static Dictionary<string, object> BuildRow(FormSetMetadata formSet, CardMetadata card, InstanceKey key, Guid patientId) => new()
    {
        ["id"] = SequentialGuidGenerator.NewGuid(),
        // 同一事务中 created_at 的默认值相同，各行带上自己的时间，子卡按添加顺序读出
        ["created_at"] = DateTime.Now,
        ["patient_id"] = patientId,
        ["patient_event_id"] = key.PatientEventId,
        ["card_id"] = key.CardId,
        ["card_sub_id"] = key.SubCardId!,
        ["card_name"] = card.Name,
        ["form_id"] = card.FormId,
        ["form_name"] = card.FormName,
        ["form_set_id"] = formSet.Id,
        ["form_set_name"] = formSet.Name,
        ["project_id"] = formSet.ProjectId!,
        ["project_name"] = formSet.ProjectName,
        ["ward_id"] = formSet.WardId!,
        ["ward_name"] = formSet.WardName,
        ["department_id"] = formSet.DepartmentId!,
        ["department_name"] = formSet.DepartmentName,
        ["hospital_id"] = formSet.HospitalId!,
        ["hospital_name"] = formSet.HospitalName
    };
}
