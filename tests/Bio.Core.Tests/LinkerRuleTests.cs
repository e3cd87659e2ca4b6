/*
 * Tests the linker rule handlers as the event's FormsetService runs them. Each test builds
 * FormsetTestData with rules whose action_function has the form handler-prefix.method, and opens
 * the service for the patient event. It then sets answers with SetQuestionValue, optionally giving
 * a row id returned by AddSubCard. It checks the service's in-memory values, visibility and option
 * lists, the rows written to the target tables and the host's log lines. The last test drives
 * IFormsetDelegateService directly on a bare TestHost.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bio.Core.FormSetDC;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

/// <summary>
/// Linker rules stored in form_linker_rule, run by the FormsetService that FormSetServiceFactory opens.
/// </summary>
public class LinkerRuleTests
{
    /// <summary>
    /// No fixture question has this id. The score test uses it as a publisher and expects its value
    /// to come from Patient.gender.
    /// </summary>
    private static readonly Guid GenderField = Guid.Parse("1a197bf0-d348-426d-8601-372d2a19749b");

    /// <summary>
    /// This builds the list form that multi-select answers and option lists are compared against.
    /// </summary>
    private static List<string> L(params string[] values) => values.ToList();

    [Fact]
    public async Task Answer_Clear_clears_subscribed_answers_and_deletes_the_rows_of_a_repeating_card_and_of_its_related_form()
    {
        // The first rule fires when symptom changes to 无 and clears every row. Its subscribers are
        // the name question, the whole hidden card and the whole repeating card.
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule("Answer.Clear", new[] { d.Q["symptom"].id, d.Q["height"].id }, new[] { d.Q["name"].id, d.HiddenCard.id, d.RepeatCard.id },
                "{\"trigger\":\"toValue\",\"toValues\":[\"无\"],\"scope\":\"allRows\"}"),
            d.Rule("Answer.Clear", new[] { d.Q["height"].id }, new[] { d.Q["name"].id }, "{\"trigger\":1}")
        }, events: true);
        await using var service = await data.OpenAsync();
        await service.AddSubCard(data.EventCard.id); // no drug row yet: a row of its own
        await service.SetQuestionValue(data.Q["name"], "李四");
        await service.SetQuestionValue(data.Q["note"], "过敏");
        // AddSubCard returns the new row's id, which passed as the third argument targets that
        // drug row.
        await service.SetQuestionValue(data.Q["drug_name"], "阿司匹林", await service.AddSubCard(data.RepeatCard.id));
        await service.AddSubCard(data.EventCard.id); // under the drug row
        await service.SetQuestionValue(data.Q["symptom"], L("咳嗽"));
        Assert.Equal("李四", service.GetQuestionValue(data.Q["name"]));

        // This change fires the first rule. Name and note (the hidden card's question) are
        // cleared, and the drug row is deleted together with both event rows, the standalone one
        // and the one under the drug row.
        await service.SetQuestionValue(data.Q["symptom"], L("无"));

        Assert.Null(service.GetQuestionValue(data.Q["name"]));
        Assert.Null(service.GetQuestionValue(data.Q["note"]));
        Assert.Empty(service.GetAllSubCardIdList(data.RepeatCard.id));
        Assert.Empty(service.GetAllSubCardIdList(data.EventCard.id));
        // The tb_base row itself stays, but name and note are null. PostgreSQL's concat skips
        // nulls, so each row yields an empty string.
        Assert.All(await data.RowsAsync("tb_base", "concat(name, note)"), Assert.Empty);
        Assert.Empty(await data.RowsAsync("tb_drug", "id"));
        Assert.Empty(await data.RowsAsync("tb_event", "id"));

        // each edit starts a new change log, so symptom's change does not fire again on height's;
        // a rule whose parameters do not parse clears nothing
        await service.SetQuestionValue(data.Q["name"], "王五");
        await service.SetQuestionValue(data.Q["height"], 170m);
        Assert.Equal("王五", service.GetQuestionValue(data.Q["name"]));
    }

    [Fact]
    public async Task Computed_answers_cascade_from_BMI_to_a_constant_and_a_rule_naming_no_handler_changes_nothing()
    {
        // The rules chain two computations: BMI from height and weight, then total as bmi × 2 +
        // 0.1. The last two rules name no handler that exists.
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule("Computer.BMI", new[] { d.Q["height"].id, d.Q["weight"].id }, new[] { d.Q["bmi"].id }, null),
            d.Rule("Constant.Calculation", new[] { d.Q["bmi"].id }, new[] { d.Q["total"].id },
                "{\"type\":\"constant\",\"steps\":[{\"calculationOperation\":\"multiplication\",\"constantValue\":2},{\"calculationOperation\":\"addition\",\"constantValue\":0.1}]}"),
            d.Rule("Nothing.Here", new[] { d.Q["height"].id }, new[] { d.Q["name"].id }, null),
            d.Rule("NoHandler", new[] { d.Q["height"].id }, new[] { d.Q["name"].id }, null)
        });
        await using var service = await data.OpenAsync();
        await service.SetQuestionValue(data.Q["name"], "李四");
        await service.SetQuestionValue(data.Q["height"], 175m);
        await service.SetQuestionValue(data.Q["weight"], 70m);

        // 70 ÷ 1.75² gives 22.857142…, and total is 22.857142… × 2 + 0.1 = 45.814…, which is
        // expected as 45.81. The stored columns show these values with four decimals.
        Assert.Equal(22.857m, Math.Round(Assert.IsType<decimal>(service.GetQuestionValue(data.Q["bmi"])), 3));
        Assert.Equal(45.81m, service.GetQuestionValue(data.Q["total"]));
        Assert.Equal(new[] { "22.8571" }, await data.RowsAsync("tb_base", "bmi"));
        Assert.Equal(new[] { "45.8100" }, await data.RowsAsync("tb_base", "total"));
        Assert.Equal("李四", service.GetQuestionValue(data.Q["name"]));
        // The action name Nothing.Here makes the service look for a class NothingHandler, so the
        // class name is built from the part before the dot plus Handler. Name keeps its value, so
        // neither the unknown handler nor NoHandler touched it.
        Assert.Contains(data.Host.Logs, line => line.Contains("未找到类: Bio.Core.FormSetDC.Actions.NothingHandler"));

        // the single step keeps the handler's double arithmetic and rounding; a zero divisor is refused
        JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;
        // Here 10 ÷ 3 = 3.333… comes back as 3.33. The input can be the string "10", not only a
        // number.
        Assert.Equal(3.33m, ConstantCalculation.Calculate("10", Json("{\"type\":\"constant\",\"calculationOperation\":\"division\",\"constantValue\":3}")));
        Assert.Throws<InvalidOperationException>(() => ConstantCalculation.Calculate(10m, Json(
            "{\"type\":\"constant\",\"steps\":[{\"calculationOperation\":\"division\",\"constantValue\":0}]}")));
    }

    [Fact]
    public async Task CopyText_SelectCopyValue_writes_the_texts_mapped_to_the_selected_options()
    {
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule("CopyText.SelectCopyValue", new[] { d.Q["symptom"].id }, new[] { d.Q["copy"].id }, "{\"咳嗽\":\"发热\",\"发热\":\"无\"}")
        });
        await using var service = await data.OpenAsync();

        await service.SetQuestionValue(data.Q["symptom"], L("咳嗽", "发热", "无"));

        // From 咳嗽, 发热 and 无, the mapped texts are 发热 and 无, and the unmapped 无 adds nothing. The
        // target column stores them as an array.
        Assert.Equal(L("发热", "无"), service.GetQuestionValue(data.Q["copy"]));
        Assert.Equal(new[] { "发热,无" }, await data.RowsAsync("tb_base", "array_to_string(copy, ',')"));
    }

    [Fact]
    public async Task DisplayHidden_rules_show_and_hide_questions_cards_and_options_and_hiding_cascades_down_a_chain()
    {
        // The fifth rule makes visit_date depend on copy, which is itself shown and hidden by the
        // second rule. This gives the chain along which hiding cascades.
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule("DisplayHidden.DH_11", new[] { d.Q["symptom"].id }, new[] { d.HiddenCard.id }, "发热", "form_card"),
            d.Rule("DisplayHidden.DH_1N", new[] { d.Q["symptom"].id }, new[] { d.Q["copy"].id, d.Q["total"].id }, "咳嗽###发热,无", "form_question"),
            d.Rule("DisplayHidden.DH_N1", new[] { d.Q["symptom"].id, d.Q["name"].id }, new[] { d.Q["weight"].id }, "无,张三", "form_question"),
            d.Rule("DisplayHidden.Option", new[] { d.Q["symptom"].id }, new[] { d.Q["copy"].id }, "{\"咳嗽\":[\"发热\"],\"发热\":[\"咳嗽\",\"无\"]}"),
            d.Rule("DisplayHidden.DH_11", new[] { d.Q["copy"].id }, new[] { d.Q["visit_date"].id }, "发热", "form_question")
        });
        await using var service = await data.OpenAsync();
        bool Visible(string question) => service.TryGetQuestionStatus(data.Q[question]);
        // Before any answer, every question subscribed by a DisplayHidden rule is hidden.
        Assert.False(Visible("copy") || Visible("total") || Visible("weight") || Visible("visit_date"));
        Assert.Equal(L("发热", "咳嗽", "无"), service.GetQuestionVisibleOptions(data.Q["copy"]));
        // Copy is answered while still hidden, so its value 发热 is already in place when copy is
        // shown.
        await service.SetQuestionValue(data.Q["copy"], L("发热"));

        // Symptom 咳嗽 matches the first group of 咳嗽###发热,无, which shows copy. Since copy now holds
        // 发热, visit_date is shown too. The Option rule cuts copy's options to 发热.
        await service.SetQuestionValue(data.Q["symptom"], L("咳嗽"));
        Assert.True(Visible("copy") && Visible("visit_date"));
        Assert.False(Visible("total") || Visible("weight") || service.TryGetCardStatus(data.HiddenCard.id));
        Assert.Equal(L("发热"), service.GetQuestionVisibleOptions(data.Q["copy"]));

        // Symptom 无 matches the second group, which shows total and hides copy. Visit_date hides
        // with copy even though copy still holds 发热. Weight shows because 无 matches the first
        // value of DH_N1 while name is still empty.
        await service.SetQuestionValue(data.Q["symptom"], L("无"));
        Assert.True(Visible("total") && Visible("weight"));
        Assert.False(Visible("copy") || Visible("visit_date"));

        // Symptom 发热 shows the hidden card along with its question note. Weight stays shown once
        // name matches 张三, and copy is offered 咳嗽 and 无.
        await service.SetQuestionValue(data.Q["symptom"], L("发热"));
        await service.SetQuestionValue(data.Q["name"], "张三");
        Assert.True(service.TryGetCardStatus(data.HiddenCard.id) && Visible("note") && Visible("weight"));
        Assert.Equal(L("咳嗽", "无"), service.GetQuestionVisibleOptions(data.Q["copy"]));
    }

    [Fact]
    public async Task NumericDisplayHidden_Execute_compares_the_publisher_with_its_threshold()
    {
        // The parameters are a comparison operator followed by a threshold. Subscribers can be
        // questions or, as in the second rule, a card.
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule("NumericDisplayHidden.Execute", new[] { d.Q["height"].id }, new[] { d.Q["weight"].id, d.Q["bmi"].id }, ">=100", "form_question"),
            d.Rule("NumericDisplayHidden.Execute", new[] { d.Q["height"].id }, new[] { d.HiddenCard.id }, "<50", "form_card"),
            d.Rule("NumericDisplayHidden.Execute", new[] { d.Q["note"].id }, new[] { d.Q["total"].id }, "<100", "form_question")
        });
        await using var service = await data.OpenAsync();
        Assert.False(service.TryGetQuestionStatus(data.Q["weight"]));

        // Since 170 ≥ 100, weight and bmi are shown. Since 170 is not < 50, the card stays hidden.
        await service.SetQuestionValue(data.Q["height"], 170m);
        Assert.True(service.TryGetQuestionStatus(data.Q["weight"]) && service.TryGetQuestionStatus(data.Q["bmi"]));
        Assert.False(service.TryGetCardStatus(data.HiddenCard.id));

        // Since 30 < 50 the card is shown, and since 30 is not ≥ 100, bmi is hidden.
        await service.SetQuestionValue(data.Q["height"], 30m);
        Assert.False(service.TryGetQuestionStatus(data.Q["bmi"]));
        Assert.True(service.TryGetCardStatus(data.HiddenCard.id));

        // in a comma-decimal locale a text answer's comma is the decimal point, not a thousands separator
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // Under de-DE, 99,5 reads as 99.5, which is below 100, so total is shown.
        await service.SetQuestionValue(data.Q["note"], "99,5");
        Assert.True(service.TryGetQuestionStatus(data.Q["total"]));
    }

    [Fact]
    public async Task HealthGadgets_DG_1N_stores_the_patient_s_tags_and_the_registered_service_adds_others()
    {
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule("Computer.BMI", new[] { d.Q["height"].id, d.Q["weight"].id }, new[] { d.Q["bmi"].id }, null),
            d.Rule("HealthGadgets.DG_1N", new[] { d.Q["height"].id }, Array.Empty<Guid>(), null),
            d.Rule("HealthGadgets.DG_1N", new[] { d.Q["bmi"].id }, Array.Empty<Guid>(), null)
        });
        // The service is disposed before the tag is read, and the tag asserted below already holds
        // the height and BMI these answers produce, with BMI 106 ÷ 2.0² = 26.5.
        await using (var service = await data.OpenAsync())
        {
            await service.SetQuestionValue(data.Q["height"], 200m);
            await service.SetQuestionValue(data.Q["weight"], 106m); // BMI 26.5
        }
        await using (var scope = data.Host.Services.CreateAsyncScope())
        {
            var gadgets = scope.ServiceProvider.GetRequiredService<Bio.Core.FormSetDC.Actions.IHealthGadgetsService>();
            var patientId = data.Patient.id.ToString();
            // A list value and a plain string are both accepted. The key exercise is refused with
            // false, and a patient id the database does not know throws.
            Assert.True(await gadgets.AddUniquePatientTag(patientId, "smoking", L("经常吸（≥1支/天）")));
            Assert.True(await gadgets.AddUniquePatientTag(patientId, "drinking", "从不饮酒"));
            Assert.False(await gadgets.AddUniquePatientTag(patientId, "exercise", "每天"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => gadgets.AddUniquePatientTag(Guid.NewGuid().ToString(), "smoking", "已戒烟"));
        }

        await using var db = data.Host.CreateDbContext();
        // The rules and the direct calls all land in a single tag row keyed by the patient's
        // unique_id, not by the patient's id.
        var tag = await db.followup_unique_patient_tag.SingleAsync();
        Assert.Equal(data.Patient.unique_id, tag.unique_patient_id);
        Assert.Equal(200m, tag.height_value);
        Assert.Equal(26.5m, tag.bmi_value);
        Assert.Equal("超重", tag.bmi_result);
        Assert.True(tag.smoking);
        Assert.False(tag.drinking);
    }

    [Fact]
    public async Task ImageHotspot_Template_gives_each_row_the_hotspots_of_the_template_its_publisher_matches()
    {
        var (body, right, broken) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Each template carries its hotspots as a JSON string. The third one's string is not JSON.
        JsonObject Template(Guid id, string url, string hotspots) => new() { ["id"] = id.ToString(), ["resourceUrl"] = url, ["hotspotsJson"] = hotspots };
        await using var data = await FormsetTestData.CreateAsync(d =>
        {
            d.Q["site"].image_hotspots = new JsonObject
            {
                ["templates"] = new JsonArray(Template(body, "body.png", "{\"Hotspots\":[{\"fullName\":\"全身\"}]}"),
                    Template(right, "right.png", "{\"Hotspots\":[{\"fullName\":\"右臂\"},{\"fullName\":\"右腿\"},{\"fullName\":\"右臂\"}]}"),
                    Template(broken, "broken.png", "not json"))
            }.ToJsonString();
            // Each condition names a template and the symptom value that selects it. Templates
            // without a matching condition fall back to defaultTemplateId.
            string Condition(Guid template, string value) => $"{{\"templateId\":\"{template}\",\"conditions\":[{{\"questionId\":\"{d.Q["symptom"].id}\",\"values\":[\"{value}\"]}}]}}";
            return new[]
            {
                d.Rule("ImageHotspot.Template", new[] { d.Q["symptom"].id }, new[] { d.Q["site"].id },
                    $"{{\"defaultTemplateId\":\"{body}\",\"rules\":[{Condition(right, "发热")},{Condition(broken, "无")}]}}")
            };
        }, events: true);
        await using var service = await data.OpenAsync();

        var row = await service.AddSubCard(data.EventCard.id);
        // With no symptom answered, the row gets the default template's hotspots.
        Assert.Equal(L("全身"), service.GetQuestionVisibleOptions(data.Q["site"], row));
        await service.SetQuestionValue(data.Q["symptom"], L("发热"));
        // Symptom 发热 selects the right-side template, whose repeated 右臂 is listed only once.
        Assert.Equal(L("右臂", "右腿"), service.GetQuestionVisibleOptions(data.Q["site"], row));
        await service.SetQuestionValue(data.Q["symptom"], L("无"));
        // Symptom 无 selects the template whose hotspots do not parse, which gives no options
        // instead of falling back to the default.
        Assert.Empty(service.GetQuestionVisibleOptions(data.Q["site"], row));
    }

    [Fact]
    public async Task Reference_Option_offers_the_rows_of_a_repeating_card_and_choosing_one_links_that_row()
    {
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule("Reference.Option", new[] { d.RepeatCard.id }, new[] { d.Q["drug_ref"].id },
                $"{{\"columns\":[{{\"questionId\":\"{d.Q["drug_name"].id}\"}},{{\"kind\":\"constant\",\"text\":\"口服\"}}]}}")
        }, events: true);
        await using var service = await data.OpenAsync();
        var (aspirin, statin) = (await service.AddSubCard(data.RepeatCard.id), await service.AddSubCard(data.RepeatCard.id));
        await service.SetQuestionValue(data.Q["drug_name"], "阿司匹林", aspirin);
        await service.SetQuestionValue(data.Q["drug_name"], "他汀", statin);

        var row = await service.AddSubCard(data.EventCard.id);
        // The options follow the order in which the drug rows were added.
        Assert.Equal(L("阿司匹林 - 口服", "他汀 - 口服"), service.GetQuestionVisibleOptions(data.Q["drug_ref"], row));
        await service.SetQuestionValue(data.Q["drug_ref"], L("阿司匹林 - 口服"), row);

        // Choosing an option stores the chosen drug row's id in the event row's
        // linked_card_sub_id.
        Assert.Equal(new[] { aspirin.ToString() }, await data.RowsAsync("tb_event", "linked_card_sub_id"));
        await service.SetQuestionValue(data.Q["drug_name"], "氯吡格雷", aspirin);
        // Renaming a drug changes its option at once, and the row order stays the same.
        Assert.Equal(L("氯吡格雷 - 口服", "他汀 - 口服"), service.GetQuestionVisibleOptions(data.Q["drug_ref"], row));
    }

    [Fact]
    public async Task Score_ScoreScript_and_Choice_rules_write_a_json_score_a_script_result_per_row_and_a_chosen_option()
    {
        await using var data = await FormsetTestData.CreateAsync(d =>
        {
            d.Patient.gender = "男";
            // The scoring rules pair with the publishers by position: symptom, height and the
            // gender field. A height of 185 lies above 150 and within 250, so it scores 2.
            var score = new
            {
                QuestionScoringRules = new object[]
                {
                    new { ScoringStrategy = "ExactMatch", Rules = new Dictionary<string, double> { ["咳嗽"] = 2, ["无"] = 0 } },
                    new { ScoringStrategy = "NumericRange", Rules = new[] { new { upperBound = 150, score = 1 }, new { upperBound = 250, score = 2 } } },
                    new { ScoringStrategy = "ExactMatch", Rules = new Dictionary<string, double> { ["男"] = 1 }, Weight = 0.5 }
                },
                TotalScoreStrategy = "WeightedSum",
                OutputFormat = "Number",
                OutputDecimals = 1
            };
            return new[]
            {
                d.Rule("Score.Calculate", new[] { d.Q["symptom"].id, d.Q["height"].id, GenderField }, new[] { d.Q["total"].id }, JsonSerializer.Serialize(score)),
                d.Rule("ScoreScript.Calculate", new[] { d.Q["drug_name"].id }, new[] { d.Q["dose"].id }, "Score = (string)question1 == \"阿司匹林\" ? 100 : 20;"),
                d.Rule("Choice.Calculation", new[] { d.Q["height"].id }, new[] { d.Q["copy"].id }, "Score = Convert.ToDouble(question1) >= 180 ? \"发热\" : \"无\";"),
                d.Rule("Choice.Calculation", new[] { d.Q["height"].id }, new[] { d.Q["symptom"].id }, "Score = ;")
            };
        });
        await using var service = await data.OpenAsync();
        await service.SetQuestionValue(data.Q["symptom"], L("咳嗽"));
        await service.SetQuestionValue(data.Q["height"], 185m);
        var (aspirin, statin) = (await service.AddSubCard(data.RepeatCard.id), await service.AddSubCard(data.RepeatCard.id));
        await service.SetQuestionValue(data.Q["drug_name"], "阿司匹林", aspirin);
        await service.SetQuestionValue(data.Q["drug_name"], "他汀", statin);

        Assert.Equal(4.5m, service.GetQuestionValue(data.Q["total"])); // 2 + 2 + 0.5 × 1
        Assert.Equal(100m, service.GetQuestionValue(data.Q["dose"], aspirin));
        Assert.Equal(20m, service.GetQuestionValue(data.Q["dose"], statin));
        Assert.Equal(new[] { "100.0000", "20.0000" }, await data.RowsAsync("tb_drug", "dose"));
        // Since 185 ≥ 180, the choice rule picks 发热, and it is stored as a one-item list.
        Assert.Equal(L("发热"), service.GetQuestionValue(data.Q["copy"]));
        Assert.Equal(L("咳嗽"), service.GetQuestionValue(data.Q["symptom"]));
        Assert.Contains(data.Host.Logs, line => line.Contains("评分脚本执行失败"));
    }

    [Fact]
    public async Task A_PACS_reference_fills_the_bound_questions_and_the_rule_stays_out_of_the_rule_loop()
    {
        await using var data = await FormsetTestData.CreateAsync(d => new[]
        {
            d.Rule(PacsCalculationRuleSupport.ActionFunction, new[] { d.Q["symptom"].id }, new[] { d.Q["height"].id, d.Q["name"].id, d.Q["weight"].id },
                JsonSerializer.Serialize(new
                {
                    bindings = new[]
                    {
                        new { questionId = d.Q["height"].id, metricKey = "minLumenDiameter" },
                        new { questionId = d.Q["name"].id, metricKey = "referenceDiameter" },
                        new { questionId = d.Q["weight"].id, metricKey = "stenosisLength" },
                        new { questionId = d.Q["bmi"].id, metricKey = "minLumenArea" },
                        new { questionId = d.Q["height"].id, metricKey = "unknown" }
                    },
                    triggerOptions = new[] { " 发热 ", "发热" }
                }))
        });
        await using var service = await data.OpenAsync();
        // FindRule looks up the PACS rule by its publisher question's id.
        var rule = PacsCalculationRuleSupport.FindRule(service, data.Host.Services.GetRequiredService<Bio.Core.Services.IStaticDataService>(), data.Q["symptom"].id);
        var config = PacsCalculationRuleSupport.ParseConfig(rule!.parameters);
        PacsCalculationRuleSupport.NormalizeConfig(config, rule);
        // After normalizing, only the bindings for height, name and weight remain in that order.
        // Bmi, which is not a subscriber, is dropped along with the second height binding.
        Assert.Equal(new[] { data.Q["height"].id, data.Q["name"].id, data.Q["weight"].id }, config.Bindings.Select(b => b.QuestionId));
        await service.SetQuestionValue(data.Q["symptom"], L("咳嗽"));
        Assert.False(PacsCalculationRuleSupport.IsTriggerOptionMatched(service, config, data.Q["symptom"], null));
        await service.SetQuestionValue(data.Q["symptom"], L("发热"));
        Assert.True(PacsCalculationRuleSupport.IsTriggerOptionMatched(service, config, data.Q["symptom"], null));

        // Only two metrics are supplied, so only their two bindings are written. Weight, bound to
        // the missing stenosis length, stays empty.
        var applied = await PacsCalculationRuleSupport.ApplyReferenceAsync(service, config,
            new PacsCalculationReferenceItem { MinLumenDiameter = 1.235, ReferenceDiameter = 3.1 }, null);

        Assert.Equal(2, applied);
        // The numeric question gets 1.24 from 1.235, and the text question gets 3.1 written as
        // "3.10".
        Assert.Equal(1.24m, service.GetQuestionValue(data.Q["height"]));
        Assert.Equal("3.10", service.GetQuestionValue(data.Q["name"]));
        Assert.Null(service.GetQuestionValue(data.Q["weight"]));
        Assert.Equal(new[] { "1.2400" }, await data.RowsAsync("tb_base", "height"));
        // No error line names the PACS action, so the service's own rule loop did not try to run
        // this rule as a handler.
        Assert.DoesNotContain(data.Host.Logs, line => line.Contains(PacsCalculationRuleSupport.ActionFunction) && line.StartsWith("Error"));
    }

    [Fact]
    public async Task FormsetDelegateService_reads_and_writes_an_event_s_entities_by_name()
    {
        await using var host = await TestHost.CreateAsync();
        var (eventId, patientId) = (Guid.NewGuid(), Guid.NewGuid());
        await using (var db = host.CreateDbContext())
        {
            // Only the first row belongs to this event. The second has the same patient but a
            // different event id.
            db.patient_hospitalized.AddRange(
                new Bio.Models.patient_hospitalized { id = Guid.NewGuid(), patient_id = patientId, patient_event_id = eventId, hospitalized_start_date = new DateTime(2026, 1, 2) },
                new Bio.Models.patient_hospitalized { id = Guid.NewGuid(), patient_id = patientId, patient_event_id = Guid.NewGuid() });
            await db.SaveChangesAsync();
        }
        await using var scope = host.Services.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<IFormsetDelegateService>();
        // InitializeAsync is called before any query by entity name.
        await service.InitializeAsync();

        var entities = await service.QueryEntitiesWithCacheAsync("patient_hospitalized", eventId);
        var entity = Assert.Single(entities);
        // A second query for the same name and event returns the same list instance from the
        // cache.
        Assert.Same(entities, await service.QueryEntitiesWithCacheAsync("patient_hospitalized", eventId));
        // With a single entity for the event, the lookup returns it whatever key it is given.
        Assert.Same(entity, await service.FindSingleEntityByKeyAsync("patient_hospitalized", eventId, new QuestionKey(Guid.NewGuid(), null, Guid.NewGuid())));
        Assert.Equal(new DateTime(2026, 1, 2), service.GetValue(entity, "hospitalized_start_date"));
        var newPatient = Guid.NewGuid();
        // A string given for the Guid column is stored as a Guid, as the read-back below shows.
        // Null is accepted for the end date.
        service.SetValue(entity, "patient_id", newPatient.ToString());
        service.SetValue(entity, "hospitalized_end_date", null);
        Assert.Equal(newPatient, service.GetValue(entity, "patient_id"));
        // An entity name with no rows for the event and a name that matches no entity both give an
        // empty result rather than an error.
        Assert.Empty(await service.QueryEntitiesWithCacheAsync("patient", eventId));
        Assert.Empty(await service.QueryEntitiesWithCacheAsync("no_such_entity", eventId));
    }
}
