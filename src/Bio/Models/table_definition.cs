/*
 * A metadata table node. parent_node_id forms a tree with no configured relationship, and
 * column_definition lists the node's columns.
 */
namespace Bio.Models;

/// <summary>表定义（元数据）</summary>
public partial class table_definition
{
    public Guid id { get; set; }
    public string unique_name { get; set; } = string.Empty;
    public string display_name { get; set; } = string.Empty;
    public string? node_type { get; set; }
    public Guid? parent_node_id { get; set; }
    public bool is_valid { get; set; }

    public virtual ICollection<column_definition> column_definition { get; set; } = new List<column_definition>();
}
