/*
 * A metadata row for one column of a table_definition, bound to its table by the required
 * table_id.
 */
namespace Bio.Models;

/// <summary>列定义（元数据）</summary>
public partial class column_definition
{
    public Guid id { get; set; }
    public Guid table_id { get; set; }
    public string unique_name { get; set; } = string.Empty;
    public string display_name { get; set; } = string.Empty;
    public string? data_type { get; set; }
    public bool is_valid { get; set; }
    public int sorted_index { get; set; }
    /// <summary>
    /// Npgsql maps this list of strings to a text array column.
    /// </summary>
    public List<string>? option_set { get; set; }

    public virtual table_definition table { get; set; } = null!;
}
