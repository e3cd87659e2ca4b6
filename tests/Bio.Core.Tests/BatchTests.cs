/*
 * Integration tests for batch work on form sets: filtering events by answers, reading export data,
 * exporting rows as JSON, and staging then committing imports. The shared form set has a plain
 * card stored in tb_base and a repeating drug card stored in tb_drug. SeedEventsAsync writes rows
 * straight into those tables, and each test resolves its service from a fresh scope.
 */
using System.Text.Json;
using Bio.Core.FormSetDC;
using Bio.Core.FormSetDC.V2.Internal;
using Bio.Core.Services;
using Bio.Models;
using Microsoft.Extensions.DependencyInjection;
using static Bio.Core.FormSetDC.FormsetBatchFilterOperator;

namespace Bio.Core.Tests;

public class BatchTests
{
    /// <summary>
    /// Three more events of the form set: e0 and e1 with a base row and drug sub-cards (e1 two, the first without dose),
    /// e2 with a base row holding only weight. data.Event keeps no rows.
    /// </summary>
    private static async Task<(Guid[] Events, Guid[] SubCards)> SeedEventsAsync(FormsetTestData data)
    {
        // All seeded events share one patient and one form set, so the filters see four events
        // including data.Event.
        var events = Enumerable.Range(0, 3).Select(_ => new patient_event { id = Guid.NewGuid(), patient_id = data.Patient.id, form_set_id = data.FormSet.id }).ToArray();
        await using (var db = data.Host.CreateDbContext())
        {
            db.patient_event.AddRange(events);
            await db.SaveChangesAsync();
        }
        var target = data.Host.Services.GetRequiredService<ITargetDataService>();
        var subCards = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        // Row fills the event, card, sub-card and form set columns that the services filter and
        // group on.
        async Task Row(string table, int e, form_card card, Guid? subCardId, Dictionary<string, object> values)
        {
            values["patient_event_id"] = events[e].id;
            values["card_id"] = card.id;
            // Plain-card rows pass a null sub-card id, matching the layout the import service
            // writes.
            values["card_sub_id"] = subCardId!;
            values["form_set_id"] = data.FormSet.id;
            await target.InsertAsync(table, values);
        }
        await Row("tb_base", 0, data.PlainCard, null, new() { ["name"] = "张三", ["height"] = 170m, ["visit_date"] = new DateTime(2024, 1, 10), ["symptom"] = new[] { "咳嗽" } });
        await Row("tb_base", 1, data.PlainCard, null, new() { ["name"] = "李四", ["height"] = 180m, ["visit_date"] = new DateTime(2024, 3, 1), ["symptom"] = new[] { "发热" } });
        // The third event's base row holds only weight. Its name, height, visit date and symptom
        // are null, so this is the row that IsNull filters find.
        await Row("tb_base", 2, data.PlainCard, null, new() { ["weight"] = 60m });
        await Row("tb_drug", 0, data.RepeatCard, subCards[0], new() { ["drug_name"] = "阿司匹林", ["dose"] = 100m });
        // The second event's first drug row has no dose, which gives a repeating row with a null
        // value.
        await Row("tb_drug", 1, data.RepeatCard, subCards[1], new() { ["drug_name"] = "他汀" });
        await Row("tb_drug", 1, data.RepeatCard, subCards[2], new() { ["drug_name"] = "阿卡波糖", ["dose"] = 50m });
        return (events.Select(e => e.id).ToArray(), subCards);
    }

