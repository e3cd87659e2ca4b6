using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bio.Core.FormSetDC;
using Bio.Core.FormSetDC.Actions;
using Bio.Core.Services;
using Bio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

/// <summary>
/// Linker rules run through the registered FormsetLinkerRuleExecutor on a databox built by hand.
/// </summary>
public class ScoreScriptHandlerTests
{
    private static readonly Guid GenderField = Guid.Parse("1a197bf0-d348-426d-8601-372d2a19749b");

    [Fact]
    public async Task Score_Calculate_scores_a_json_configuration_with_base_info_publisher()
    {
        await using var host = await TestHost.CreateAsync();
        var set = NewSet(out var form);
        var card = Card(form);
        var (single, multi, number, result) = (Q(card, "选择"), Q(card, "选择", multi: true), Q(card, "数值"), Q(card, "数值"));
        await PreloadAsync(host, set);
        var patientId = Guid.NewGuid();
        await using (var db = host.CreateDbContext())
        {
            db.patient.Add(new patient { id = patientId, gender = "男" });
            await db.SaveChangesAsync();
        }

        var box = NewBox(set, patientId);
        Answer(box, single, new List<string> { "是" });
        Answer(box, multi, new List<string> { "A", "B" });
        Answer(box, number, 15m);
        Answer(box, result, null);
        var configuration = new
        {
            QuestionScoringRules = new object[]
            {
                new { ScoringStrategy = "ExactMatch", Rules = new Dictionary<string, double> { ["是"] = 2, ["否"] = 1 } },
                new { ScoringStrategy = "ValueMapping", Rules = new Dictionary<string, double> { ["A"] = 1, ["B"] = 3 } },
                new { ScoringStrategy = "NumericRange", Rules = new[] { new { upperBound = 10, score = 1 }, new { upperBound = 20, score = 2 } } },
                new { ScoringStrategy = "ExactMatch", Rules = new Dictionary<string, double> { ["男"] = 1 }, Weight = 0.5 },
            },
            TotalScoreStrategy = "WeightedSum",
            OutputFormat = "Number",
            OutputDecimals = 1,
        };

        var changes = await RunAsync(host, box, "Score.Calculate", [single.id, multi.id, number.id, GenderField], [result.id], JsonSerializer.Serialize(configuration));

        // 2 (single choice read as its option) + 1 + 3 + 2 + 0.5 × 1
        Assert.Equal(8.5m, Assert.Single(changes!.AnswerChanges, kv => kv.Key == Key(result)).Value);
    }

    [Fact]
    public async Task ScoreScript_Calculate_runs_the_script_once_per_row_of_a_repeating_card()
    {
        await using var host = await TestHost.CreateAsync();
        var set = NewSet(out var form);
        var card = Card(form, "multiple");
        var (q1, q2, q3, score) = (Q(card, "选择"), Q(card, "选择"), Q(card, "数值"), Q(card, "数值"));
        await PreloadAsync(host, set);

        var box = NewBox(set);
        var (row1, row2) = (Guid.NewGuid(), Guid.NewGuid());
        foreach (var (row, a1, a2, a3) in new[] { (row1, "是", "重度", 15m), (row2, "否", "轻度", 5m) })
        {
            box.AddSubCard(card.id, row, null);
            Answer(box, q1, new List<string> { a1 }, row);
            Answer(box, q2, new List<string> { a2 }, row);
            Answer(box, q3, a3, row);
            Answer(box, score, null, row);
        }

        var changes = await RunAsync(host, box, "ScoreScript.Calculate", [q1.id, q2.id, q3.id], [score.id], ScoreScriptExample.SimpleYesNoExample);

        Assert.Equal(9m, changes!.AnswerChanges[Key(score, row1)]);
        Assert.Equal(3m, changes.AnswerChanges[Key(score, row2)]);
        Assert.Contains(host.Logs, line => line.Contains("评分计算完成: 9"));
    }

    [Fact]
    public async Task Choice_Calculation_writes_the_script_result_as_the_chosen_option_and_a_broken_script_changes_nothing()
    {
        await using var host = await TestHost.CreateAsync();
        var set = NewSet(out var form);
        var card = Card(form);
        var (number, choice) = (Q(card, "数值"), Q(card, "选择"));
        await PreloadAsync(host, set);
        var box = NewBox(set);
        Answer(box, number, 12m);
        Answer(box, choice, null);

        var changes = await RunAsync(host, box, "Choice.Calculation", [number.id], [choice.id],
            "Score = Convert.ToDouble(question1) >= 10 ? \"高危\" : \"低危\";");
        var broken = await RunAsync(host, box, "Choice.Calculation", [number.id], [choice.id], "Score = ;");

        Assert.Equal(new List<string> { "高危" }, changes!.AnswerChanges[Key(choice)]);
        Assert.Null(broken);
        Assert.Contains(host.Logs, line => line.Contains("评分脚本执行失败"));
    }

