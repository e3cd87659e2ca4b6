/*
 * A user with a login account, an optional password column, and roles through sys_user_role.
 */
namespace Bio.Models;

/// <summary>用户</summary>
public partial class sys_user
{
    public Guid id { get; set; }
    public string account { get; set; } = string.Empty;
    public string? password { get; set; }

    public virtual ICollection<sys_role> role { get; set; } = new List<sys_role>();
}
