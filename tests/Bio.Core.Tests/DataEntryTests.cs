/*
 * Tests the data-entry service for a form set: the service reads answers from existing target
 * table rows, writes answers back to plain and repeating cards, tracks which cards and questions
 * are visible, computes completion, sorts results and clears an event's data. Each test builds its
 * data with FormsetTestData, opens a service through data.OpenAsync and often reopens it after
 * disposal to check what reached the tables. The last test checks the static data service: its
 * preloaded lists, linker rules ordered by priority, shared data and configuration lookups.
 */
using System.Text.Json;
using Bio.Core.FormSetDC.V2.Internal;
using Bio.Core.Services;
using Bio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

public class DataEntryTests
{
    [Fact]
    public async Task Opening_an_event_reads_the_answers_already_in_its_target_rows()
    {
        await using var data = await FormsetTestData.CreateAsync();
        // Rows are written straight into the target tables before the service opens, so every
        // value below can only come from reading those rows back.
        var target = data.Host.Services.GetRequiredService<ITargetDataService>();
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        // The plain card's row carries patient_event_id and card_id; the weight column is left out
        // here and is expected to read back as null.
        await target.InsertAsync("tb_base", new() { ["patient_event_id"] = data.Event.id, ["card_id"] = data.PlainCard.id, ["name"] = "王五", ["height"] = 172m, ["symptom"] = new[] { "咳嗽" } });
        // Rows of the repeating card also carry card_sub_id, and each distinct value becomes one
        // sub-card instance on opening.
        await target.InsertAsync("tb_drug", new() { ["patient_event_id"] = data.Event.id, ["card_id"] = data.RepeatCard.id, ["card_sub_id"] = first, ["drug_name"] = "阿司匹林" });
        await target.InsertAsync("tb_drug", new() { ["patient_event_id"] = data.Event.id, ["card_id"] = data.RepeatCard.id, ["card_sub_id"] = second, ["drug_name"] = "他汀", ["dose"] = 20m });

        await using var service = await data.OpenAsync();

        Assert.Equal("王五", service.GetQuestionValue(data.Q["name"]));
        Assert.Equal(172m, service.GetQuestionValue(data.Q["height"]));
        // A multi-choice answer stored as an array reads back as a List<string?>.
        Assert.Equal(new List<string?> { "咳嗽" }, service.GetQuestionValue(data.Q["symptom"]));
        Assert.Null(service.GetQuestionValue(data.Q["weight"]));
        // Sub-card ids come back in the order their rows were inserted.
        Assert.Equal(new[] { first, second }, service.GetSubCardIdList(data.RepeatCard.id));
        Assert.Equal("他汀", service.GetQuestionValue(data.Q["drug_name"], second));
        Assert.Equal(20m, service.GetQuestionValue(data.Q["dose"], second));
        // The first drug row has no dose, so that instance reads null while the second reads 20.
        Assert.Null(service.GetQuestionValue(data.Q["dose"], first));
        Assert.Empty(service.GetDataLoadingWarnings());
    }

