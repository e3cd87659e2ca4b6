/*
 * Tests refresh token storage, the token cache, password hashing, credential stamps and the
 * empty-password audit that runs at host start. Each test builds its own TestHost and resolves the
 * repository or cache from it. The tests check how repository calls fill and evict cache entries.
 */
using System.Security.Claims;
using Bio.Core.Authentication;
using Bio.Core.Authentication.Extension;
using Bio.Core.Authentication.IRepository;
using Bio.Core.Authentication.Service;
using Bio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

public class AuthenticationTests
{
    [Fact]
    public async Task Refresh_tokens_are_added_found_listed_and_revoked_through_the_cache()
    {
        await using var host = await TestHost.CreateAsync();
        var repo = host.Services.GetRequiredService<IRefreshTokenRepository>();
        var cache = host.Services.GetRequiredService<TokenCacheService>();
        var user = Guid.NewGuid();
        var a = new sys_refresh_token { id = Guid.NewGuid(), user_id = user, token_hash = "hash-a", expires_at = DateTime.UtcNow.AddDays(1) };
        var b = new sys_refresh_token { id = Guid.NewGuid(), user_id = user, token_hash = "hash-b", expires_at = DateTime.UtcNow.AddDays(1) };
        await repo.AddAsync(a);
        await repo.AddAsync(b);
        // The expired token is stored but must not appear among the user's active tokens.
        await repo.AddAsync(new sys_refresh_token { id = Guid.NewGuid(), user_id = user, token_hash = "hash-old", expires_at = DateTime.UtcNow.AddDays(-1) });

        Assert.Equal(a.id, (await repo.GetByHashAsync("hash-a"))!.id);
        // The earlier hash lookup has already placed a valid entry in the validation cache.
        Assert.True(cache.GetCachedTokenValidation("hash-a")!.IsValid);
        Assert.Equal(new[] { a.id, b.id }.OrderBy(x => x), (await repo.GetActiveByUserAsync(user)).Select(t => t.id).OrderBy(x => x));
        Assert.Equal(2, cache.GetCachedUserTokens(user)!.Count());

        // An unknown hash is cached as invalid, and the cache answers the next look-up without the database.
        Assert.Null(await repo.GetByHashAsync("hash-x"));
        await using (var db = host.CreateDbContext())
        {
            // Writing straight through a DbContext bypasses the repository, so the cached invalid
            // entry is not cleared and the next lookup still returns null.
            db.sys_refresh_token.Add(new sys_refresh_token { id = Guid.NewGuid(), user_id = user, token_hash = "hash-x", expires_at = DateTime.Now.AddDays(1) });
            await db.SaveChangesAsync();
        }
        Assert.Null(await repo.GetByHashAsync("hash-x"));

        // Revoking evicts the token's validation entry and the user's token list. The next lookup
        // re-reads the database and caches the token as invalid.
        await repo.RevokeAsync(a.id, DateTime.UtcNow);
        Assert.Null(cache.GetCachedTokenValidation("hash-a"));
        Assert.Null(cache.GetCachedUserTokens(user));
        Assert.NotNull((await repo.GetByHashAsync("hash-a"))!.revoked_at);
        Assert.False(cache.GetCachedTokenValidation("hash-a")!.IsValid);
        // The directly inserted token now shows as active, because the user's list was evicted and
        // is read again from the database.
        Assert.Equal(new[] { "hash-b", "hash-x" }, (await repo.GetActiveByUserAsync(user)).Select(t => t.token_hash).OrderBy(x => x));

        await repo.RevokeAllByUserAsync(user, DateTime.UtcNow);
        Assert.Empty(await repo.GetActiveByUserAsync(user));
    }

