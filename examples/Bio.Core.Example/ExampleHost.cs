using Bio.Core.Authentication.IRepository;
using Bio.Core.Authentication.Repository;
using Bio.Core.Authentication.Service;
using Bio.Core.FormSetDC;
using Bio.Core.Example.Stubs;
using Bio.Core.Permission;
using Bio.Core.Services;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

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

        services.AddMemoryCache();
        services.AddSingleton<TokenCacheService>();
        services.AddSingleton<RefreshTokenRepository>();
        services.AddSingleton<IRefreshTokenRepository, CachedRefreshTokenRepository>();
        services.AddHostedService<EmptyPasswordAuditService>();

        services.AddScopedPermissionService();

        // The data-entry engine with its target tables, batch reads, filters, export and import
        services.AddFormsetServices();

        // Form designer: cards and questions, card export and import (the structure templates come with AddFormsetServices)
        services.AddScoped<IJSRuntime, FileDownloadJsRuntime>();
        services.AddScoped<ICardService, Bio.Core.FormSetDC.CardService>();
        services.AddScoped<IBasicCardService, BasicCardService>();
        services.AddScoped<Bio.Core.Services.CardImportService>();
        services.AddScoped<CardExportService>();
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
