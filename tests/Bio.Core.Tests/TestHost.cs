/*
 * Gives each test its own PostgreSQL database with the example host's registrations on it.
 * CreateAsync reads the base connection string and creates a uniquely named database from the
 * postgres database. It points DefaultConnection there, builds the host without starting it and
 * ensures the schema. Tests start the host themselves when they need its startup work.
 * DisposeAsync stops the host, clears pools and drops the database, and log lines at Information
 * and above collect in Logs.
 */
using Bio.Core.Example;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Bio.Core.Tests;

/// <summary>
/// The example host's registrations on a database of its own, created for one test and dropped after it.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private readonly string _adminConnectionString;
    private readonly string _database;

    public IHost Host { get; }
    public IServiceProvider Services => Host.Services;
    public string ConnectionString { get; }
    public List<string> Logs { get; }

    private TestHost(IHost host, List<string> logs, string adminConnectionString, string database, string connectionString)
    {
        Host = host;
        Logs = logs;
        _adminConnectionString = adminConnectionString;
        _database = database;
        ConnectionString = connectionString;
    }

    /// <summary>
    /// Caller settings are applied, but DefaultConnection is always replaced by the new database's
    /// connection string.
    /// </summary>
    public static async Task<TestHost> CreateAsync(Dictionary<string, string?>? settings = null)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = "Test"
        });
        var baseConnection = new NpgsqlConnectionStringBuilder(builder.Configuration.GetConnectionString("DefaultConnection"));
        var database = "bio_test_" + Guid.NewGuid().ToString("N");
        // CREATE and DROP run from the postgres database, since a database cannot be dropped while
        // connected to it; pooling is off so this connection is not kept.
        var admin = new NpgsqlConnectionStringBuilder(baseConnection.ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString;
        var connectionString = new NpgsqlConnectionStringBuilder(baseConnection.ConnectionString) { Database = database }.ConnectionString;
        await using (var conn = new NpgsqlConnection(admin))
        {
            await conn.OpenAsync();
            // The name is bio_test_ plus 32 hex digits, so quoting it as an identifier keeps it
            // intact.
            await using var cmd = new NpgsqlCommand($"CREATE DATABASE \"{database}\"", conn);
            await cmd.ExecuteNonQueryAsync();
        }

        var all = new Dictionary<string, string?>(settings ?? new()) { ["ConnectionStrings:DefaultConnection"] = connectionString };
        // Added after the builder's own sources, so these values take precedence over appsettings.
        builder.Configuration.AddInMemoryCollection(all);
        builder.Services.AddBioCore(builder.Configuration);
        var logs = new List<string>();
        builder.Logging.AddProvider(new ListLoggerProvider(logs));

        var host = builder.Build();
        var testHost = new TestHost(host, logs, admin, database, connectionString);
        // The schema exists before returning, so tests can seed through CreateDbContext right
        // away.
        await ExampleHost.EnsureSchemaAsync(host.Services);
        return testHost;
    }

    public CubeDbContext CreateDbContext() => Services.GetRequiredService<IDbContextFactory<CubeDbContext>>().CreateDbContext();

    public async Task<List<string>> QueryStringsAsync(string sql)
    {
        var result = new List<string>();
        await using var conn = new NpgsqlConnection(ConnectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.IsDBNull(0) ? "" : Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!);
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        // A cancellation while stopping is ignored, so the database is still dropped.
        try { await Host.StopAsync(); } catch (OperationCanceledException) { }
        Host.Dispose();
        // Pooled connections to the test database would keep it in use; they are cleared before
        // DROP, and FORCE ends any others.
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(_adminConnectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// One object serves as the provider and as the logger for every category, so log lines carry
    /// no category.
    /// </summary>
    private sealed class ListLoggerProvider(List<string> logs) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public void Dispose() { }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Locked because several threads may log into the shared list at once.
            lock (logs) logs.Add($"{logLevel}: {formatter(state, exception)}");
        }
    }
}