    [Fact]
    public async Task Events_are_filtered_by_answers_in_plain_and_repeating_cards_with_every_operator()
    {
        await using var data = await FormsetTestData.CreateAsync();
        var (e, _) = await SeedEventsAsync(data);
        await using var scope = data.Host.Services.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<IFormsetEventFilterService>();
        // Turns (column, operator, values) tuples into filters on that column's question and sorts
        // the result, so comparisons ignore order.
        async Task<Guid[]> Query(params (string Column, FormsetBatchFilterOperator Operator, object?[] Values)[] filters)
            => (await service.QueryPatientEventIdsAsync(data.FormSet.id,
                filters.Select(f => new FormsetBatchFilter { QuestionId = data.Q[f.Column].id, Operator = f.Operator, Values = f.Values }).ToList())).Order().ToArray();
        Guid[] Events(params Guid[] ids) => ids.Order().ToArray();

        // With no filters, every event of the form set is returned, including data.Event, which
        // has no rows.
        Assert.Equal(Events(data.Event.id, e[0], e[1], e[2]), await Query());
        // text
        Assert.Equal(Events(e[0]), await Query(("name", Equal, new object?[] { "张三" })));
        Assert.Equal(Events(e[1]), await Query(("name", Like, new object?[] { "李%" })));
        Assert.Equal(Events(e[0], e[1]), await Query(("name", In, new object?[] { "张三", "李四", "王五" })));
        Assert.Equal(Events(e[1]), await Query(("name", Between, new object?[] { "李", "王" })));
        // IsNull, and Equal with a null value, match only the event whose base row lacks a name.
        // data.Event has no row at all and is not matched.
        Assert.Equal(Events(e[2]), await Query(("name", IsNull, Array.Empty<object?>())));
        Assert.Equal(Events(e[2]), await Query(("name", Equal, new object?[] { null })));
        Assert.Equal(Events(e[0], e[1]), await Query(("name", IsNotNull, Array.Empty<object?>())));
        // numeric, timestamp, text[] choice
        Assert.Equal(Events(e[1]), await Query(("height", Equal, new object?[] { 180m })));
        Assert.Equal(Events(e[0]), await Query(("height", Between, new object?[] { 165m, 175m })));
        Assert.Equal(Events(e[0], e[1]), await Query(("height", In, new object?[] { 170m, 180m })));
        Assert.Equal(Events(e[1]), await Query(("visit_date", Between, new object?[] { new DateTime(2024, 2, 1), new DateTime(2024, 3, 1) })));
        Assert.Equal(Events(e[0]), await Query(("visit_date", Equal, new object?[] { new DateTime(2024, 1, 10) })));
        Assert.Equal(Events(e[2]), await Query(("visit_date", IsNull, Array.Empty<object?>())));
        // Text-array answers are compared as whole arrays, so each filter value is itself an
        // array.
        Assert.Equal(Events(e[0]), await Query(("symptom", Equal, new object?[] { new[] { "咳嗽" } })));
        Assert.Equal(Events(e[0], e[1]), await Query(("symptom", In, new object?[] { new[] { "咳嗽" }, new[] { "发热" } })));
        Assert.Equal(Events(e[0], e[1]), await Query(("symptom", IsNotNull, Array.Empty<object?>())));
        // repeating card: any row of the event matches; each filter has its own subquery
        Assert.Equal(Events(e[1]), await Query(("drug_name", Like, new object?[] { "%汀" })));
        // One null dose among an event's drug rows is enough: the second event matches through its
        // first sub-card.
        Assert.Equal(Events(e[1]), await Query(("dose", IsNull, Array.Empty<object?>())));
        // Between is inclusive at both ends: dose 100 and dose 50 both fall within 50 to 100.
        Assert.Equal(Events(e[0], e[1]), await Query(("dose", Between, new object?[] { 50m, 100m })));
        // The name matches one sub-card and the dose matches another, yet the event still matches.
        Assert.Equal(Events(e[1]), await Query(("drug_name", Equal, new object?[] { "他汀" }), ("dose", Equal, new object?[] { 50m })));
        // plain and repeating together
        Assert.Equal(Events(e[0]), await Query(("symptom", IsNotNull, Array.Empty<object?>()), ("drug_name", In, new object?[] { "阿司匹林", "x" })));

        // An empty In list matches nothing.
        Assert.Empty(await Query(("name", In, Array.Empty<object?>())));
        // Between with a single value throws, and so does a question outside the form set.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Query(("name", Between, new object?[] { "a" })));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.QueryPatientEventIdsAsync(data.FormSet.id,
            new[] { new FormsetBatchFilter { QuestionId = Guid.NewGuid(), Operator = IsNull } }));
    }

    [Fact]
    public async Task Export_data_is_read_per_event_with_base_answers_and_repeat_rows()
    {
        await using var data = await FormsetTestData.CreateAsync();
        var (e, subCards) = await SeedEventsAsync(data);
        await using var scope = data.Host.Services.CreateAsyncScope();
        var reader = scope.ServiceProvider.GetRequiredService<IFormsetBatchReaderService>();
        var questions = new[] { "name", "height", "visit_date", "symptom", "drug_name", "dose" }.Select(c => data.Q[c].id).ToList();

        var result = await reader.ReadExportDataAsync(data.FormSet.id, new[] { e[0], e[1], e[2] }, questions);

        Assert.Equal(3, result.Count);
        Assert.Equal("张三", result[e[0]].BaseAnswers[data.Q["name"].id]);
        Assert.Equal(180m, result[e[1]].BaseAnswers[data.Q["height"].id]);
        Assert.Equal(new DateTime(2024, 1, 10), result[e[0]].BaseAnswers[data.Q["visit_date"].id]);
        Assert.Equal(new[] { "发热" }, result[e[1]].BaseAnswers[data.Q["symptom"].id]);
        // Unanswered base questions appear with null values rather than being left out, giving
        // four entries for the four base questions.
        Assert.Null(result[e[2]].BaseAnswers[data.Q["name"].id]);
        Assert.Equal(4, result[e[2]].BaseAnswers.Count);
        var rows = result[e[1]].RepeatCards[data.RepeatCard.id];
        // Repeating rows come back in the order they were seeded, each with its sub-card id.
        Assert.Equal(new[] { subCards[1], subCards[2] }, rows.Select(r => r.SubCardId));
        Assert.Equal(new object?[] { "他汀", "阿卡波糖" }, rows.Select(r => r.Answers[data.Q["drug_name"].id]));
        Assert.Equal(new object?[] { null, 50m }, rows.Select(r => r.Answers[data.Q["dose"].id]));
        Assert.Equal(100m, result[e[0]].RepeatCards[data.RepeatCard.id].Single().Answers[data.Q["dose"].id]);
        // An event with no drug rows still gets an empty list for the repeating card.
        Assert.Empty(result[e[2]].RepeatCards[data.RepeatCard.id]);
    }

    [Fact]
    public async Task An_event_s_rows_are_exported_as_json_by_table_with_their_character_count()
    {
        await using var data = await FormsetTestData.CreateAsync();
        var (e, _) = await SeedEventsAsync(data);
        await using var scope = data.Host.Services.CreateAsyncScope();
        var exporter = scope.ServiceProvider.GetRequiredService<IFormsetExportService>();

        var result = await exporter.ExportFormsetDataAsync(e[1]);

        Assert.Equal(new[] { "tb_base", "tb_drug" }, result.TableJsonData.Keys.Order());
        var baseRow = JsonDocument.Parse(result.TableJsonData["tb_base"]).RootElement.EnumerateArray().Single();
        Assert.Equal("李四", baseRow.GetProperty("name").GetString());
        Assert.Equal("发热", baseRow.GetProperty("symptom")[0].GetString());
        Assert.Equal(new[] { "他汀", "阿卡波糖" },
            JsonDocument.Parse(result.TableJsonData["tb_drug"]).RootElement.EnumerateArray().Select(r => r.GetProperty("drug_name").GetString()));
        // The total is the sum of the JSON string lengths in characters, not bytes.
        Assert.Equal(result.TableJsonData.Values.Sum(json => json.Length), result.TotalCharacterCount);
        Assert.Contains("李四", result.TableJsonData["tb_base"]);
        // data.Event has no rows, so no table appears.
        Assert.Empty((await exporter.ExportFormsetDataAsync(data.Event.id)).TableJsonData);
    }

    [Fact]
    public async Task Imported_values_and_sub_cards_are_committed_and_read_by_the_form_set_service()
    {
        await using var data = await FormsetTestData.CreateAsync();
        var (pe, patient) = (data.Event.id, data.Patient.id);
        var given = Guid.NewGuid();
        Guid added;
        await using (var scope = data.Host.Services.CreateAsyncScope())
        {
            var import = scope.ServiceProvider.GetRequiredService<IFormsetImportService>();
            await import.InitializeImportAsync(data.FormSet.id);
            await import.SetQuestionValueImportAsync(pe, patient, data.Q["name"].id, "王五");
            await import.SetQuestionValueImportAsync(pe, patient, data.Q["height"].id, 175.5m);
            await import.SetQuestionValueImportAsync(pe, patient, data.Q["symptom"].id, new[] { "咳嗽", "发热" });
            // One sub-card gets a generated id and one a caller-chosen id, which is returned
            // unchanged.
            added = await import.AddSubCardImportAsync(pe, patient, data.RepeatCard.id);
            Assert.Equal(given, await import.AddSubCardWithIdImportAsync(pe, patient, data.RepeatCard.id, given));
            await import.SetQuestionValueImportAsync(pe, patient, data.Q["drug_name"].id, "甲", added);
            await import.SetQuestionValueImportAsync(pe, patient, data.Q["dose"].id, 5m, given);
            // Nothing reaches the table before commit.
            Assert.Empty(await data.RowsAsync("tb_base", "name"));
            await import.CommitBatchAsync();
        }
        Assert.Equal(new[] { data.FormSet.id.ToString() }, await data.RowsAsync("tb_base", "form_set_id"));

        // Reading the data back through the form set service checks that the import writes the
        // layout that service expects.
        await using var service = await data.OpenAsync();
        Assert.Empty(service.GetDataLoadingWarnings());
        Assert.Equal("王五", service.GetQuestionValue(data.Q["name"]));
        Assert.Equal(175.5m, service.GetQuestionValue(data.Q["height"]));
        Assert.Equal(new List<string?> { "咳嗽", "发热" }, service.GetQuestionValue(data.Q["symptom"]));
        // Sub-cards read back in the order they were added.
        Assert.Equal(new[] { added, given }, service.GetSubCardIdList(data.RepeatCard.id));
        Assert.Equal("甲", service.GetQuestionValue(data.Q["drug_name"], added));
        // Each sub-card holds only the values staged for it: the second has a dose but no drug
        // name.
        Assert.Null(service.GetQuestionValue(data.Q["drug_name"], given));
        Assert.Equal(5m, service.GetQuestionValue(data.Q["dose"], given));
    }

    [Fact]
    public async Task Import_deletes_all_sub_cards_updates_existing_rows_and_commits_all_or_nothing()
    {
        await using var data = await FormsetTestData.CreateAsync();
        var (pe, patient) = (data.Event.id, data.Patient.id);
        // Rows already exist before the import: a base name and one drug sub-card.
        await using (var service = await data.OpenAsync())
        {
            await service.SetQuestionValue(data.Q["name"], "李四");
            await service.SetQuestionValue(data.Q["drug_name"], "旧", await service.AddSubCard(data.RepeatCard.id));
        }
        await using var scope = data.Host.Services.CreateAsyncScope();
        var import = scope.ServiceProvider.GetRequiredService<IFormsetImportService>();
        await import.InitializeImportAsync(data.FormSet.id);

        await import.SetQuestionValueImportAsync(pe, patient, data.Q["name"].id, "丢弃");
        await import.DiscardImportAsync();
        // a write that fails rolls back the deletes and writes before it
        await import.DeleteAllSubCardsImportAsync(pe, data.RepeatCard.id);
        await import.SetQuestionValueImportAsync(pe, patient, data.Q["drug_name"].id, "新", await import.AddSubCardImportAsync(pe, patient, data.RepeatCard.id));
        // The database rejects this text as a date, so the commit throws. The assertions that
        // follow show the delete of the old sub-card was rolled back.
        await import.SetQuestionValueImportAsync(pe, patient, data.Q["visit_date"].id, "不是日期");
        await Assert.ThrowsAnyAsync<Npgsql.PostgresException>(() => import.CommitBatchAsync());
        Assert.Equal(new[] { "李四" }, await data.RowsAsync("tb_base", "name"));
        Assert.Equal(new[] { "旧" }, await data.RowsAsync("tb_drug", "drug_name"));
        // After a failed commit the staged work is still held, so it is discarded before the next
        // batch.
        await import.DiscardImportAsync();

        // a sub-card added before the delete goes with it
        var dropped = await import.AddSubCardImportAsync(pe, patient, data.RepeatCard.id);
        await import.SetQuestionValueImportAsync(pe, patient, data.Q["drug_name"].id, "作废", dropped);
        await import.SetQuestionValueImportAsync(pe, patient, data.Q["name"].id, "王五");
        await import.DeleteAllSubCardsImportAsync(pe, data.RepeatCard.id);
        var added = await import.AddSubCardImportAsync(pe, patient, data.RepeatCard.id);
        await import.SetQuestionValueImportAsync(pe, patient, data.Q["drug_name"].id, "新", added);
        // The commit updates the existing base row in place and replaces the old drug row with the
        // single new sub-card.
        await import.CommitBatchAsync();

        Assert.Equal(new[] { "王五" }, await data.RowsAsync("tb_base", "name"));
        Assert.Equal(new[] { "新" }, await data.RowsAsync("tb_drug", "drug_name"));
        Assert.Equal(new[] { added.ToString() }, await data.RowsAsync("tb_drug", "card_sub_id"));
    }
}
