using Bio.Models;

namespace Bio.Core.Authentication.IRepository;

/// <summary>
/// Implemented by both the plain store and the caching decorator, so callers can take either one.
/// </summary>
public interface IRefreshTokenRepository
{
    Task AddAsync(sys_refresh_token token, CancellationToken ct = default);
    Task<sys_refresh_token?> GetByHashAsync(string tokenHash, CancellationToken ct = default);
    /// <summary>
    /// The revocation time is stored with its DateTime kind set to Unspecified, as in
    /// RevokeAllByUserAsync.
    /// </summary>
    Task RevokeAsync(Guid id, DateTime revokedAt, CancellationToken ct = default);
    Task<IEnumerable<sys_refresh_token>> GetActiveByUserAsync(Guid userId, CancellationToken ct = default);
    Task RevokeAllByUserAsync(Guid userId, DateTime revokedAtUtc, CancellationToken ct = default);
}