    [Fact]
    public async Task Answer_Clear_resolves_subscribed_cards_their_descendants_related_form_cards_and_questions()
    {
        await using var host = await TestHost.CreateAsync();
        var set = NewSet(out var form);
        var related = new form_form { id = Guid.NewGuid(), form_set_id = set.id, name = "related" };
        set.form_form.Add(related);
        var publisher = Q(Card(form), "文本");
        var plain = Card(form);
        var nested = Q(Card(form, parent: plain), "文本");
        var direct = Q(Card(form), "文本");
        var untouched = Q(Card(form), "文本");
        var rows = Card(form, "multiple");
        rows.related_form_id = related.id;
        var inRow = Q(rows, "文本");
        var relatedRows = Card(related, "multiple");
        var inRelatedRow = Q(relatedRows, "文本");
        await SeedAsync(host, set);

        var box = NewBox(set);
        foreach (var q in new[] { publisher, nested, direct, untouched }) Answer(box, q, "x");
        var (row, relatedRow) = (Guid.NewGuid(), Guid.NewGuid());
        box.AddSubCard(rows.id, row, null);
        box.AddSubCard(relatedRows.id, relatedRow, row);
        Answer(box, inRow, "x", row);
        Answer(box, inRelatedRow, "x", relatedRow);
        box.RecordQuestionValueChange(Key(publisher), "old", "x");

        var changes = await RunAsync(host, box, "Answer.Clear", [publisher.id], [plain.id, direct.id, rows.id], "{\"scope\":\"allRows\"}");

        Assert.Equal(new[] { Key(direct), Key(nested) }.OrderBy(k => k.ToString()), changes!.AnswerChanges.Keys.OrderBy(k => k.ToString()));
        Assert.All(changes.AnswerChanges.Values, Assert.Null);
        Assert.Equal(new[] { (rows.id, row), (relatedRows.id, relatedRow) }.ToHashSet(), changes.SubCardDeleteChanges);
    }

    [Fact]
    public async Task ImageHotspot_Template_picks_the_matching_template_and_reads_bad_hotspot_json_as_no_options()
    {
        await using var host = await TestHost.CreateAsync();
        var set = NewSet(out var form);
        var card = Card(form);
        var (site, image) = (Q(card, "选择"), Q(card, "图片点选"));
        var (fallback, right) = (Guid.NewGuid(), Guid.NewGuid());
        image.image_hotspots = new JsonObject
        {
            ["templates"] = new JsonArray(
                new JsonObject { ["id"] = fallback.ToString(), ["resourceUrl"] = "body.png", ["hotspotsJson"] = "not json" },
                new JsonObject { ["id"] = right.ToString(), ["resourceUrl"] = "right.png", ["hotspotsJson"] = "{\"Hotspots\":[{\"fullName\":\"右臂\"},{\"fullName\":\"右腿\"},{\"fullName\":\"右臂\"}]}" })
        }.ToJsonString();
        await SeedAsync(host, set);
        var parameters = $"{{\"defaultTemplateId\":\"{fallback}\",\"rules\":[{{\"templateId\":\"{right}\",\"conditions\":[{{\"questionId\":\"{site.id}\",\"values\":[\"右\"]}}]}}]}}";

        var picked = new Dictionary<string, DataboxChanges>();
        foreach (var answer in new[] { "右", "左" })
        {
            var box = NewBox(set);
            Answer(box, site, new List<string> { answer });
            Answer(box, image, null);
            picked[answer] = (await RunAsync(host, box, "ImageHotspot.Template", [site.id], [image.id], parameters))!;
        }

        Assert.Equal("right.png", picked["右"].QuestionConfigChanges[Key(image)]["image_hotspot_url"]);
        Assert.Equal(new List<string> { "右臂", "右腿" }, picked["右"].OptionVisibilityChanges[Key(image)]);
        Assert.Equal("body.png", picked["左"].QuestionConfigChanges[Key(image)]["image_hotspot_url"]);
        Assert.Empty(picked["左"].OptionVisibilityChanges[Key(image)]);
    }

