/*
 * A project, optionally tied to a ward through the nullable ward_id.
 */
namespace Bio.Models;

/// <summary>项目</summary>
public partial class form_project
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;
    public Guid? ward_id { get; set; }

    public virtual sys_ward? ward { get; set; }
}
