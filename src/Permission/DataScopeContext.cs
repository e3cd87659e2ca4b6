/*
 * Describes which form data the current request may manage. It is either unrestricted or limited
 * to a list of role-based scopes, each tied to a hospital and optionally carrying department,
 * ward, project, form set and form ids.
 */
namespace Bio.Core.Permission;

/// <summary>当前请求的表单管理数据范围上下文。</summary>
public class DataScopeContext
{
    public bool Unrestricted { get; init; }
    public IReadOnlyList<DataScope> Scopes { get; init; } = Array.Empty<DataScope>();
    /// <summary>
    /// Unrestricted takes precedence over the list: a context with Unrestricted set is never empty,
    /// even with no scopes.
    /// </summary>
    public bool IsEmpty => !Unrestricted && Scopes.Count == 0;

    /// <summary>不受限（表单任务权限）：所有数据管理权限均有效，不做数据范围过滤。</summary>
    public static DataScopeContext FullAccess => new() { Unrestricted = true };

    /// <summary>无任何管理权限：明确拒绝所有访问。</summary>
    public static DataScopeContext NoAccess => new() { Unrestricted = false, Scopes = Array.Empty<DataScope>() };
}

public class DataScope
{
    public Guid RoleId { get; init; }
    public string RoleName { get; init; } = string.Empty;
    public Guid HospitalId { get; init; }
    public string HospitalName { get; init; } = string.Empty;

    public Guid? DepartmentId { get; init; }
    public string? DepartmentName { get; init; }

    public Guid? WardId { get; init; }
    public string? WardName { get; init; }

    public Guid? FormProjectId { get; init; }
    public string? FormProjectName { get; init; }
    public Guid? FormFormsetId { get; init; }
    public string? FormFormsetName { get; init; }
    public Guid? FormFormId { get; init; }
    public string? FormFormName { get; init; }
}
