/*
 * Tests round trips of the form designer's content. One test exports a card to a JSON file and
 * imports it back into the same form. One exports a whole form set template from one test host and
 * imports it into an empty one. One re-imports a card-less form set over itself. Each test builds
 * data with the Designer helpers and the card service, then checks the results through fresh db
 * contexts. Row sets are compared as sorted JSON strings through RowsAsync, and card order is
 * compared through Designer.ChainAsync, which lists the ids under a form root or under a card.
 */
using System.Text.Json;
using Bio.Core.Models;
using Bio.Core.Services;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

public class DesignerTemplateTests
{
    [Fact]
    public async Task A_card_exported_to_json_imports_back_with_its_order_and_rules()
    {
        // The card export writes its file to the folder configured as FileDownload:Folder. A fresh
        // temp folder per run lets the single export file be found with
        // Directory.GetFiles(...).Single() and then deleted.
        var folder = Path.Combine(Path.GetTempPath(), "bio_download_" + Guid.NewGuid().ToString("N"));
        await using var host = await TestHost.CreateAsync(new() { ["FileDownload:Folder"] = folder });
        var formId = await Designer.AddFormAsync(host);
        using var scope = host.Services.CreateScope();
        var (db, cards, _) = Designer.Services(scope);
        // The form is loaded with its form_card collection, and the card service calls below are
        // given this tracked form.
        var form = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == formId);
        var columns = await Designer.ColumnsAsync(db);
        // Root cards a and b are created in that order. Card a holds q1 and a child card s that
        // holds q2. The question outside sits in b, so it lies outside what exporting a covers.
        var a = await cards.AddCardToRootAsync(db, form);
        var b = await cards.AddCardToRootAsync(db, form);
        var q1 = await cards.AddQuestionToCardAsync(db, a, columns[0]);
        var s = await cards.AddCardToParentCardAsync(db, a);
        var q2 = await cards.AddQuestionToCardAsync(db, s, columns[1]);
        var outside = await cards.AddQuestionToCardAsync(db, b, columns[2]);
        // Both rules publish from q1. The first subscribes q2, which is inside a, and the second
        // subscribes outside, which is in b. The statistics check below expects one linked rule,
        // and the import check finds the one named 显示.
        db.form_linker_rule.AddRange(
            new form_linker_rule { id = Guid.NewGuid(), formset_id = form.form_set_id, rule_name = "显示", action_function = "DisplayHidden", priority = 1, parameters = "是,否&是", publish_obj_id = [q1.id], subscribe_obj_id = [q2.id] },
            new form_linker_rule { id = Guid.NewGuid(), formset_id = form.form_set_id, rule_name = "外部", action_function = "DisplayHidden", priority = 2, parameters = "是", publish_obj_id = [q1.id], subscribe_obj_id = [outside.id] });
        await db.SaveChangesAsync();

        // ExportCardAsync reports success as a bool. The file it writes is read back as the JSON
        // the import step uses.
        Assert.True(await scope.ServiceProvider.GetRequiredService<CardExportService>().ExportCardAsync(db, a));
        var json = await File.ReadAllTextAsync(Directory.GetFiles(folder).Single());
        Directory.Delete(folder, true);
        using (var doc = JsonDocument.Parse(json))
        {
            // The expected counts are 2 cards (a and its child s), 2 questions (q1 and q2) and 1
            // linked rule.
            Assert.Equal((2, 2, 1), (doc.RootElement.GetProperty("statistics").GetProperty("total_cards").GetInt32(),
                doc.RootElement.GetProperty("statistics").GetProperty("total_questions").GetInt32(), doc.RootElement.GetProperty("linked_rules").GetArrayLength()));
        }

        // The card is imported into the same form with a null parent. The root chain checked below
        // expects the copy appended after a and b.
        var result = await scope.ServiceProvider.GetRequiredService<CardImportService>().ImportCardFromJsonAsync(db, form, null, json);
        Assert.True(result.Success, result.Message);
        // Only one card is counted in ImportedCards, while both questions and the rule are
        // counted.
        Assert.Equal((1, 2, 1), (result.ImportedCards.Count, result.ImportedQuestionCount, result.ImportedRulesCount));
        var copy = result.ImportedCards[0].id;
        Assert.Equal([a.id, b.id, copy], await Designer.ChainAsync(host, formId, null));
        // The copy's items are, in order, the copy of q1 and then the copy of s. The copy of s in
        // turn holds only the copy of q2, as the column checks below show.
        var items = await Designer.ChainAsync(host, formId, copy);
        Assert.Equal(2, items.Count);
        var subItems = await Designer.ChainAsync(host, formId, items[1]);
        await using var check = host.CreateDbContext();
        Assert.Equal(columns[0].id, (await check.form_question.SingleAsync(q => q.id == items[0])).column_definition_id);
        Assert.Equal(columns[1].id, (await check.form_question.SingleAsync(q => q.id == subItems.Single())).column_definition_id);
        // The imported rule is found by the new q1 copy as its publisher. Its subscriber must be
        // the new q2 copy, so the rule's ids point at the copies, not at the originals.
        var rule = await check.form_linker_rule.SingleAsync(r => r.formset_id == form.form_set_id && r.publish_obj_id!.Contains(items[0]));
        Assert.Equal(("显示", "是,否&是", subItems.Single()), (rule.rule_name, rule.parameters, rule.subscribe_obj_id!.Single()));

