/*
 * Wraps IMemoryCache with three kinds of entry, keyed by a prefix plus a value: a user's active
 * refresh token list, a per-hash validity result, and a user status record. Setters store entries
 * with an absolute lifetime counted from the write: five minutes for token lists and validity
 * results, two minutes for status. Getters return null on a miss. Every method catches and logs
 * its own exceptions instead of throwing, so a cache fault becomes a miss or a skipped write.
 * Clearing by user removes only the list and status entries, since validity entries are keyed by
 * hash and have no link back to a user.
 */
using Bio.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Bio.Core.Authentication.Service;

/// <summary>
/// 基于内存缓存的token缓存服务
/// </summary>
public class TokenCacheService
{
    private readonly IMemoryCache _cache;
    private readonly ILogger<TokenCacheService> _logger;
    /// <summary>
    /// Lifetime of token list and validity entries; GetCacheStats reports it as whole minutes.
    /// </summary>
    private readonly TimeSpan _defaultExpiration = TimeSpan.FromMinutes(5); // token缓存5分钟
    private readonly TimeSpan _userStatusExpiration = TimeSpan.FromMinutes(2); // 用户状态缓存2分钟

    public TokenCacheService(
        IMemoryCache cache,
        ILogger<TokenCacheService> logger)
    {
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// 缓存用户的活跃refresh token列表
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="tokens">token列表</param>
    public void CacheUserTokens(Guid userId, IEnumerable<sys_refresh_token> tokens)
    {
        try
        {
            var cacheKey = GetUserTokensCacheKey(userId);
            // Enumerates the sequence once, so the cache holds a list and the logged count matches
            // what was stored, instead of a deferred query that would run again on each
            // enumeration.
            var tokenList = tokens.ToList();

            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = _defaultExpiration,
                Priority = CacheItemPriority.Normal
            };

            _cache.Set(cacheKey, tokenList, cacheOptions);

            _logger.LogDebug("缓存用户token：{UserId}，数量：{Count}", 
                userId, tokenList.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "缓存用户token时发生错误，用户ID: {UserId}", userId);
        }
    }

