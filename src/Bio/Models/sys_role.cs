/*
 * A role, joined many-to-many to users through sys_user_role and to permissions through
 * sys_role_permission.
 */
namespace Bio.Models;

/// <summary>角色</summary>
public partial class sys_role
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;

    public virtual ICollection<sys_permission> permission { get; set; } = new List<sys_permission>();
    public virtual ICollection<sys_user> user { get; set; } = new List<sys_user>();
}
