/*
 * Wraps the database-backed refresh token repository with an in-memory cache: each call goes to
 * the inner repository for the data, then reads, writes or clears entries in TokenCacheService. A
 * lookup by hash checks a per-hash validity entry first, but only an entry marked invalid ends the
 * lookup early. A valid entry still goes to the database, so the stored row decides what is
 * returned. Writes reach the database before the cache is cleared, so a failed write leaves the
 * cache as it was, and every failure is logged and rethrown.
 */
using Bio.Core.Authentication.IRepository;
using Bio.Core.Authentication.Service;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Bio.Core.Authentication.Repository;

/// <summary>
/// 带缓存功能的refresh token仓储装饰器
/// </summary>
public class CachedRefreshTokenRepository : IRefreshTokenRepository
{
    private readonly RefreshTokenRepository _baseRepository;
    private readonly TokenCacheService _cacheService;
    /// <summary>
    /// Used only by RevokeAsync, to read the row's user and hash before revoking it.
    /// </summary>
    private readonly IDbContextFactory<CubeDbContext> _dbFactory;
    private readonly ILogger<CachedRefreshTokenRepository> _logger;

    public CachedRefreshTokenRepository(
        RefreshTokenRepository baseRepository,
        TokenCacheService cacheService,
        IDbContextFactory<CubeDbContext> dbFactory,
        ILogger<CachedRefreshTokenRepository> logger)
    {
        _baseRepository = baseRepository;
        _cacheService = cacheService;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// 通过哈希获取refresh token，优先从缓存获取
    /// </summary>
    public async Task<sys_refresh_token?> GetByHashAsync(string tokenHash, CancellationToken ct = default)
    {
        try
        {
            // 首先检查缓存
            var cachedValidation = _cacheService.GetCachedTokenValidation(tokenHash);
            // A hash cached as invalid returns null without a query until its five-minute entry
            // expires or ClearTokenValidationCache removes it; this includes a hash with no row at
            // all.
            if (cachedValidation != null && !cachedValidation.IsValid)
            {
                _logger.LogDebug("从缓存确认token无效：{TokenHash}（截断）", 
                    tokenHash.Substring(0, Math.Min(8, tokenHash.Length)));
                return null;
            }

            // 缓存未命中或有效，从数据库获取
            var token = await _baseRepository.GetByHashAsync(tokenHash, ct);

            // 更新验证缓存
            var isValid = token != null && 
                         !token.revoked_at.HasValue && 
                         token.expires_at > DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            
            // Valid means the row exists, is not revoked and expires after now, with now as UTC
            // wall-clock time of Unspecified kind to match stored values; a row that expired a
            // minute ago is cached as invalid, so the next call for that hash returns null at
            // once.
            _cacheService.CacheTokenValidation(tokenHash, isValid, token?.user_id);

            if (token != null)
            {
                _logger.LogDebug("获取refresh token成功，用户：{UserId}", token.user_id);
            }

            return token;
        }
        catch (Exception ex)
        {
            // Only the first eight characters of the hash are logged; Math.Min keeps Substring
            // from throwing on shorter hashes.
            _logger.LogError(ex, "获取refresh token时发生错误，tokenHash: {TokenHash}（截断）", 
                tokenHash.Substring(0, Math.Min(8, tokenHash.Length)));
            throw;
        }
    }

    /// <summary>
    /// 添加refresh token并清除相关缓存
    /// </summary>
    public async Task AddAsync(sys_refresh_token token, CancellationToken ct = default)
    {
        try
        {
            // If this write throws, the user's cached list is not cleared; clearing it afterwards
            // makes the next GetActiveByUserAsync reload and include the new token.
            await _baseRepository.AddAsync(token, ct);

            // 清除用户的token缓存
            _cacheService.ClearUserCache(token.user_id);

            _logger.LogDebug("添加refresh token成功并清除用户缓存，用户：{UserId}", token.user_id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "添加refresh token时发生错误，用户ID: {UserId}", token.user_id);
            throw;
        }
    }

    /// <summary>
    /// 撤销指定的refresh token并清除缓存
    /// </summary>
    public async Task RevokeAsync(Guid id, DateTime revokedAt, CancellationToken ct = default)
    {
        try
        {
            // 先获取token信息以便清除相关缓存
            var db = await _dbFactory.CreateDbContextAsync(ct);
            await using (db)
            {
                // Read in a separate context before the revoke because the inner RevokeAsync
                // returns nothing; only user_id and token_hash are used from this row.
                var token = await db.sys_refresh_token.FindAsync(new object[] { id }, ct);
                
                // For an unknown id this does nothing and token is null, so no cache entry is
                // cleared.
                await _baseRepository.RevokeAsync(id, revokedAt, ct);

                // 清除相关缓存
                if (token != null)
                {
                    _cacheService.ClearUserCache(token.user_id);
                    if (!string.IsNullOrEmpty(token.token_hash))
                    {
                        // With this entry gone, the next GetByHashAsync queries the database, sees
                        // revoked_at set, and caches the hash as invalid.
                        _cacheService.ClearTokenValidationCache(token.token_hash);
                    }
                    _logger.LogDebug("撤销refresh token成功并清除缓存，用户：{UserId}", token.user_id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "撤销refresh token时发生错误，token ID: {TokenId}", id);
            throw;
        }
    }

    /// <summary>
    /// 获取用户的所有活跃refresh token，优先从缓存获取
    /// </summary>
    public async Task<IEnumerable<sys_refresh_token>> GetActiveByUserAsync(Guid userId, CancellationToken ct = default)
    {
        try
        {
            // 首先检查缓存
            var cachedTokens = _cacheService.GetCachedUserTokens(userId);
            if (cachedTokens != null)
            {
                var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
                var validTokens = cachedTokens.Where(t => 
                    !t.revoked_at.HasValue && 
                    t.expires_at > now).ToList();
                
                // If every cached token has since expired or been revoked, or the cached list was
                // empty, the database is queried again rather than returning an empty result.
                if (validTokens.Any())
                {
                    _logger.LogDebug("从缓存获取用户活跃token，用户：{UserId}，数量：{Count}", 
                        userId, validTokens.Count);
                    return validTokens;
                }
            }

            // 缓存未命中或无有效token，从数据库获取
            var tokens = await _baseRepository.GetActiveByUserAsync(userId, ct);

            // 更新缓存
            var tokenList = tokens.ToList();
            // An empty list is cached too, but the empty-result check above still sends later
            // calls to the database.
            _cacheService.CacheUserTokens(userId, tokenList);

            _logger.LogDebug("从数据库获取用户活跃token并缓存，用户：{UserId}，数量：{Count}", 
                userId, tokenList.Count);

            return tokenList;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取用户活跃token时发生错误，用户ID: {UserId}", userId);
            throw;
        }
    }

    /// <summary>
    /// 撤销用户的所有refresh token并清除缓存
    /// </summary>
    public async Task RevokeAllByUserAsync(Guid userId, DateTime revokedAtUtc, CancellationToken ct = default)
    {
        try
        {
            // Ensure DateTime has Unspecified Kind
            var safeRevokedAt = DateTime.SpecifyKind(revokedAtUtc, DateTimeKind.Unspecified);
            
            // Per-hash validity entries are not cleared here; a cached valid entry still leads
            // GetByHashAsync to the database, which returns the revoked row and recaches the hash
            // as invalid.
            await _baseRepository.RevokeAllByUserAsync(userId, safeRevokedAt, ct);

            // 清除用户的所有相关缓存
            _cacheService.ClearUserCache(userId);

            _logger.LogDebug("批量撤销用户所有refresh token并清除缓存：{UserId}", userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量撤销用户token时发生错误，用户ID: {UserId}", userId);
            throw;
        }
    }
}
