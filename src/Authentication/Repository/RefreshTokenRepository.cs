/*
 * Reads and writes sys_refresh_token rows through Entity Framework Core, with each method creating
 * and disposing its own context from the factory, so no tracked state is shared between calls.
 * Times that are written or compared get DateTimeKind.Unspecified and hold UTC wall-clock values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Bio.Core.Authentication.IRepository;

namespace Bio.Core.Authentication.Repository;

public class RefreshTokenRepository : IRefreshTokenRepository
{
    private readonly IDbContextFactory<CubeDbContext> _dbFactory;

    public RefreshTokenRepository(IDbContextFactory<CubeDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task AddAsync(sys_refresh_token token, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // This changes the caller's entity: after the call, its expires_at has Unspecified kind
        // with the same ticks.
        token.expires_at = DateTime.SpecifyKind(token.expires_at, DateTimeKind.Unspecified);
        db.sys_refresh_token.Add(token);
        await db.SaveChangesAsync(ct);
    }

    public async Task<sys_refresh_token?> GetByHashAsync(string tokenHash, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.sys_refresh_token.FirstOrDefaultAsync(r => r.token_hash == tokenHash, ct);
    }

    public async Task RevokeAsync(Guid id, DateTime revokedAt, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var token = await db.sys_refresh_token.FindAsync(new object[] { id }, ct);
        // An unknown id is a silent no-op: nothing is saved and no error is raised.
        if (token != null)
        {
            token.revoked_at = DateTime.SpecifyKind(revokedAt, DateTimeKind.Unspecified);
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task<IEnumerable<sys_refresh_token>> GetActiveByUserAsync(Guid userId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
        // A row whose expires_at equals now exactly is excluded, because the comparison is strict.
        return await db.sys_refresh_token
            .Where(r => r.user_id == userId && r.revoked_at == null && r.expires_at > now)
            .ToListAsync(ct);
    }

    public async Task RevokeAllByUserAsync(Guid userId, DateTime revokedAtUtc, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        
        // Ensure DateTime has Unspecified Kind
        var safeRevokedAt = DateTime.SpecifyKind(revokedAtUtc, DateTimeKind.Unspecified);
        
        // Runs as one bulk UPDATE without loading rows or calling SaveChangesAsync; only rows that
        // are not yet revoked are changed, so earlier revocation times are kept.
        await db.sys_refresh_token
            .Where(r => r.user_id == userId && r.revoked_at == null)
            .ExecuteUpdateAsync(setters => setters.SetProperty(r => r.revoked_at, safeRevokedAt), ct);
    }
}
