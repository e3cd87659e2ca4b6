/*
 * A ward, optionally belonging to a department, which may in turn belong to a hospital.
 */
namespace Bio.Models;

/// <summary>病区</summary>
public partial class sys_ward
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;
    public Guid? department_id { get; set; }

    public virtual sys_department? department { get; set; }
}