        // a card with no properties object gets the default card type, not the item type "card"
        var bare = await scope.ServiceProvider.GetRequiredService<CardImportService>().ImportCardFromJsonAsync(db, form, null, "{\"type\":\"card\",\"name\":\"空\",\"items\":[]}");
        Assert.Equal("default", Assert.Single(bare.ImportedCards).type);
    }

    [Fact]
    public async Task A_form_set_template_validates_and_imports_whole_into_an_empty_database()
    {
        await using var source = await TestHost.CreateAsync();
        // A hospital, department, ward, project and form set form a chain of ids, and the two
        // forms sit under that set. All are stored directly, so the exported template must carry
        // each level.
        var hospital = new sys_hospital { id = Guid.NewGuid(), name = "第一医院" };
        var department = new sys_department { id = Guid.NewGuid(), name = "心内科", hospital_id = hospital.id };
        var ward = new sys_ward { id = Guid.NewGuid(), name = "一病区", department_id = department.id };
        var project = new form_project { id = Guid.NewGuid(), name = "心衰随访", ward_id = ward.id };
        var set = new form_form_set { id = Guid.NewGuid(), name = "随访", description = "每月", type = "followup", project_id = project.id, project_name = project.name,
            ward_id = ward.id, ward_name = ward.name, department_id = department.id, department_name = department.name, hospital_id = hospital.id, hospital_name = hospital.name };
        var forms = Enumerable.Range(1, 2).Select(i => new form_form { id = Guid.NewGuid(), name = $"表{i}", group_name = "基线", sort_index = i, form_set_id = set.id,
            form_set_name = set.name, project_id = project.id, project_name = project.name, hospital_id = hospital.id, hospital_name = hospital.name, created_at = DateTime.Now }).ToList();
        await using (var db = source.CreateDbContext())
        {
            db.AddRange(hospital, department, ward, project, set);
            db.AddRange(forms);
            await db.SaveChangesAsync();
        }
        await Designer.AddFormAsync(source);
        using (var scope = source.Services.CreateScope())
        {
            var (db, cards, _) = Designer.Services(scope);
            var f1 = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == forms[0].id);
            var f2 = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == forms[1].id);
            var columns = await Designer.ColumnsAsync(db);
            var a = await cards.AddCardToRootAsync(db, f1);
            await cards.AddCardToRootAsync(db, f1);
            var q1 = await cards.AddQuestionToCardAsync(db, a, columns[0]);
            var s = await cards.AddCardToParentCardAsync(db, a);
            var q2 = await cards.AddQuestionToCardAsync(db, s, columns[1]);
            // Card a in f1 gets q1 and the child card s with q2, and a second root card is added
            // to f1. A card in f2 gets q3.
            var q3 = await cards.AddQuestionToCardAsync(db, await cards.AddCardToRootAsync(db, f2), columns[2]);
            // A single rule subscribes questions in both forms, so the template has to carry rules
            // that cross forms of the set.
            db.form_linker_rule.Add(new form_linker_rule { id = Guid.NewGuid(), formset_id = set.id, rule_name = "显示", action_function = "DisplayHidden", priority = 1,
                parameters = "是", publish_obj_id = [q1.id], subscribe_obj_id = [q2.id, q3.id], created_at = DateTime.Now });
            await db.SaveChangesAsync();
        }
        string json;
        using (var scope = source.Services.CreateScope())
            json = JsonSerializer.Serialize(await scope.ServiceProvider.GetRequiredService<IFormsetStructureExportService>().ExportFormsetAsync(set.id));

        // The target is a second TestHost with its own database, holding nothing but what the
        // import writes.
        await using var target = await TestHost.CreateAsync();
        using (var scope = target.Services.CreateScope())
        {
            var importer = scope.ServiceProvider.GetRequiredService<IFormsetStructureImportService>();
            var template = JsonSerializer.Deserialize<FormsetStructureTemplateFile>(json)!;
            Assert.Empty((await importer.ValidateImportFileAsync(template)).Errors);
            var result = await importer.ImportAsync(template);
            Assert.Empty(result.Errors);
            // Validation is run again after FileType is changed, and errors are now expected, so
            // the metadata file type is part of what validation checks.
            template.Metadata!.FileType = "FormsetTemplate";
            Assert.NotEmpty((await importer.ValidateImportFileAsync(template)).Errors);
        }

        // On the source side each query is filtered to the exported set, and the target is
        // compared whole. Any extra target row would therefore fail the check. Only the listed
        // form set columns have to match.
        Assert.Equal(await RowsAsync(source, db => db.form_form_set.Where(x => x.id == set.id).Select(x => new { x.id, x.name, x.description, x.type, x.project_id, x.project_name,
                x.ward_id, x.ward_name, x.department_id, x.department_name, x.hospital_id, x.hospital_name })),
            await RowsAsync(target, db => db.form_form_set.Select(x => new { x.id, x.name, x.description, x.type, x.project_id, x.project_name,
                x.ward_id, x.ward_name, x.department_id, x.department_name, x.hospital_id, x.hospital_name })));
        Assert.Equal(await RowsAsync(source, db => db.sys_hospital), await RowsAsync(target, db => db.sys_hospital));
        Assert.Equal(await RowsAsync(source, db => db.sys_department), await RowsAsync(target, db => db.sys_department));
        Assert.Equal(await RowsAsync(source, db => db.sys_ward), await RowsAsync(target, db => db.sys_ward));
        Assert.Equal(await RowsAsync(source, db => db.form_project), await RowsAsync(target, db => db.form_project));
        Assert.Equal(await RowsAsync(source, db => db.form_form.Where(x => x.form_set_id == set.id)), await RowsAsync(target, db => db.form_form));
        Assert.Equal(await RowsAsync(source, db => db.form_card.Where(x => x.form_set_id == set.id)), await RowsAsync(target, db => db.form_card));
        Assert.Equal(await RowsAsync(source, db => db.form_question.Where(x => x.form_set_id == set.id)), await RowsAsync(target, db => db.form_question));
        Assert.Equal(await RowsAsync(source, db => db.form_linker_rule), await RowsAsync(target, db => db.form_linker_rule));
        // Beyond equal row sets, the root card order of each form must come out the same in the
        // target.
        foreach (var form in forms)
            Assert.Equal(await Designer.ChainAsync(source, form.id, null), await Designer.ChainAsync(target, form.id, null));
    }

    [Fact]
    public async Task A_form_with_no_cards_is_restored_whole_and_takes_cards_that_move_within_its_project()
    {
        await using var host = await TestHost.CreateAsync();
        var project = new form_project { id = Guid.NewGuid(), name = "心衰随访" };
        var set = new form_form_set { id = Guid.NewGuid(), name = "随访", project_id = project.id, project_name = project.name };
        var forms = Enumerable.Range(1, 2).Select(i => new form_form { id = Guid.NewGuid(), name = $"表{i}", sort_index = i, form_set_id = set.id,
            form_set_name = set.name, project_id = project.id, project_name = project.name, created_at = DateTime.Now }).ToList();
        await using (var db = host.CreateDbContext())
        {
            db.AddRange(project, set);
            db.AddRange(forms);
            await db.SaveChangesAsync();
        }
        // This snapshot of the forms is taken before the template is exported and imported back
        // into the same database.
        var before = await RowsAsync(host, db => db.form_form);
        using (var scope = host.Services.CreateScope())
        {
            var template = await scope.ServiceProvider.GetRequiredService<IFormsetStructureExportService>().ExportFormsetAsync(set.id);
            Assert.Empty((await scope.ServiceProvider.GetRequiredService<IFormsetStructureImportService>().ImportAsync(template)).Errors);
        }
        // Importing a set whose forms have no cards must leave the form rows exactly as they were.
        Assert.Equal(before, await RowsAsync(host, db => db.form_form));

        using (var scope = host.Services.CreateScope())
        {
            var (db, cards, _) = Designer.Services(scope);
            var form = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == forms[0].id);
            var card = await cards.AddCardToRootAsync(db, form);
            var target = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == forms[1].id);
            // The card built in the first form is moved to the second form with a null parent. The
            // checks below expect the first form's root to be empty and the second to hold one
            // card.
            var moved = await cards.CrossMoveCardToAnotherContainerAsync(db, card, target, null);
            Assert.True(moved.IsSuccess, moved.Message);
        }
        Assert.Equal([], await Designer.ChainAsync(host, forms[0].id, null));
        Assert.Single(await Designer.ChainAsync(host, forms[1].id, null));
    }

    /// <summary>The rows of a query, each as JSON, in a fixed order.</summary>
    private static async Task<List<string>> RowsAsync<T>(TestHost host, Func<CubeDbContext, IQueryable<T>> rows) where T : class
    {
        // Each call opens its own context and reads without tracking. Sorting the serialized rows
        // lets two queries be compared regardless of the order the database returns them.
        await using var db = host.CreateDbContext();
        return (await rows(db).AsNoTracking().ToListAsync()).Select(r => JsonSerializer.Serialize(r)).Order().ToList();
    }
}
