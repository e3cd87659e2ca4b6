/*
 * Answers permission and data-scope questions straight from the database, through a context
 * created per call, with no caching. A user holds a permission when any of their roles links to a
 * permission with exactly that name. Data scopes are FullAccess for holders of bypass-data-scope,
 * NoAccess for users with no roles, and otherwise one scope per sys_permission_data row of their
 * roles.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bio.Models;
using Microsoft.EntityFrameworkCore;

namespace Bio.Core.Permission;

public class LegacyPermissionService : IPermissionService
{
    private readonly IDbContextFactory<CubeDbContext> _dbFactory;

    public LegacyPermissionService(IDbContextFactory<CubeDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>检查用户是否拥有指定权限（任一角色拥有即通过）</summary>
    public async Task<bool> HasPermissionAsync(Guid userId, string permissionName, CancellationToken ct = default)
    {
        // A fresh context per call lets this class be a singleton, since one DbContext must not
        // serve concurrent calls.
        using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await HasPermissionCoreAsync(db, userId, permissionName, ct);
    }

    private static async Task<bool> HasPermissionCoreAsync(
        CubeDbContext db,
        Guid userId,
        string permissionName,
        CancellationToken ct)
    {
        // An unknown user or a user without roles yields an empty sequence, so the result is
        // false.
        return await db.sys_user
            .Where(u => u.id == userId)
            .SelectMany(u => u.role)
            .SelectMany(r => r.permission)
            .AnyAsync(p => p.name == permissionName, ct);
    }

    /// <summary>
    /// 获取用户数据范围上下文 
    /// 拥有 bypass-data-scope 权限 → FullAccess；无角色 → NoAccess。
    /// </summary>
    public async Task<DataScopeContext> GetDataScopesAsync(
        Guid userId,
        DateTime? effectiveAt = null,
        CancellationToken ct = default)
    {
        // One context serves all three queries and is disposed on return.
        using var db = await _dbFactory.CreateDbContextAsync(ct);

        // 拥有 bypass-data-scope 权限 → FullAccess
        if (await HasPermissionCoreAsync(db, userId, "bypass-data-scope", ct))
            return DataScopeContext.FullAccess;

        // 获取用户所有角色
        var roleIds = await db.sys_user
            .Where(u => u.id == userId)
            .SelectMany(u => u.role)
            .Select(r => r.id)
            .ToListAsync(ct);

        // Also reached when the user id does not exist.
        if (roleIds.Count == 0)
            return DataScopeContext.NoAccess;

        // A role with several rows yields several scopes; a missing role gives an empty role name,
        // a null hospital name becomes empty, and the other names stay null.
        var scopes = await db.sys_permission_data
            .AsNoTracking()
            .Where(pd => roleIds.Contains(pd.role_id))
            .Select(pd => new DataScope
            {
                RoleId = pd.role_id,
                RoleName = pd.role != null ? pd.role.name : string.Empty,
                HospitalId = pd.hospital_id,
                HospitalName = pd.hospital_name ?? string.Empty,
                DepartmentId = pd.department_id,
                DepartmentName = pd.department_name,
                WardId = pd.ward_id,
                WardName = pd.ward_name,
                FormProjectId = pd.form_project_id,
                FormProjectName = pd.form_project_name,
                FormFormsetId = pd.form_formset_id,
                FormFormsetName = pd.form_formset_name,
                FormFormId = pd.form_form_id,
                FormFormName = pd.form_form_name
            })
            .ToListAsync(ct);

        return new DataScopeContext { Scopes = scopes };
    }
}
