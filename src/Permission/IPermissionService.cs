namespace Bio.Core.Permission;

/// <summary>
/// 统一权限检查接口。
/// 业务层通过此接口查询操作权限和数据范围。
/// </summary>
public interface IPermissionService
{
    /// <summary>
    /// 检查用户是否拥有指定权限点。
    /// </summary>
    Task<bool> HasPermissionAsync(Guid userId, string permissionName, CancellationToken ct = default);

    /// <summary>
    /// 获取用户的数据范围。
    /// </summary>
    Task<DataScopeContext> GetDataScopesAsync(Guid userId, DateTime? effectiveAt = null, CancellationToken ct = default);
}
