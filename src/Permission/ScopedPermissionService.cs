/*
 * Answers permission checks and builds a user's data scopes from the database. Each public method
 * opens its own context from the factory. Both go through HasPermissionCoreAsync, which merges the
 * user's directly assigned roles with the roles from scope rows valid at the current UTC instant,
 * then asks whether any of those roles holds the named permission. GetDataScopesAsync first checks
 * "bypass-data-scope" and returns FullAccess if it is held. Otherwise it loads the scope rows
 * valid at the given or current Shanghai time, keeps one row per identical set of dimensions, and
 * maps each row to a DataScope.
 */
using Bio.Models;
using Microsoft.EntityFrameworkCore;

namespace Bio.Core.Permission;

public class ScopedPermissionService : IPermissionService
{
    /// <summary>
    /// A factory rather than a shared context, so every call works on its own short-lived context.
    /// </summary>
    private readonly IDbContextFactory<CubeDbContext> _dbFactory;

    public ScopedPermissionService(IDbContextFactory<CubeDbContext> dbFactory) => _dbFactory = dbFactory;


    public async Task<bool> HasPermissionAsync(
        Guid userId,
        string permissionName,
        CancellationToken ct = default)
    {
        // The context is disposed when this method returns; the core check only borrows it.
        using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await HasPermissionCoreAsync(db, userId, permissionName, ct);
    }

    /// <summary>
    /// 拿到该用户的所有数据范围（多角色去重）。
    /// 带 bypass-data-scope 时返回"全量授权"语义的 DataScopeContext.FullAccess。
    /// </summary>
    public async Task<DataScopeContext> GetDataScopesAsync(
        Guid userId,
        DateTime? effectiveAt = null,
        CancellationToken ct = default)
    {
        using var db = await _dbFactory.CreateDbContextAsync(ct);

        // 1. 先查 bypass-data-scope（带上完整角色链）
        var hasBypass = await HasPermissionCoreAsync(db, userId, "bypass-data-scope", ct);
        // With bypass held, no scope rows are read at all.
        if (hasBypass) return DataScopeContext.FullAccess;

        // effectiveAt 为空时用上海当前时间（与数据库时区一致）
        var now = effectiveAt
            ?? TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ShanghaiTz);
        // 未指定 Kind 的 effectiveAt 按上海时区转换为带时区偏移的 DateTimeOffset（UTC/本地时间按自身偏移），再以 UTC 时间与数据库比较
        var nowOffset = now.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(now, ShanghaiTz.GetUtcOffset(now)) : new DateTimeOffset(now);

        // valid_from is inclusive and valid_until is exclusive, and a null bound leaves that side
        // open. The descending created_at order matters: GroupBy keeps source order inside each
        // group, so First() picks the newest row. For example, two rows with equal dimensions
        // created on day 1 and day 5 keep the day-5 row's names.
        var scopes = await db.sys_user_role_scope
            .AsNoTracking()
            .Include(s => s.role)
            .Where(s => s.user_id == userId)
            .Where(s => s.valid_from == null || s.valid_from <= nowOffset.UtcDateTime)
            .Where(s => s.valid_until == null || s.valid_until > nowOffset.UtcDateTime)
            .OrderByDescending(s => s.created_at)
            .ToListAsync(ct);

        // 所有维度完全一致才合并去重（NULL 与 NULL 视为相等）
        var deduped = scopes
            .GroupBy(s => new
            {
                s.user_id,
                s.role_id,
                s.hospital_id,
                s.department_id,
                s.ward_id,
                s.form_project_id,
                s.form_formset_id,
                s.form_form_id,
            })
            .Select(g => g.First())
            .ToList();

        // A missing role or hospital name becomes an empty string, while the other names pass
        // through as they are and may be null.
        var context = new DataScopeContext
        {
            Scopes = deduped.Select(s => new DataScope
            {
                RoleId = s.role_id,
                RoleName = s.role?.name ?? string.Empty,
                HospitalId = s.hospital_id,
                HospitalName = s.hospital_name ?? string.Empty,
                DepartmentId = s.department_id,
                DepartmentName = s.department_name,
                WardId = s.ward_id,
                WardName = s.ward_name,
                FormProjectId = s.form_project_id,
                FormProjectName = s.form_project_name,
                FormFormsetId = s.form_formset_id,
                FormFormsetName = s.form_formset_name,
                FormFormId = s.form_form_id,
                FormFormName = s.form_form_name,
            }).ToList(),
        };

        return context;
    }
    // 上海时区（用于将 effectiveAt/nowOffset 转成上海时区偏移）
    private static readonly TimeZoneInfo ShanghaiTz = TimeZoneInfo.FindSystemTimeZoneById("Asia/Shanghai");

    // ------------------------------------------------------------------
    // 内部：在已打开 db 的前提下做判权
    //   1) 先查 user.role（直挂角色）
    //   2) 再查仍然生效的 sys_user_role_scope 里的角色
    //   3) 合并后查这些角色的 permission 是否含有该权限名
    // ------------------------------------------------------------------
    private static async Task<bool> HasPermissionCoreAsync(
        CubeDbContext db,
        Guid userId,
        string permissionName,
        CancellationToken ct)
    {
        // 1) 直挂角色（多半就 3~5 条）
        var directRoleIds = await db.sys_user
            .Where(u => u.id == userId)
            .SelectMany(u => u.role)
            .Select(r => r.id)
            .ToListAsync(ct);

        // 2) 仍然生效的数据范围对象里的角色
        var now = DateTime.UtcNow;
        // Uses the same window rules as GetDataScopesAsync, but measured against the current UTC
        // instant.
        var scopeRoleIds = await db.sys_user_role_scope
            .Where(s => s.user_id == userId
                     && (s.valid_from == null || s.valid_from <= now)
                     && (s.valid_until == null || s.valid_until > now))
            .Select(s => s.role_id)
            .Distinct()
            .ToListAsync(ct);

        // Union drops a role that is both assigned directly and granted through a scope, so it
        // appears only once.
        var allRoleIds = directRoleIds.Union(scopeRoleIds).ToList();

        // A user with no roles, including an unknown user id, is denied without querying the
        // permission table.
        if (allRoleIds.Count == 0) return false;

        // 3) 直接对 permission 表 JOIN（唯一真正要的判权身份）
        return await db.Set<sys_role>()
            .Where(r => allRoleIds.Contains(r.id))
            .SelectMany(r => r.permission)
            .AnyAsync(p => p.name == permissionName, ct);
    }
}