    [Fact]
    public async Task Token_cache_holds_and_clears_tokens_validations_and_user_status()
    {
        await using var host = await TestHost.CreateAsync();
        var cache = host.Services.GetRequiredService<TokenCacheService>();
        var (u1, u2, u3) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        foreach (var u in new[] { u1, u2, u3 })
        {
            cache.CacheUserTokens(u, new[] { new sys_refresh_token { user_id = u, token_hash = "t" + u } });
            cache.CacheUserStatus(u, true);
        }
        // Validation entries are keyed by hash and kept apart from per-user entries. The second
        // entry has no user id and is invalid.
        cache.CacheTokenValidation("h1", true, u1);
        cache.CacheTokenValidation("h2", false);

        Assert.Equal("t" + u1, cache.GetCachedUserTokens(u1)!.Single().token_hash);
        Assert.True(cache.GetCachedUserStatus(u1)!.IsActive);
        Assert.Equal(u1, cache.GetCachedTokenValidation("h1")!.UserId);
        Assert.False(cache.GetCachedTokenValidation("h2")!.IsValid);

        // Clearing a user removes their tokens and status but not validation entries tied to that
        // user.
        cache.ClearUserCache(u1);
        Assert.Null(cache.GetCachedUserTokens(u1));
        Assert.Null(cache.GetCachedUserStatus(u1));
        Assert.NotNull(cache.GetCachedTokenValidation("h1"));
        Assert.NotNull(cache.GetCachedUserTokens(u2));

        cache.ClearMultipleUserCache(new[] { u2, u3 });
        Assert.Null(cache.GetCachedUserTokens(u2));
        Assert.Null(cache.GetCachedUserStatus(u3));

        cache.ClearTokenValidationCache("h1");
        Assert.Null(cache.GetCachedTokenValidation("h1"));
        Assert.NotNull(cache.GetCachedTokenValidation("h2"));

        var stats = cache.GetCacheStats();
        Assert.Equal((5, 2), (stats.DefaultExpirationMinutes, stats.UserStatusExpirationMinutes));
    }

    [Fact]
    public void Password_hash_and_credential_stamp_decide_whether_a_session_is_current()
    {
        // Hashing is deterministic and gives a fixed 32-character lowercase hex string. An empty
        // password hashes to the empty string, not to a digest.
        Assert.Equal("e14fcd72fc01736928c70c08a0328de5", PasswordHashHelper.Hash("123456"));
        Assert.Equal("", PasswordHashHelper.Hash(""));

        var changed = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        ClaimsPrincipal Principal(params Claim[] claims) => new(new ClaimsIdentity(claims));

        Assert.Equal("none", AccountCredentialSession.Stamp(null));
        var stamped = Principal(new Claim(AccountCredentialSession.ClaimType, AccountCredentialSession.Stamp(changed)));
        // The stamp matches a change time whose Kind is Unspecified, so the comparison ignores
        // Kind. One second later it no longer matches, and a null change time makes a stamped
        // session stale.
        Assert.True(AccountCredentialSession.IsCurrent(stamped, DateTime.SpecifyKind(changed, DateTimeKind.Unspecified)));
        Assert.False(AccountCredentialSession.IsCurrent(stamped, changed.AddSeconds(1)));
        Assert.False(AccountCredentialSession.IsCurrent(stamped, null));

        // With no stamp claim, the login_time claim decides: a login before the change is stale,
        // one after it is current. With no change time, any login is current.
        var before = Principal(new Claim("login_time", changed.AddMinutes(-1).ToString("O")));
        var after = Principal(new Claim("login_time", changed.AddMinutes(1).ToString("O")));
        Assert.False(AccountCredentialSession.IsCurrent(before, changed));
        Assert.True(AccountCredentialSession.IsCurrent(after, changed));
        Assert.True(AccountCredentialSession.IsCurrent(before, null));
    }

    [Fact]
    public async Task Empty_password_audit_logs_empty_accounts_at_start_unless_disabled()
    {
        // The same scenario runs with the audit on by default, then switched off through
        // configuration, each pass on a fresh host.
        foreach (var enabled in new[] { true, false })
        {
            await using var host = await TestHost.CreateAsync(enabled ? null : new() { ["Authentication:Security:EmptyPasswordAuditEnabled"] = "false" });
            await using (var db = host.CreateDbContext())
            {
                db.sys_user.AddRange(
                    new sys_user { id = Guid.NewGuid(), account = "alice", password = "" },
                    new sys_user { id = Guid.NewGuid(), account = "bob", password = null },
                    new sys_user { id = Guid.NewGuid(), account = "carol", password = PasswordHashHelper.Hash("x") });
                await db.SaveChangesAsync();
            }

            // Users are seeded before the host starts, because the audit runs during start-up.
            await host.Host.StartAsync();

            var audit = host.Logs.Where(l => l.Contains("空口令自检")).ToList();
            if (enabled)
            {
                // With the audit on, exactly one warning line names both accounts with an empty or
                // null password and leaves out the account with a real hash.
                var line = Assert.Single(audit);
                Assert.StartsWith("Warning:", line);
                Assert.Contains("alice", line);
                Assert.Contains("bob", line);
                Assert.DoesNotContain("carol", line);
            }
            else
            {
                Assert.Empty(audit);
            }
        }
    }
}
