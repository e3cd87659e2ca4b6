/*
 * Tests both permission back ends against the same seeded roles. In the scoped back end, data
 * scopes come from time-bounded user-role-scope rows; in the legacy one, they come from per-role
 * permission-data rows. Each test seeds through a context and asks IPermissionService for checks
 * and scopes. It then changes role membership and shows that answers stay cached until
 * IPermissionCacheInvalidator clears the user or everything.
 */
using Bio.Core.Example;
using Bio.Core.Permission;
using Bio.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

public class PermissionTests
{
    /// <summary>
    /// Hospital ids shared by both tests; each test still works on a database of its own.
    /// </summary>
    private static readonly Guid H1 = Guid.NewGuid(), H2 = Guid.NewGuid();

    /// <summary>Roles "editor" (form.edit) and "admin" (bypass-data-scope); user "ed" holds editor directly.</summary>
    private static async Task<(sys_user Ed, sys_role Editor, sys_role Admin)> SeedAsync(CubeDbContext db)
    {
        var editor = new sys_role { id = Guid.NewGuid(), name = "editor", permission = { new sys_permission { id = Guid.NewGuid(), name = "form.edit" } } };
        var admin = new sys_role { id = Guid.NewGuid(), name = "admin", permission = { new sys_permission { id = Guid.NewGuid(), name = "bypass-data-scope" } } };
        var ed = new sys_user { id = Guid.NewGuid(), account = "ed", role = { editor } };
        db.AddRange(editor, admin, ed);
        await db.SaveChangesAsync();
        return (ed, editor, admin);
    }

    [Fact]
    public async Task Scoped_permissions_come_from_roles_and_valid_scope_rows_and_follow_invalidation()
    {
        await using var host = await TestHost.CreateAsync();
        var permissions = host.Services.GetRequiredService<IPermissionService>();
        var invalidator = host.Services.GetRequiredService<IPermissionCacheInvalidator>();
        await using var db = host.CreateDbContext();
        // ed holds editor directly, so form.edit is granted without any scope row; no user holds
        // admin directly yet.
        var (ed, editor, admin) = await SeedAsync(db);
        var boss = Guid.NewGuid();
        var now = DateTime.UtcNow;
        sys_user_role_scope Scope(Guid user, sys_role role, Guid hospital, DateTime? from, DateTime? until) => new()
        {
            id = Guid.NewGuid(), user_id = user, role_id = role.id, hospital_id = hospital, hospital_name = "H",
            valid_from = from, valid_until = until
        };
        // The rows are two valid H1 rows (one with no end, one with no start), one H2 row that
        // ended an hour ago, and one valid admin row for a user with no direct roles.
        db.sys_user_role_scope.AddRange(
            Scope(ed.id, editor, H1, now.AddDays(-1), null),
            Scope(ed.id, editor, H1, null, now.AddDays(1)),
            Scope(ed.id, editor, H2, now.AddDays(-1), now.AddHours(-1)),
            Scope(boss, admin, H1, now.AddDays(-1), now.AddDays(1)));
        await db.SaveChangesAsync();

        Assert.True(await permissions.HasPermissionAsync(ed.id, "form.edit"));
        Assert.False(await permissions.HasPermissionAsync(ed.id, "bypass-data-scope"));
        var scopes = await permissions.GetDataScopesAsync(ed.id);
        // The two H1 rows yield a single scope and the expired H2 row yields none, so exactly one
        // scope is expected.
        Assert.Equal(H1, Assert.Single(scopes.Scopes).HospitalId);
        Assert.Equal("editor", scopes.Scopes[0].RoleName);
        // At a UTC instant two hours ago the expired H2 row was still valid.
        var earlier = await permissions.GetDataScopesAsync(ed.id, now.AddHours(-2));
        // The H2 row ran from a day ago until an hour ago, so two hours ago it counted; ids are
        // sorted because scope order is not asserted.
        Assert.Equal(new[] { H1, H2 }.OrderBy(x => x), earlier.Scopes.Select(s => s.HospitalId).OrderBy(x => x));
        // "admin" reaches boss only through a scope row, and bypass-data-scope gives full access.
        Assert.True((await permissions.GetDataScopesAsync(boss)).Unrestricted);

        // The cached answer stands until the user is invalidated.
        ed.role.Add(admin);
        // The database now gives ed admin directly, but the next two reads still return the cached
        // answers.
        await db.SaveChangesAsync();
        Assert.False(await permissions.HasPermissionAsync(ed.id, "bypass-data-scope"));
        Assert.False((await permissions.GetDataScopesAsync(ed.id)).Unrestricted);
        // Only after invalidating ed do the permission check and the data scopes reflect admin.
        invalidator.InvalidateUser(ed.id);
        Assert.True(await permissions.HasPermissionAsync(ed.id, "bypass-data-scope"));
        Assert.True((await permissions.GetDataScopesAsync(ed.id)).Unrestricted);
    }