    [Fact]
    public async Task Answers_set_in_plain_and_repeating_cards_are_read_back_by_a_new_service()
    {
        await using var data = await FormsetTestData.CreateAsync();
        Guid subCardId;
        var raised = 0;
        await using (var service = await data.OpenAsync())
        {
            // The counter is read after the service is disposed, once every change event has
            // fired.
            service.OnQuestionValueChangedInForm += () => raised++;
            await service.SetQuestionValue(data.Q["name"], "李四");
            await service.SetQuestionValue(data.Q["height"], 168.5m);
            await service.SetQuestionValue(data.Q["visit_date"], new DateTime(2024, 5, 6));
            // The id returned by AddSubCard is the key for every later read or write on that
            // instance.
            subCardId = await service.AddSubCard(data.RepeatCard.id);
            await service.SetQuestionValue(data.Q["drug_name"], "二甲双胍", subCardId);
            // Setting name a second time must update the existing tb_base row, not add one; the
            // one-row check below depends on it.
            await service.SetQuestionValue(data.Q["name"], "李四四");
        }
        // The six raises the test expects match the five SetQuestionValue calls plus the one
        // AddSubCard.
        Assert.Equal(6, raised);
        Assert.Equal(new[] { "李四四" }, await data.RowsAsync("tb_base", "name"));

        // A new service on the same event sees only what was saved to the tables, so these checks
        // prove the writes were persisted.
        await using var reopened = await data.OpenAsync();
        Assert.Equal("李四四", reopened.GetQuestionValue(data.Q["name"]));
        Assert.Equal(168.5m, reopened.GetQuestionValue(data.Q["height"]));
        Assert.Equal(new DateTime(2024, 5, 6), reopened.GetQuestionValue(data.Q["visit_date"]));
        Assert.Equal(new[] { subCardId }, reopened.GetSubCardIdList(data.RepeatCard.id));
        Assert.Equal("二甲双胍", reopened.GetQuestionValue(data.Q["drug_name"], subCardId));
        // Writing to a sub-card id that the service does not know throws instead of creating a new
        // instance.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => reopened.SetQuestionValue(data.Q["drug_name"], "x", Guid.NewGuid()));
    }

    [Fact]
    public async Task Sub_card_instances_are_added_and_deleted_with_their_rows()
    {
        await using var data = await FormsetTestData.CreateAsync();
        await using (var service = await data.OpenAsync())
        {
            var first = await service.AddSubCard(data.RepeatCard.id);
            var second = await service.AddSubCard(data.RepeatCard.id);
            await service.SetQuestionValue(data.Q["drug_name"], "甲", first);
            await service.SetQuestionValue(data.Q["drug_name"], "乙", second);
            Assert.Equal(new[] { first, second }, service.GetSubCardIdList(data.RepeatCard.id));

            // Deleting an instance takes it out of the id list and out of the table.
            await service.DeleteSubCard(data.RepeatCard.id, first);
            Assert.Equal(new[] { second }, service.GetSubCardIdList(data.RepeatCard.id));
            // Once the instance is deleted, reading from it throws, unlike a missing answer, which
            // reads as null.
            Assert.Throws<KeyNotFoundException>(() => service.GetQuestionValue(data.Q["drug_name"], first));
        }
        Assert.Equal(new[] { "乙" }, await data.RowsAsync("tb_drug", "drug_name"));
        await using var reopened = await data.OpenAsync();
        Assert.Single(reopened.GetSubCardIdList(data.RepeatCard.id));
    }

    [Fact]
    public async Task Hidden_cards_hide_their_questions_and_others_are_visible()
    {
        await using var data = await FormsetTestData.CreateAsync();
        await using var service = await data.OpenAsync();
        var subCardId = await service.AddSubCard(data.RepeatCard.id);

        Assert.True(service.TryGetCardStatus(data.PlainCard.id));
        Assert.False(service.TryGetCardStatus(data.HiddenCard.id));
        Assert.True(service.TryGetQuestionStatus(data.Q["name"]));
        Assert.False(service.TryGetQuestionStatus(data.Q["note"]));
        // The strict check returns false for an unknown sub-card id rather than throwing.
        Assert.True(service.TryGetQuestionStatusStrict(data.Q["dose"], subCardId));
        Assert.False(service.TryGetQuestionStatusStrict(data.Q["dose"], Guid.NewGuid()));
        Assert.Equal(new[] { "咳嗽", "发热", "无" }, service.GetQuestionVisibleOptions(data.Q["symptom"]));
    }

