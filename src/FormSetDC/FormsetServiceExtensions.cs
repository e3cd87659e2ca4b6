using Microsoft.Extensions.DependencyInjection;
using Bio.Services;
using Bio.Core.Services;
using Bio.Core.FormSetDC.Actions;
using Bio.Core.FormSetDC.V2.Internal;

namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// Service registration extensions for FormSet services
    /// </summary>
    public static class FormsetServiceExtensions
    {
        /// <summary>
        /// Register FormSet services with the dependency injection container
        /// </summary>
        /// <param name="services">Service collection</param>
        /// <returns>Service collection for chaining</returns>
        public static IServiceCollection AddFormsetServices(this IServiceCollection services)
        {
            // Register memory cache for static data service
            services.AddMemoryCache();
            services.AddSingleton<IStaticDataService, StaticDataService>();

            // Target wide tables: created or extended at start, then read and written by the services below
            services.AddSingleton<ITargetSchemaService, TargetSchemaService>();
            services.AddSingleton<ITargetDataService, TargetDataService>();
            services.AddSingleton<ITargetMetadataService, TargetMetadataService>();
            services.AddHostedService<TargetSchemaHostedService>();

            // Register DataBox services as scoped (per request)
            services.AddScoped<IFormsetDelegateService, FormsetDelegateService>();
            // Scoped services get one instance per scope. Resolve them inside a scope, since an
            // instance taken from the root provider lives as long as the root.
            services.AddScoped<IFormsetDataboxService, FormsetDataboxService>();
            services.AddScoped<IFormsetLinkerRuleExecutor, FormsetLinkerRuleExecutor>();

            // Register static data service as singleton to maintain cache across requests
            services.AddSingleton<IFormsetStaticDataService, FormsetStaticDataService>();

            // Register event filtering and batch processing services
            services.AddScoped<IFormsetEventFilterService, FormsetEventFilterService>();
            services.AddScoped<IFormsetBatchReaderService, FormsetBatchReaderService>();
            services.AddScoped<IFormsetStructureExportService, FormsetStructureExportService>();
            services.AddScoped<IFormsetStructureImportService, FormsetStructureImportService>();
            // Health gadget services (C# script execution)
            services.AddScoped<IHealthGadgetsService, HealthGadgetsService>();
            // Singleton, like the static data service, so all scopes share one compiler. Anything
            // its constructor takes must be singleton or transient, because a scoped dependency
            // would be held for the application's lifetime.
            services.AddSingleton<IScriptCompiler, RoslynScriptCompiler>();

            // Register export/import services
            services.AddScoped<IFormsetExportService, FormsetExportService>();
            services.AddScoped<IFormsetImportService, FormsetImportService>();

            // Register patient basic info services
            services.AddScoped<IPatientBasicInfoFieldService, PatientBasicInfoFieldService>();

            // Register service factory
            services.AddScoped<FormSetServiceFactory>();

            // Calling this method twice adds every service registration again. Single resolution
            // then takes the last one, and IEnumerable resolution returns both.
            return services;
        }
    }
}
