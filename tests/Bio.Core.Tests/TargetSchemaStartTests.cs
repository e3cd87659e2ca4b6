/*
 * Shows that starting the host builds a table in the target schema from a stored table definition.
 * The table gets the fixed id, patient_event_id and card_sub_id columns, plus one column per
 * defined column typed from its data_type.
 */
using Bio.Models;

namespace Bio.Core.Tests;

public class TargetSchemaStartTests
{
    [Fact]
    public async Task Start_creates_target_table_with_fixed_and_defined_columns()
    {
        await using var host = await TestHost.CreateAsync();
        await using (var db = host.CreateDbContext())
        {
            var table = new table_definition { id = Guid.NewGuid(), unique_name = "tb_visit", display_name = "随访", node_type = "Table", is_valid = true };
            db.table_definition.Add(table);
            db.column_definition.AddRange(
                new column_definition { id = Guid.NewGuid(), table_id = table.id, unique_name = "smoking", display_name = "吸烟", data_type = "文本", is_valid = true, sorted_index = 1 },
                new column_definition { id = Guid.NewGuid(), table_id = table.id, unique_name = "height", display_name = "身高", data_type = "数值", is_valid = true, sorted_index = 2 });
            await db.SaveChangesAsync();
        }

        // The definitions are saved first; the table is expected only once the host's startup work
        // has run.
        await host.Host.StartAsync();

        // Each row reads name:type from information_schema, so every assert checks the name and
        // SQL type together, e.g. 数值 as numeric.
        var columns = await host.QueryStringsAsync(
            "SELECT column_name || ':' || data_type FROM information_schema.columns WHERE table_schema = 'target' AND table_name = 'tb_visit'");
        Assert.Contains("id:uuid", columns);
        Assert.Contains("patient_event_id:uuid", columns);
        Assert.Contains("card_sub_id:uuid", columns);
        Assert.Contains("smoking:text", columns);
        Assert.Contains("height:numeric", columns);
    }
}