    [Fact]
    public async Task Completion_moves_as_answers_are_set_and_the_unanswered_list_shrinks()
    {
        await using var data = await FormsetTestData.CreateAsync();
        await using var service = await data.OpenAsync();
        // Only the base columns count as required questions at the start.
        var countable = FormsetTestData.BaseColumns.Length;
        Assert.Equal(0m, service.GetFormCompletedPercent(data.FormA.id));
        Assert.Equal(countable, service.GetNoAnswerRequiredQuestionList().Count);
        // note sits in the hidden card, so it is never listed as unanswered.
        Assert.DoesNotContain(data.Q["note"].id, service.GetNoAnswerRequiredQuestionList().Select(q => q.id));

        await service.SetQuestionValue(data.Q["name"], "李四");
        await service.SetQuestionValue(data.Q["symptom"], new List<string> { "发热" });
        // Two of the countable questions are answered; with, say, eight countable this is 200/8 =
        // 25.00.
        Assert.Equal(Math.Round(200m / countable, 2), service.GetFormCompletedPercent(data.FormA.id));
        Assert.Equal(Math.Round(200m / countable, 2), service.GetFormSetCompletedPercent());
        Assert.Equal(countable - 2, service.GetNoAnswerRequiredQuestionList().Count);

        var subCardId = await service.AddSubCard(data.RepeatCard.id);
        await service.SetQuestionValue(data.Q["drug_name"], "甲", subCardId);
        // FormB's repeating card has drug_name answered and dose not, so the result is 1 of 2 =
        // 50.
        Assert.Equal(50m, service.GetFormCompletedPercent(data.FormB.id));
        // The set-wide figure is pooled over both forms: three answers out of countable + 2
        // questions, not an average of the two form percentages.
        Assert.Equal(Math.Round(300m / (countable + 2), 2), service.GetFormSetCompletedPercent());
        // A value made only of whitespace counts as no answer, so name returns to the unanswered
        // list.
        await service.SetQuestionValue(data.Q["name"], "  ");
        Assert.Contains(data.Q["name"].id, service.GetNoAnswerRequiredQuestionList().Select(q => q.id));
    }

    [Fact]
    public async Task Sorted_results_follow_the_designer_order()
    {
        await using var data = await FormsetTestData.CreateAsync();
        await using var service = await data.OpenAsync();
        await service.SetQuestionValue(data.Q["height"], 170m);

        var byForm = service.GetSortedResultByForm(data.FormA);
        Assert.Equal(FormsetTestData.BaseColumns.Append("note"), byForm.Select(r => r.formName));
        // Index 1 is height, the second base column, and holds the value just set.
        Assert.Equal(170m, byForm[1].answer);
        Assert.Equal(new[] { "drug_name", "dose" }, service.GetSortedResultByCard(data.RepeatCard).Select(r => r.formName));
        // The numbers passed in do not decide the expected order; the name that matches no
        // question ends up last.
        var sorted = service.GetSortedResult(new() { ("dose", 1), ("unknown", 2), ("name", 3), ("bmi", 4) });
        Assert.Equal(new[] { "name", "bmi", "dose", "unknown" }, sorted.Select(r => r.formName));
    }

    [Fact]
    public async Task All_answers_are_given_as_json()
    {
        await using var data = await FormsetTestData.CreateAsync();
        await using var service = await data.OpenAsync();
        await service.SetQuestionValue(data.Q["name"], "李四");

        // The answers come out as a JSON array of objects with question_id, answer and card_id.
        var answers = JsonDocument.Parse(service.GetAllQuestionAnswer()).RootElement.EnumerateArray().ToList();
        Assert.Equal(FormsetTestData.BaseColumns.Length + 1, answers.Count);
        var name = answers.Single(a => a.GetProperty("question_id").GetGuid() == data.Q["name"].id);
        Assert.Equal("李四", name.GetProperty("answer").GetString());
        Assert.Equal(data.PlainCard.id, name.GetProperty("card_id").GetGuid());
    }

