/*
 * Builds a generic host rooted at the app's base directory and registers the library services. It
 * then creates the schema and preloads static data before running.
 */
using Bio.Core.Example;
using Bio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddBioCore(builder.Configuration);

using var host = builder.Build();
await ExampleHost.EnsureSchemaAsync(host.Services);
await host.Services.GetRequiredService<IStaticDataService>().PreloadAllDataAsync();
await host.RunAsync();
