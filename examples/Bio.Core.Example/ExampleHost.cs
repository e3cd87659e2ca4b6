using Bio.Core.Authentication.IRepository;
using Bio.Core.Authentication.Repository;
using Bio.Core.Authentication.Service;
using Bio.Core.FormSetDC;
using Bio.Core.FormSetDC.Actions;
using Bio.Core.FormSetDC.V2.Internal;
using Bio.Core.Permission;
using Bio.Core.Services;
using Bio.Models;
using Bio.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Example;

/// <summary>
/// The web application's part: registers the library's services the way the application hosts them.
/// </summary>
public static class ExampleHost
{
    public static IServiceCollection AddBioCore(this IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        services.AddDbContextFactory<CubeDbContext>(options => options.UseNpgsql(connectionString));
        services.AddScoped(sp => sp.GetRequiredService<IDbContextFactory<CubeDbContext>>().CreateDbContext());

        services.AddSingleton<ITargetSchemaService, TargetSchemaService>();
        services.AddSingleton<ITargetDataService, TargetDataService>();
        services.AddSingleton<ITargetMetadataService, TargetMetadataService>();
        services.AddHostedService<TargetSchemaHostedService>();

        services.AddMemoryCache();
        services.AddSingleton<TokenCacheService>();
        services.AddSingleton<RefreshTokenRepository>();
        services.AddSingleton<IRefreshTokenRepository, CachedRefreshTokenRepository>();
        services.AddHostedService<EmptyPasswordAuditService>();

        services.AddScopedPermissionService();

        // The data-entry engine, as AddFormsetServices registers it
        services.AddSingleton<IStaticDataService, StaticDataService>();
        services.AddScoped<IFormsetDelegateService, FormsetDelegateService>();
        services.AddScoped<IFormsetDataboxService, FormsetDataboxService>();
        services.AddScoped<IFormsetLinkerRuleExecutor, FormsetLinkerRuleExecutor>();
        services.AddSingleton<IFormsetStaticDataService, FormsetStaticDataService>();
        services.AddSingleton<IScriptCompiler, RoslynScriptCompiler>();
        services.AddScoped<IPatientBasicInfoFieldService, PatientBasicInfoFieldService>();
        services.AddScoped<IHealthGadgetsService, HealthGadgetsService>();
        services.AddScoped<FormSetServiceFactory>();
        return services;
    }

    /// <summary>
    /// Creates the tables of the model (schema "form" and public) and the schema "target" of the wide tables.
    /// </summary>
    public static async Task EnsureSchemaAsync(IServiceProvider services)
    {
        await using var db = await services.GetRequiredService<IDbContextFactory<CubeDbContext>>().CreateDbContextAsync();
        await db.Database.EnsureCreatedAsync();
        await db.Database.ExecuteSqlRawAsync("CREATE SCHEMA IF NOT EXISTS target");
    }
}
