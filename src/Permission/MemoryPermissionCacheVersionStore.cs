/*
 * Keeps per-user version numbers for a permission cache. Invalidating a user stores a new version
 * together with an expiry tick, and a throttled sweep removes entries that have expired. All
 * versions are drawn from the one shared seed.
 */
using System;
using System.Threading;

namespace Bio.Core.Permission;

/// <summary>
/// 内存版本号存储：单用户失效与过期用户版本清理。
/// </summary>
public sealed partial class MemoryPermissionCacheVersionStore
{
    public void InvalidateUser(Guid userId)
    {
        // 版本号取自同一递增种子，失效后的版本永不与旧版本重复；条目在 VersionTtl（长于缓存 TTL）后过期归零。
        var newVersion = Interlocked.Increment(ref _versionSeed);
        // TickCount64 counts milliseconds since system start and is not affected by changes to the
        // wall clock, so expiry holds even if the system time is adjusted.
        _userVersions[userId] = new UserVersionEntry(newVersion, Environment.TickCount64 + (long)VersionTtl.TotalMilliseconds);
    }

    private void TryCleanupExpiredUserVersions()
    {
        // 每个 CleanupInterval 最多清理一次；抢到时间片的线程负责清理。
        var now = Environment.TickCount64;
        // Reading the next cleanup tick before the compare-exchange lets a losing thread see that
        // the value changed and skip the sweep.
        var next = Interlocked.Read(ref _nextCleanupTick);
        if (now < next ||
            Interlocked.CompareExchange(ref _nextCleanupTick, now + (long)CleanupInterval.TotalMilliseconds, next) != next)
        {
            return;
        }

        foreach (var entry in _userVersions)
        {
            if (entry.Value.ExpiresAtTick <= now)
            {
                // 只删除仍是该过期值的条目，不误删并发写入的新版本。
                _userVersions.TryRemove(entry);
            }
        }
    }
}