    [Fact]
    public async Task FormsetDelegateService_reads_and_writes_an_event_s_entities_by_name()
    {
        await using var host = await TestHost.CreateAsync();
        var (eventId, patientId) = (Guid.NewGuid(), Guid.NewGuid());
        await using (var db = host.CreateDbContext())
        {
            db.patient_hospitalized.AddRange(
                new patient_hospitalized { id = Guid.NewGuid(), patient_id = patientId, patient_event_id = eventId, hospitalized_start_date = new DateTime(2026, 1, 2) },
                new patient_hospitalized { id = Guid.NewGuid(), patient_id = patientId, patient_event_id = Guid.NewGuid() });
            await db.SaveChangesAsync();
        }
        await using var scope = host.Services.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<IFormsetDelegateService>();
        await service.InitializeAsync();

        var entities = await service.QueryEntitiesWithCacheAsync("patient_hospitalized", eventId);
        var entity = Assert.Single(entities);
        Assert.Same(entities, await service.QueryEntitiesWithCacheAsync("patient_hospitalized", eventId));
        Assert.Same(entity, await service.FindSingleEntityByKeyAsync("patient_hospitalized", eventId, new QuestionKey(Guid.NewGuid(), null, Guid.NewGuid())));
        Assert.Equal(new DateTime(2026, 1, 2), service.GetValue(entity, "hospitalized_start_date"));
        var newPatient = Guid.NewGuid();
        service.SetValue(entity, "patient_id", newPatient.ToString());
        service.SetValue(entity, "hospitalized_end_date", null);
        Assert.Equal(newPatient, service.GetValue(entity, "patient_id"));
        Assert.Empty(await service.QueryEntitiesWithCacheAsync("patient", eventId));
        Assert.Empty(await service.QueryEntitiesWithCacheAsync("no_such_entity", eventId));
    }

    private static form_form_set NewSet(out form_form form)
    {
        var set = new form_form_set { id = Guid.NewGuid(), name = "set" };
        form = new form_form { id = Guid.NewGuid(), form_set_id = set.id, name = "form" };
        set.form_form.Add(form);
        return set;
    }

    private static form_card Card(form_form form, string? type = null, form_card? parent = null)
    {
        var card = new form_card { id = Guid.NewGuid(), form_id = form.id, form_set_id = form.form_set_id, type = type, parent_id = parent?.id, name = "card" };
        form.form_card.Add(card);
        return card;
    }

    private static form_question Q(form_card card, string dataType, bool multi = false)
    {
        var question = new form_question { id = Guid.NewGuid(), card_id = card.id, form_id = card.form_id, form_set_id = card.form_set_id, data_type = dataType, select_is_multiple_choice = multi, table_name = "t", display_name = dataType };
        card.form_question.Add(question);
        return question;
    }

    private static FormsetDatabox NewBox(form_form_set set, Guid? patientId = null)
        => new(new patient_event { id = Guid.NewGuid(), patient_id = patientId ?? Guid.NewGuid(), form_set_id = set.id }, set);

    private static QuestionKey Key(form_question question, Guid? subCardId = null) => new(question.card_id, subCardId, question.id);

    private static void Answer(FormsetDatabox box, form_question question, object? value, Guid? subCardId = null)
    {
        box.AddQuestionKey(Key(question, subCardId));
        box.SetAnswer(Key(question, subCardId), value);
    }

    private static async Task SeedAsync(TestHost host, form_form_set set)
    {
        await using var db = host.CreateDbContext();
        db.form_form_set.Add(set);
        await db.SaveChangesAsync();
    }

    private static Task PreloadAsync(TestHost host, form_form_set set)
        => host.Services.GetRequiredService<IFormsetStaticDataService>().PreloadAllDataAsync(new FormSets(set));

    private static async Task<DataboxChanges?> RunAsync(TestHost host, FormsetDatabox box, string action, List<Guid> publish, List<Guid> subscribe, string parameters)
    {
        await using var scope = host.Services.CreateAsyncScope();
        var rule = new form_linker_rule { id = Guid.NewGuid(), formset_id = box.FormSetID, action_function = action, publish_obj_id = publish, subscribe_obj_id = subscribe, parameters = parameters };
        return await scope.ServiceProvider.GetRequiredService<IFormsetLinkerRuleExecutor>().ExecuteRuleAsync(box, rule);
    }

    /// <summary>
    /// Only the form-set list, which FormsetStaticDataService.PreloadAllDataAsync reads.
    /// </summary>
    private sealed class FormSets(params form_form_set[] sets) : IStaticDataService
    {
        public IReadOnlyList<form_form_set> FormSetList => sets;
        public ConcurrentDictionary<string, object> SharedData => throw new NotSupportedException();
        public IReadOnlyList<sys_license> LicenseList => throw new NotSupportedException();
        public IReadOnlyList<sys_hospital> HospitalList => throw new NotSupportedException();
        public IReadOnlyList<event_type_definition> EventTypesList => throw new NotSupportedException();
        public IReadOnlyDictionary<Guid, List<form_linker_rule>> LinkerRules => throw new NotSupportedException();
        public bool IsPreloaded => true;
        public Task RefreshRuleAsync() => throw new NotSupportedException();
        public void UpdateData(string key, object value) => throw new NotSupportedException();
        public Task PreloadAllDataAsync() => throw new NotSupportedException();
        public JsonNode GetConfigSection(string sectionPath) => throw new NotSupportedException();
        public string GetConfigValue(string keyPath) => throw new NotSupportedException();
        public event Action? DataChanged { add { } remove { } }
    }
}
