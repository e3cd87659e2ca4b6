/*
 * Reads export answers for many visits at once. It takes the requested questions' column mappings
 * and drops any mapping without a column. It then pre-fills one result per distinct visit, so
 * every visit and every non-repeatable question appears even when no row exists. Mappings are
 * grouped by wide table, and each table is queried once over a single connection. Each returned
 * row's columns go into the visit's flat answer map or, for repeatable cards, into that sub-card's
 * answer map, and the nested maps are then turned into EventExportData keyed by visit id.
 */
using Bio.Core.FormSetDC.V2.Internal;
using Npgsql;

namespace Bio.Core.FormSetDC;

/// <summary>
/// 批量读取导出数据：按题目的表列映射每张宽表查询一次所选访视的行；
/// 普通卡片的答案归入 BaseAnswers（无行时为 null），多实例卡片的答案按子卡片逐行归入 RepeatCards（按创建顺序）。
/// </summary>
public class FormsetBatchReaderService : IFormsetBatchReaderService
{
    private readonly ITargetDataService _targetDataService;
    private readonly IFormsetStaticDataService _staticDataService;

    public FormsetBatchReaderService(ITargetDataService targetDataService, IFormsetStaticDataService staticDataService)
    {
        _targetDataService = targetDataService;
        _staticDataService = staticDataService;
    }

    public async Task<IReadOnlyDictionary<Guid, EventExportData>> ReadExportDataAsync(Guid formSetId,
        IReadOnlyCollection<Guid> patientEventIds, IReadOnlyCollection<Guid> exportQuestionIds, CancellationToken cancellationToken = default)
    {
        // Duplicates are removed first because ToDictionary below would throw on a repeated visit
        // id.
        var eventIds = patientEventIds.Distinct().ToArray();
        var mappings = (await _staticDataService.GetQuestionColumnMappingsAsync(formSetId, exportQuestionIds, cancellationToken))
            .Where(m => !string.IsNullOrEmpty(m.Value.ColumnName)).ToList();
        // Every non-repeatable question starts as null for every visit, so a visit with no row
        // still reports the question with a null answer.
        var baseAnswers = eventIds.ToDictionary(id => id, _ => mappings.Where(m => !m.Value.IsRepeatableCard).ToDictionary(m => m.Key, _ => (object?)null));
        // 访视 → 卡片 → 子卡片 → 答案
        var repeatRows = eventIds.ToDictionary(id => id, _ => mappings.Where(m => m.Value.IsRepeatableCard).Select(m => m.Value.CardId).Distinct()
            .ToDictionary(cardId => cardId, _ => new Dictionary<Guid, Dictionary<Guid, object?>>()));

        // With no visits or no mapped columns, no connection is opened, and the result still holds
        // one entry per visit with its null answers and empty card lists.
        if (eventIds.Length > 0 && mappings.Count > 0)
        {
            await using var conn = await _targetDataService.CreateConnectionAsync();
            foreach (var table in mappings.GroupBy(m => m.Value.TableName))
            {
                var columns = table.Select(m => m.Value.ColumnName!).Distinct().ToList();
                // Mapped columns follow the three fixed key columns, so they start at ordinal 3.
                // The ordering makes later rows for the same key overwrite earlier ones and adds
                // sub-card entries in creation order.
                var sql = $"SELECT patient_event_id, card_id, card_sub_id, {string.Join(", ", columns)} FROM target.{table.Key} " +
                          "WHERE patient_event_id = ANY(@eventIds) AND card_id = ANY(@cardIds) ORDER BY created_at, id";
                await using var cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("eventIds", eventIds);
                // Restricts rows to cards that have at least one mapped column in this table.
                cmd.Parameters.AddWithValue("cardIds", table.Select(m => m.Value.CardId).Distinct().ToArray());
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var eventId = reader.GetGuid(0);
                    var cardId = reader.GetGuid(1);
                    Guid? subCardId = reader.IsDBNull(2) ? null : reader.GetGuid(2);
                    // A table can hold rows for several cards, so only the mappings of the row's
                    // own card are applied.
                    foreach (var (questionId, mapping) in table.Where(m => m.Value.CardId == cardId))
                    {
                        // Example: columns are [a, b] and the mapping uses b, so the ordinal is 3
                        // + 1 = 4.
                        var ordinal = 3 + columns.IndexOf(mapping.ColumnName!);
                        var value = reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal);
                        // If a non-repeatable card has several rows for one visit, the last one by
                        // created_at wins. Repeatable-card rows with a null card_sub_id are
                        // skipped.
                        if (!mapping.IsRepeatableCard)
                            baseAnswers[eventId][questionId] = value;
                        else if (subCardId.HasValue)
                        {
                            // This per-card map always exists: the event id passed the ANY filter,
                            // and the card id belongs to a repeatable mapping in this group.
                            var rows = repeatRows[eventId][cardId];
                            if (!rows.TryGetValue(subCardId.Value, out var answers))
                                rows[subCardId.Value] = answers = new Dictionary<Guid, object?>();
                            answers[questionId] = value;
                        }
                    }
                }
            }
        }

        // Each repeatable card appears in RepeatCards even when it has no rows, as an empty list.
        return eventIds.ToDictionary(id => id, id => new EventExportData
        {
            BaseAnswers = baseAnswers[id],
            RepeatCards = repeatRows[id].ToDictionary(c => c.Key, c => (IReadOnlyList<RepeatRowExport>)c.Value
                .Select(r => new RepeatRowExport { SubCardId = r.Key, Answers = r.Value }).ToList())
        });
    }
}