    [Fact]
    public async Task Legacy_permissions_come_from_roles_and_permission_data_and_follow_invalidation()
    {
        await using var host = await TestHost.CreateAsync();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DefaultConnection"] = host.ConnectionString })
            .Build();
        // This builds a provider separate from the host's, pointed at the host's database, with
        // the legacy registration added after AddBioCore. The permission service and the
        // invalidator are both taken from this provider.
        await using var services = new ServiceCollection().AddBioCore(configuration).AddLegacyPermissionService().BuildServiceProvider();
        var permissions = services.GetRequiredService<IPermissionService>();
        var invalidator = services.GetRequiredService<IPermissionCacheInvalidator>();
        await using var db = host.CreateDbContext();
        var (ed, editor, admin) = await SeedAsync(db);
        // boss holds admin directly, which is how the legacy back end reaches bypass-data-scope.
        var boss = new sys_user { id = Guid.NewGuid(), account = "boss", role = { admin } };
        db.Add(boss);
        // editor's row carries H1 with a ward, while admin's row carries only H2.
        db.sys_permission_data.AddRange(
            new sys_permission_data { id = Guid.NewGuid(), role_id = editor.id, hospital_id = H1, hospital_name = "H1", ward_id = Guid.NewGuid() },
            new sys_permission_data { id = Guid.NewGuid(), role_id = admin.id, hospital_id = H2 });
        // A scope row does not count for the legacy back end.
        db.sys_user_role_scope.Add(new sys_user_role_scope { id = Guid.NewGuid(), user_id = ed.id, role_id = admin.id, hospital_id = H2 });
        await db.SaveChangesAsync();

        Assert.True(await permissions.HasPermissionAsync(ed.id, "form.edit"));
        Assert.False(await permissions.HasPermissionAsync(ed.id, "bypass-data-scope"));
        // There is exactly one scope, from editor's permission-data row, because the H2 scope row
        // seeded for ed is ignored here.
        var scope = Assert.Single((await permissions.GetDataScopesAsync(ed.id)).Scopes);
        Assert.Equal((editor.id, "editor", H1, "H1"), (scope.RoleId, scope.RoleName, scope.HospitalId, scope.HospitalName));
        Assert.NotNull(scope.WardId);
        Assert.True((await permissions.GetDataScopesAsync(boss.id)).Unrestricted);
        // An unknown user has no roles, so the result is empty, not unrestricted.
        Assert.True((await permissions.GetDataScopesAsync(Guid.NewGuid())).IsEmpty);

        // Removing ed's roles leaves the cached form.edit grant in place until InvalidateAll.
        ed.role.Clear();
        await db.SaveChangesAsync();
        Assert.True(await permissions.HasPermissionAsync(ed.id, "form.edit"));
        invalidator.InvalidateAll();
        Assert.False(await permissions.HasPermissionAsync(ed.id, "form.edit"));
        Assert.True((await permissions.GetDataScopesAsync(ed.id)).IsEmpty);
    }
}