    [Fact]
    public async Task Deleting_an_event_s_data_empties_its_rows_and_answers()
    {
        await using var data = await FormsetTestData.CreateAsync();
        await using var service = await data.OpenAsync();
        await service.SetQuestionValue(data.Q["name"], "李四");
        await service.SetQuestionValue(data.Q["drug_name"], "甲", await service.AddSubCard(data.RepeatCard.id));

        // Deleting the event's data clears the in-memory answers and sub-cards as well as the
        // table rows.
        Assert.True(await service.DeletePatientEventDataAsync(data.Event.id));

        Assert.Empty(await data.RowsAsync("tb_base", "name"));
        Assert.Empty(await data.RowsAsync("tb_drug", "drug_name"));
        Assert.Null(service.GetQuestionValue(data.Q["name"]));
        Assert.Empty(service.GetSubCardIdList(data.RepeatCard.id));
    }

    [Fact]
    public async Task After_deleting_an_event_s_data_its_rules_run_again_as_at_opening()
    {
        // This rule shows copy when symptom holds the matching option.
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule("DisplayHidden.DH_11", new[] { d.Q["symptom"].id }, new[] { d.Q["copy"].id }, "发热", "form_question")
        });
        await using var service = await data.OpenAsync();
        await service.SetQuestionValue(data.Q["symptom"], new List<string> { "发热" });
        Assert.True(service.TryGetQuestionStatus(data.Q["copy"]));

        Assert.True(await service.DeletePatientEventDataAsync(data.Event.id));

        // After the delete, copy is hidden again, the same state the rule gives when the form is
        // opened.
        Assert.False(service.TryGetQuestionStatus(data.Q["copy"]));
        Assert.DoesNotContain(data.Q["copy"].id, service.GetNoAnswerRequiredQuestionList().Select(q => q.id));
        // copy is one of the base columns, so hiding it leaves one fewer required question than at
        // the start.
        Assert.Equal(FormsetTestData.BaseColumns.Length - 1, service.GetNoAnswerRequiredQuestionList().Count);
    }

    [Fact]
    public async Task Static_data_holds_the_lists_the_rules_by_priority_the_shared_data_and_the_settings()
    {
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule("Later.Rule", new[] { d.Q["name"].id }, new[] { d.Q["note"].id }, null),
            d.Rule("Earlier.Rule", new[] { d.Q["name"].id }, new[] { d.Q["note"].id }, null)
        }.Select((rule, index) => { rule.priority = 2 - index; return rule; }));
        var staticData = data.Host.Services.GetRequiredService<IStaticDataService>();
        // The hospital row is saved before the preload so that HospitalList picks it up.
        await using (var db = data.Host.CreateDbContext())
        {
            db.sys_hospital.Add(new sys_hospital { id = Guid.NewGuid(), name = "第一医院" });
            await db.SaveChangesAsync();
        }
        var changed = 0;
        staticData.DataChanged += () => changed++;

        await staticData.PreloadAllDataAsync();
        staticData.UpdateData("today", 1);

        Assert.True(staticData.IsPreloaded);
        Assert.Equal("第一医院", Assert.Single(staticData.HospitalList).name);
        var formSet = Assert.Single(staticData.FormSetList);
        Assert.Equal(3, formSet.form_card.Count);
        Assert.Equal(new[] { "Earlier.Rule", "Later.Rule" }, staticData.LinkerRules[data.FormSet.id].Select(r => r.action_function));
        Assert.Equal(1, staticData.SharedData["today"]);
        // Two raises are expected across the preload and the UpdateData call.
        Assert.Equal(2, changed);
        // Keys use colon-separated section paths; the comparison ignores case so "True" also
        // matches.
        Assert.Equal("true", staticData.GetConfigValue("Authentication:Security:EmptyPasswordAuditEnabled"), ignoreCase: true);
        Assert.Equal("true", staticData.GetConfigSection("Authentication")["Security"]!["EmptyPasswordAuditEnabled"]!.GetValue<string>(), ignoreCase: true);
        // A section that does not exist gives null rather than throwing.
        Assert.Null(staticData.GetConfigSection("Missing"));
    }
}
