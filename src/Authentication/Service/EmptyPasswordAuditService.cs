/*
 * Startup self-check that, unless turned off in configuration, finds user accounts whose password
 * is null or empty and logs them. StartAsync runs one query on a fresh context from the factory
 * and disposes it afterwards, and StopAsync has nothing to undo.
 */
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Bio.Core.Authentication.Service;

public class EmptyPasswordAuditService : IHostedService
{
    private readonly IDbContextFactory<CubeDbContext> _dbFactory;
    private readonly ILogger<EmptyPasswordAuditService> _logger;
    private readonly IConfiguration _configuration;

    public EmptyPasswordAuditService(
        IDbContextFactory<CubeDbContext> dbFactory,
        ILogger<EmptyPasswordAuditService> logger,
        IConfiguration configuration)
    {
        _dbFactory = dbFactory;
        _logger = logger;
        _configuration = configuration;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A missing key counts as enabled because the default passed here is true, so only an
        // explicit false skips the check.
        if (!_configuration.GetValue<bool>("Authentication:Security:EmptyPasswordAuditEnabled", true))
        {
            return;
        }

        // Any failure is logged and swallowed, including cancellation during startup, so the host
        // keeps starting.
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            // Only account names are selected, and both null and empty-string passwords match.
            var emptyPasswordAccounts = await db.sys_user
                .Where(u => u.password == null || u.password == "")
                .Select(u => u.account)
                .ToListAsync(cancellationToken);

            if (emptyPasswordAccounts.Count > 0)
            {
                _logger.LogWarning(
                    "空口令自检：发现 {Count} 个空口令账号，请尽快处理：{Accounts}",
                    emptyPasswordAccounts.Count,
                    string.Join(", ", emptyPasswordAccounts));
            }
            else
            {
                _logger.LogInformation("空口令自检：未发现空口令账号");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "空口令自检执行失败");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
