/*
 * Caches permission checks and data-scope lookups from an inner IPermissionService in
 * IMemoryCache, with a version snapshot from IPermissionCacheVersionStore built into each key.
 * Invalidation changes versions rather than deleting entries, so later reads build new keys and
 * old entries age out by TTL. Each read takes a snapshot, looks up or loads the value, then
 * compares the snapshot with a fresh read before returning or storing, and loops until they agree.
 * MemoryPermissionCacheVersionStore keeps the global counter and the per-user entries in process
 * memory.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace Bio.Core.Permission;

/// <summary>
/// 带缓存包装：失效版本号 + MemoryCache，并通过版本二次校验收敛“读-读”竞态导致的陈旧值回填。
/// 目标：在多实例（含集群）下保证“写后可见”一致性，降低旧值回填概率。
/// </summary>
public class CachedPermissionService : IPermissionService, IPermissionCacheInvalidator
{
    /// <summary>
    /// Entries live at most five minutes, which bounds how long keys orphaned by a version change
    /// stay in memory.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    private readonly IPermissionService _inner;
    private readonly IMemoryCache _cache;
    private readonly IPermissionCacheVersionStore _versionStore;

    /// <summary>
    /// The fallback in-memory store belongs to this instance alone, so versions are not shared with
    /// other instances; the DI registrations use the three-argument constructor instead.
    /// </summary>
    public CachedPermissionService(IPermissionService inner, IMemoryCache cache)
        : this(inner, cache, new MemoryPermissionCacheVersionStore())
    {
    }

    public CachedPermissionService(
        IPermissionService inner,
        IMemoryCache cache,
        IPermissionCacheVersionStore versionStore)
    {
        _inner = inner;
        _cache = cache;
        _versionStore = versionStore;
    }

    public async Task<bool> HasPermissionAsync(Guid userId, string permissionName, CancellationToken ct = default)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var version = ReadVersionSnapshot(userId);
            var key = BuildPermissionCacheKey(userId, permissionName, version);
            // Example: global version 3 and user version 7 give the key perm:3:7:{userId}:{name};
            // after InvalidateAll raises the global version, lookups build a key with the new
            // number and miss this entry.
            if (_cache.TryGetValue(key, out bool cached))
            {
                if (IsCurrentVersion(userId, version))
                {
                    return cached;
                }

                // 版本已变化，丢弃命中结果并重试，避免把旧命中“续命”到新版本键上。
                _cache.Remove(key);
                continue;
            }

            // Invalidations made while the inner call runs are caught by the checks below, so a
            // value loaded under a stale version is never kept and the loop reloads it.
            var fresh = await _inner.HasPermissionAsync(userId, permissionName, ct);
            if (IsCurrentVersion(userId, version))
            {
                _cache.Set(key, fresh, CacheTtl);
                // 二次校验：主动清掉可能在读-读竞态中误回填的旧键。
                if (IsCurrentVersion(userId, version))
                {
                    return fresh;
                }

                // The version moved between Set and the recheck, so the entry just stored is
                // removed and the loop runs again.
                _cache.Remove(key);
            }
        }
    }

    public async Task<DataScopeContext> GetDataScopesAsync(
        Guid userId,
        DateTime? effectiveAt = null,
        CancellationToken ct = default)
    {
        // 有时间点参数的查询结果可变性较强，跳过缓存直查
        if (effectiveAt.HasValue)
        {
            return await _inner.GetDataScopesAsync(userId, effectiveAt, ct);
        }

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var version = ReadVersionSnapshot(userId);
            var key = BuildScopeCacheKey(userId, version);
            // A cached null counts as a miss and is reloaded.
            if (_cache.TryGetValue(key, out DataScopeContext? cached) && cached != null)
            {
                if (IsCurrentVersion(userId, version))
                {
                    return cached;
                }

                _cache.Remove(key);
                continue;
            }

            // Null is passed because time-point queries never reach this path, which matches the
            // key having no time component.
            var fresh = await _inner.GetDataScopesAsync(userId, null, ct);
            if (IsCurrentVersion(userId, version))
            {
                _cache.Set(key, fresh, CacheTtl);
                // 二次校验：主动清掉可能在读-读竞态中误回填的旧键。
                if (IsCurrentVersion(userId, version))
                {
                    return fresh;
                }

                _cache.Remove(key);
            }
        }
    }

    public void InvalidateUser(Guid userId)
    {
        // Only the version store is touched; no cache entry is removed here, so stale entries stop
        // being reached only because keys change.
        _versionStore.InvalidateUser(userId);
    }

    public void InvalidateAll()
    {
        _versionStore.InvalidateAll();
    }

    private string BuildPermissionCacheKey(Guid userId, string permissionName, PermissionCacheVersion version)
    {
        return $"perm:{version.GlobalVersion}:{version.UserVersion}:{userId}:{permissionName}";
    }

    private string BuildScopeCacheKey(Guid userId, PermissionCacheVersion version)
    {
        return $"scope:{version.GlobalVersion}:{version.UserVersion}:{userId}";
    }

    private PermissionCacheVersion ReadVersionSnapshot(Guid userId)
    {
        return _versionStore.GetVersion(userId);
    }

    private bool IsCurrentVersion(Guid userId, PermissionCacheVersion version)
    {
        // Each call reads the store again, so it reflects invalidations made since the snapshot.
        return version == ReadVersionSnapshot(userId);
    }
}

/// <summary>
/// 内存版本号存储实现（单机/无 Redis 场景）。
/// </summary>
public sealed partial class MemoryPermissionCacheVersionStore : IPermissionCacheVersionStore
{
    private static readonly TimeSpan VersionTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(1);

    private readonly ConcurrentDictionary<Guid, UserVersionEntry> _userVersions = new();
    private long _globalVersion;
    private long _versionSeed;
    private long _nextCleanupTick = Environment.TickCount64 + (long)CleanupInterval.TotalMilliseconds;

    public PermissionCacheVersion GetVersion(Guid userId)
    {
        TryCleanupExpiredUserVersions();
        return new PermissionCacheVersion(
            Interlocked.Read(ref _globalVersion),
            GetUserVersion(userId));
    }

    public void InvalidateAll()
    {
        // The seed only grows, so each call gets a global version never used before, even when
        // calls race; the user table is then cleared, and every user falls back to user version 0
        // under the new global version.
        var newVersion = Interlocked.Increment(ref _versionSeed);
        Interlocked.Exchange(ref _globalVersion, newVersion);
        _userVersions.Clear();
    }

    private long GetUserVersion(Guid userId)
    {
        // Guid.Empty always maps to user version 0 without a lookup.
        if (userId == Guid.Empty)
        {
            return 0;
        }

        if (_userVersions.TryGetValue(userId, out var entry))
        {
            // An entry is valid until ExpiresAtTick on the Environment.TickCount64 clock; an
            // expired entry is removed and reads as version 0, the same as a user with no entry.
            if (entry.ExpiresAtTick > Environment.TickCount64)
            {
                return entry.Version;
            }

            _userVersions.TryRemove(userId, out _);
        }

        return 0;
    }

    private readonly record struct UserVersionEntry(long Version, long ExpiresAtTick);
}