    /// <summary>
    /// 从缓存中获取用户的活跃refresh token列表
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <returns>如果缓存中存在返回token列表，否则返回null</returns>
    public IEnumerable<sys_refresh_token>? GetCachedUserTokens(Guid userId)
    {
        try
        {
            var cacheKey = GetUserTokensCacheKey(userId);
            
            if (_cache.TryGetValue(cacheKey, out var cachedValue))
            {
                _logger.LogDebug("从缓存获取用户token：{UserId}", userId);
                // The as cast yields null when another type is stored under this key, and callers
                // treat that the same as a miss.
                return cachedValue as IEnumerable<sys_refresh_token>;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取缓存用户token时发生错误，用户ID: {UserId}", userId);
        }

        return null;
    }

    /// <summary>
    /// 缓存token验证结果
    /// </summary>
    /// <param name="tokenHash">token哈希</param>
    /// <param name="isValid">是否有效</param>
    /// <param name="userId">用户ID（可选）</param>
    public void CacheTokenValidation(string tokenHash, bool isValid, Guid? userId = null)
    {
        try
        {
            var cacheKey = GetTokenValidationCacheKey(tokenHash);
            var cacheData = new TokenValidationCache
            {
                IsValid = isValid,
                UserId = userId,
                CachedAt = DateTime.UtcNow
            };

            // High priority keeps validity entries longer than the Normal-priority list and status
            // entries when the cache compacts under memory pressure.
            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = _defaultExpiration,
                Priority = CacheItemPriority.High
            };

            _cache.Set(cacheKey, cacheData, cacheOptions);

            _logger.LogDebug("缓存token验证结果：{TokenHash}（截断），有效性：{IsValid}", 
                tokenHash.Substring(0, Math.Min(8, tokenHash.Length)), isValid);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "缓存token验证结果时发生错误");
        }
    }

    /// <summary>
    /// 从缓存中获取token验证结果
    /// </summary>
    /// <param name="tokenHash">token哈希</param>
    /// <returns>如果缓存中存在返回验证结果，否则返回null</returns>
    public TokenValidationCache? GetCachedTokenValidation(string tokenHash)
    {
        try
        {
            var cacheKey = GetTokenValidationCacheKey(tokenHash);
            
            // Reading does not extend the absolute lifetime, so the entry still expires five
            // minutes after it was written.
            if (_cache.TryGetValue(cacheKey, out var cachedValue))
            {
                var validationCache = cachedValue as TokenValidationCache;
                _logger.LogDebug("从缓存获取token验证结果：{TokenHash}（截断），有效性：{IsValid}", 
                    tokenHash.Substring(0, Math.Min(8, tokenHash.Length)), 
                    validationCache?.IsValid);
                return validationCache;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取缓存token验证结果时发生错误");
        }

        return null;
    }

    /// <summary>
    /// 清除用户相关的缓存
    /// </summary>
    /// <param name="userId">用户ID</param>
    public void ClearUserCache(Guid userId)
    {
        try
        {
            var tokenCacheKey = GetUserTokensCacheKey(userId);
            // Removing a key that is absent does nothing, so this can be called for a user who has
            // no cached entries.
            _cache.Remove(tokenCacheKey);

            var statusCacheKey = GetUserStatusCacheKey(userId);
            // The status entry goes as well, so GetCachedUserStatus misses until CacheUserStatus
            // runs again for this user.
            _cache.Remove(statusCacheKey);

            _logger.LogDebug("清除用户缓存：{UserId}", userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清除用户缓存时发生错误，用户ID: {UserId}", userId);
        }
    }

    /// <summary>
    /// 清除特定token验证缓存
    /// </summary>
    /// <param name="tokenHash">token哈希</param>
    public void ClearTokenValidationCache(string tokenHash)
    {
        try
        {
            var cacheKey = GetTokenValidationCacheKey(tokenHash);
            _cache.Remove(cacheKey);

            _logger.LogDebug("清除token验证缓存：{TokenHash}（截断）", 
                tokenHash.Substring(0, Math.Min(8, tokenHash.Length)));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清除token验证缓存时发生错误");
        }
    }

    /// <summary>
    /// 缓存用户状态（是否被封禁等）
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="isActive">用户是否活跃</param>
    /// <param name="lastActiveTime">最后活跃时间</param>
    public void CacheUserStatus(Guid userId, bool isActive, DateTime? lastActiveTime = null)
    {
        try
        {
            var cacheKey = GetUserStatusCacheKey(userId);
            // A missing lastActiveTime becomes the current UTC time, so the stored LastActiveTime
            // always has a value.
            var cacheData = new UserStatusCache
            {
                IsActive = isActive,
                LastActiveTime = lastActiveTime ?? DateTime.UtcNow,
                CachedAt = DateTime.UtcNow
            };

            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = _userStatusExpiration,
                Priority = CacheItemPriority.Normal
            };

            _cache.Set(cacheKey, cacheData, cacheOptions);

            _logger.LogDebug("缓存用户状态：{UserId}，活跃状态：{IsActive}", 
                userId, isActive);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "缓存用户状态时发生错误，用户ID: {UserId}", userId);
        }
    }

    /// <summary>
    /// 获取缓存的用户状态
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <returns>如果缓存中存在返回用户状态，否则返回null</returns>
    public UserStatusCache? GetCachedUserStatus(Guid userId)
    {
        try
        {
            var cacheKey = GetUserStatusCacheKey(userId);
            
            if (_cache.TryGetValue(cacheKey, out var cachedValue))
            {
                var userStatus = cachedValue as UserStatusCache;
                _logger.LogDebug("从缓存获取用户状态：{UserId}，活跃状态：{IsActive}", 
                    userId, userStatus?.IsActive);
                return userStatus;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取缓存用户状态时发生错误，用户ID: {UserId}", userId);
        }

        return null;
    }

    /// <summary>
    /// 批量清除缓存
    /// </summary>
    /// <param name="userIds">用户ID列表</param>
    public void ClearMultipleUserCache(IEnumerable<Guid> userIds)
    {
        // IMemoryCache 没有提供批量清除的 API
        // 这里采用循环清除的方式
        foreach (var userId in userIds)
        {
            // Each user is cleared on its own; an error for one is logged inside ClearUserCache,
            // and the loop goes on to the next.
            ClearUserCache(userId);
        }
    }

    /// <summary>
    /// 获取缓存统计信息
    /// </summary>
    /// <returns>缓存统计信息</returns>
    public TokenCacheStats GetCacheStats()
    {
        // IMemoryCache 不提供内部统计信息
        // 这里返回基本统计信息
        return new TokenCacheStats
        {
            DefaultExpirationMinutes = (int)_defaultExpiration.TotalMinutes,
            UserStatusExpirationMinutes = (int)_userStatusExpiration.TotalMinutes,
            LastStatsTime = DateTime.UtcNow
        };
    }

    // 缓存键生成方法
    private static string GetUserTokensCacheKey(Guid userId) => $"user_tokens:{userId}";
    /// <summary>
    /// The prefixes keep the three kinds of entry apart even when the inner values are equal, and
    /// each distinct hash string gets its own entry.
    /// </summary>
    private static string GetTokenValidationCacheKey(string tokenHash) => $"token_validation:{tokenHash}";
    private static string GetUserStatusCacheKey(Guid userId) => $"user_status:{userId}";
}

/// <summary>
/// Token验证缓存数据
/// </summary>
public class TokenValidationCache
{
    /// <summary>
    /// False covers a revoked or expired row and also a hash with no row at all.
    /// </summary>
    public bool IsValid { get; set; }
    /// <summary>
    /// Null when no row was found for the hash.
    /// </summary>
    public Guid? UserId { get; set; }
    public DateTime CachedAt { get; set; }
}

/// <summary>
/// 用户状态缓存数据
/// </summary>
public class UserStatusCache
{
    public bool IsActive { get; set; }
    public DateTime LastActiveTime { get; set; }
    public DateTime CachedAt { get; set; }
}

/// <summary>
/// Token缓存统计信息
/// </summary>
public class TokenCacheStats
{
    /// <summary>
    /// Whole minutes, truncated from the TimeSpan; 5 with the current setting.
    /// </summary>
    public int DefaultExpirationMinutes { get; set; }
    public int UserStatusExpirationMinutes { get; set; }
    public DateTime LastStatsTime { get; set; }
}
