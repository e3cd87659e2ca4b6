/*
 * A permission; its roles are reached through the sys_role_permission join table.
 */
namespace Bio.Models;

/// <summary>权限</summary>
public partial class sys_permission
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;

    public virtual ICollection<sys_role> role { get; set; } = new List<sys_role>();
}
