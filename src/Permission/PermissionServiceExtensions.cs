/*
 * Registers the permission stack as singletons: an inner service, a CachedPermissionService
 * wrapping it, and that single cached instance exposed as both IPermissionService and
 * IPermissionCacheInvalidator, so invalidations act on the same cache that answers queries. The
 * two methods differ only in the inner service.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Caching.Memory;

namespace Bio.Core.Permission;

/// <summary>
/// Shared DI 注册与 legacy/scoped 包装服务。
/// </summary>
public static class PermissionServiceExtensions
{
    public static IServiceCollection AddLegacyPermissionService(this IServiceCollection services)
    {
        services.AddMemoryCache();
        // TryAdd keeps any version store registered earlier, so a shared store can replace the
        // in-memory default.
        services.TryAddSingleton<IPermissionCacheVersionStore, MemoryPermissionCacheVersionStore>();
        services.AddSingleton<LegacyPermissionService>();
        // The factory calls the three-argument constructor so that the registered version store is
        // used.
        services.AddSingleton<CachedPermissionService>(sp => new CachedPermissionService(
            sp.GetRequiredService<LegacyPermissionService>(),
            sp.GetRequiredService<IMemoryCache>(),
            sp.GetRequiredService<IPermissionCacheVersionStore>()));
        // Forwarding to the registered CachedPermissionService keeps one instance instead of
        // building a second one.
        services.AddSingleton<IPermissionService>(sp => sp.GetRequiredService<CachedPermissionService>());
        services.AddSingleton<IPermissionCacheInvalidator>(sp => sp.GetRequiredService<CachedPermissionService>());
        return services;
    }

    public static IServiceCollection AddScopedPermissionService(this IServiceCollection services)
    {
        services.AddMemoryCache();
        services.TryAddSingleton<IPermissionCacheVersionStore, MemoryPermissionCacheVersionStore>();
        services.AddSingleton<ScopedPermissionService>();
        services.AddSingleton<CachedPermissionService>(sp => new CachedPermissionService(
            sp.GetRequiredService<ScopedPermissionService>(),
            sp.GetRequiredService<IMemoryCache>(),
            sp.GetRequiredService<IPermissionCacheVersionStore>()));
        services.AddSingleton<IPermissionService>(sp => sp.GetRequiredService<CachedPermissionService>());
        services.AddSingleton<IPermissionCacheInvalidator>(sp => sp.GetRequiredService<CachedPermissionService>());
        return services;
    }
}
