/*
 * A department, optionally belonging to a hospital through the nullable hospital_id.
 */
namespace Bio.Models;

/// <summary>科室</summary>
public partial class sys_department
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;
    public Guid? hospital_id { get; set; }

    public virtual sys_hospital? hospital { get; set; }
}
