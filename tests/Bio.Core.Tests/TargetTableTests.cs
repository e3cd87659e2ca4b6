/*
 * Exercises the target-table services on one database: the metadata loaded at host start, schema
 * changes through EnsureTablesAsync, and row insert, query, update and delete. Metadata comes from
 * definitions saved before StartAsync, so the order is seed, start, then use. Later steps read and
 * delete rows written by earlier ones.
 */
using Bio.Core.FormSetDC.V2.Internal;
using Bio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

public class TargetTableTests
{
    [Fact]
    public async Task Target_tables_are_created_described_and_written()
    {
        await using var host = await TestHost.CreateAsync();
        var visit = new table_definition { id = Guid.NewGuid(), unique_name = "tb_visit", display_name = "随访", node_type = "Table", is_valid = true };
        var lab = new table_definition { id = Guid.NewGuid(), unique_name = "tb_lab", display_name = "检验", node_type = "Table", is_valid = true };
        // Builds a valid column whose display name equals its unique name.
        column_definition Column(table_definition t, string name, string type, int index) =>
            new() { id = Guid.NewGuid(), table_id = t.id, unique_name = name, display_name = name, data_type = type, is_valid = true, sorted_index = index };
        var height = Column(visit, "height", "数值", 2);
        await using (var db = host.CreateDbContext())
        {
            db.table_definition.AddRange(visit, lab);
            // Columns are added out of index order (3, 2, 1, 4), so the order asserted below must
            // come from sorted_index.
            db.column_definition.AddRange(Column(visit, "tags", "选择", 3), height, Column(visit, "smoking", "文本", 1),
                Column(visit, "visit_date", "日期", 4), Column(lab, "result", "文本", 1));
            await db.SaveChangesAsync();
        }
        await host.Host.StartAsync();

        var metadata = host.Services.GetRequiredService<ITargetMetadataService>();
        Assert.Equal("tb_visit", metadata.GetTableName(visit.id));
        Assert.Equal(("height", "数值", visit.id), (metadata.GetColumnName(height.id), metadata.GetColumnDataType(height.id), metadata.GetColumnTableId(height.id)));
        // Ordered by sorted_index: smoking 1, height 2, tags 3, visit_date 4.
        Assert.Equal(new[] { "smoking", "height", "tags", "visit_date" }, metadata.GetTableColumns(visit.id).Select(c => c.UniqueName));
        Assert.Equal(2, metadata.GetAllTables().Count);

        var schema = host.Services.GetRequiredService<ITargetSchemaService>();
        // tb_visit already has smoking, so only note is added; tb_new is created with flag; tb-bad
        // is reported in Errors rather than thrown.
        var ensured = await schema.EnsureTablesAsync(new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["tb_visit"] = new Dictionary<string, string> { ["smoking"] = "文本", ["note"] = "文本" },
            ["tb_new"] = new Dictionary<string, string> { ["flag"] = "布尔" },
            ["tb-bad"] = new Dictionary<string, string> { ["x"] = "文本" },
        });
        // flag arrives with the new table and is not counted as an added column, so the result is
        // one table and one column.
        Assert.Equal((1, 1), (ensured.TablesCreated, ensured.ColumnsAdded));
        Assert.Contains("tb-bad", Assert.Single(ensured.Errors));
        Assert.Contains("note:text", await host.QueryStringsAsync(
            "SELECT column_name || ':' || data_type FROM information_schema.columns WHERE table_schema = 'target' AND table_name = 'tb_visit'"));
        Assert.Contains("flag:boolean", await host.QueryStringsAsync(
            "SELECT column_name || ':' || data_type FROM information_schema.columns WHERE table_schema = 'target' AND table_name = 'tb_new'"));

        var data = host.Services.GetRequiredService<ITargetDataService>();
        var (ev, card, sub1, sub2) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // InsertAsync returns the new row id; the array, decimal and date are written to the 选择,
        // 数值 and 日期 columns.
        var id1 = await data.InsertAsync("tb_visit", new Dictionary<string, object>
        {
            ["patient_event_id"] = ev, ["card_id"] = card, ["card_sub_id"] = sub1,
            ["smoking"] = "yes", ["height"] = 170.5m, ["tags"] = new[] { "a", "b" }, ["visit_date"] = new DateTime(2024, 3, 1)
        });
        var id2 = await data.InsertAsync("tb_visit", new Dictionary<string, object> { ["patient_event_id"] = ev, ["card_id"] = card, ["card_sub_id"] = sub2 });
        await data.InsertAsync("tb_lab", new Dictionary<string, object> { ["patient_event_id"] = ev, ["card_id"] = Guid.NewGuid(), ["result"] = "ok" });

        var rows = await data.QueryByPatientEventIdAsync("tb_visit", ev);
        // The asserts expect rows back in insertion order.
        Assert.Equal(new[] { id1, id2 }, rows.Select(r => (Guid)r["id"]));
        // The string array written to tags reads back as a List<string?>.
        Assert.Equal(new List<string?> { "a", "b" }, rows[0]["tags"]);
        Assert.Equal(170.5m, rows[0]["height"]);
        var both = await data.QueryMultipleTablesAsync(new[] { "tb_visit", "tb_lab" }, ev);
        Assert.Equal(2, both["tb_visit"].Count);
        Assert.Equal("ok", both["tb_lab"].Single()["result"]);

        Assert.True(await data.UpdateColumnAsync("tb_visit", id1, "smoking", "quit"));
        // String values are converted to the column types: "180" reads back as 180m and
        // "2024-03-02" as that date.
        Assert.True(await data.UpdateColumnsAsync("tb_visit", id1, new Dictionary<string, object> { ["height"] = "180", ["visit_date"] = "2024-03-02", ["tags"] = new[] { "c" } }));
        // An id with no row makes the update return false.
        Assert.False(await data.UpdateColumnAsync("tb_visit", Guid.NewGuid(), "smoking", "x"));
        var row = (await data.QueryByIdAsync("tb_visit", id1))!;
        Assert.Equal("quit", row["smoking"]);
        Assert.Equal(180m, row["height"]);
        Assert.Equal(new DateTime(2024, 3, 2), row["visit_date"]);
        Assert.Equal(new List<string?> { "c" }, row["tags"]);

        Assert.Equal(id2, await data.QueryRowIdAsync("tb_visit", ev, card, sub2));
        // DeleteByCardSubIdAsync runs on a connection the caller opens and disposes.
        await using (var conn = await data.CreateConnectionAsync())
            Assert.True(await data.DeleteByCardSubIdAsync("tb_visit", ev, card, sub2, conn));
        Assert.Null(await data.QueryRowIdAsync("tb_visit", ev, card, sub2));
        Assert.True(await data.DeleteByIdAsync("tb_visit", id1));
        // A second delete of the same id finds nothing and returns false.
        Assert.False(await data.DeleteByIdAsync("tb_visit", id1));
        Assert.Empty(await data.QueryByPatientEventIdAsync("tb_visit", ev));
        // Returns the number of rows removed, here the single tb_lab row.
        Assert.Equal(1, await data.DeleteByPatientEventIdAsync("tb_lab", ev));
    }

    [Fact]
    public async Task Start_without_table_definitions_still_loads_the_metadata()
    {
        await using var host = await TestHost.CreateAsync();
        // Starting with no table definitions must still succeed, leaving an empty table list and
        // null for unknown ids.
        await host.Host.StartAsync();

        var metadata = host.Services.GetRequiredService<ITargetMetadataService>();
        Assert.Empty(metadata.GetAllTables());
        Assert.Null(metadata.GetTableName(Guid.NewGuid()));
    }
}
