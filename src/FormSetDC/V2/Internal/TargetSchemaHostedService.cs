/*
 * At startup, reads the valid leaf tables and their columns straight from the definition tables
 * over Npgsql. It passes them to ITargetSchemaService.EnsureTablesAsync, which reports created
 * tables, added columns and errors, and then warms the ITargetMetadataService cache. If no table
 * with columns is found, the schema pass is skipped but the cache is still warmed. Any exception
 * is logged and swallowed, so the host keeps starting, and the cache may then remain unloaded.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Bio.Core.FormSetDC.V2.Internal;

/// <summary>
/// Target schema 启动验证服务
/// 启动时检查固定 target schema 中的表和列是否存在
/// 如果不存在则自动创建/补齐
/// </summary>
public class TargetSchemaHostedService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<TargetSchemaHostedService> _logger;
    private readonly string _connectionString;

    public TargetSchemaHostedService(
        IServiceProvider serviceProvider,
        IConfiguration configuration,
        ILogger<TargetSchemaHostedService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        // A missing connection string fails construction of the service, before StartAsync runs.
        _connectionString = configuration.GetConnectionString("DefaultConnection") 
            ?? throw new InvalidOperationException("未找到数据库连接字符串 'DefaultConnection'");
    }

    /// <summary>
    /// 启动时执行 target schema 验证和补齐
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("开始验证 target schema 结构...");

        try
        {
            // 从元数据表读取表列定义
            var tableColumnDefinitions = await GetAllTableColumnDefinitionsAsync(cancellationToken);
            
            // With no usable tables the schema pass is skipped, but the cache is still warmed so
            // metadata lookups do not throw.
            if (tableColumnDefinitions.Count == 0)
            {
                _logger.LogWarning("未找到任何表定义，跳过 target schema 验证");
                // Resolved from the root provider because no scope has been created on this path.
                await _serviceProvider.GetRequiredService<ITargetMetadataService>().RefreshCacheAsync();
                return;
            }

            // One scope supplies both the schema service and the metadata service used below.
            using var scope = _serviceProvider.CreateScope();
            var schemaService = scope.ServiceProvider.GetRequiredService<ITargetSchemaService>();

            // Only the value type changes to a read-only view. The new outer dictionary uses the
            // default case-sensitive comparer, while the inner column dictionaries keep their
            // ignore-case comparer.
            var tableDefinitions = tableColumnDefinitions.ToDictionary(
                kvp => kvp.Key,
                kvp => (IReadOnlyDictionary<string, string>)kvp.Value);

            var result = await schemaService.EnsureTablesAsync(tableDefinitions, cancellationToken);

            if (result.TablesCreated > 0 || result.ColumnsAdded > 0)
            {
                _logger.LogInformation(
                    "Target schema 启动验证完成：创建 {TablesCreated} 张表，添加 {ColumnsAdded} 个列",
                    result.TablesCreated,
                    result.ColumnsAdded);
            }
            else
            {
                _logger.LogInformation("Target schema 验证完成，无需补齐");
            }

            // 输出错误信息
            foreach (var error in result.Errors)
            {
                // Reported errors are only logged, and the cache warm-up below still runs.
                _logger.LogError("Target schema 补齐错误：{Error}", error);
            }
            
            // 预热 target 元数据缓存
            var metadataService = scope.ServiceProvider.GetRequiredService<ITargetMetadataService>();
            await metadataService.RefreshCacheAsync();
            _logger.LogInformation("Target metadata 缓存预热完成");
        }
        catch (Exception ex)
        {
            // If this is reached before the refresh, the metadata getters keep throwing
            // InvalidOperationException until RefreshCacheAsync succeeds.
            _logger.LogError(ex, "Target schema 启动验证失败");
            // 不阻止应用启动，让运行时再处理
        }
    }

    /// <summary>
    /// 停止服务
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// 从数据库一次性加载所有表及其列定义
    /// 只收集多维物理表（node_type = 'Table' 且不是任何节点的 parent_node_id）
    /// </summary>
    private async Task<Dictionary<string, Dictionary<string, string>>> GetAllTableColumnDefinitionsAsync(CancellationToken cancellationToken)
    {
        // Keyed by table unique_name, ignoring case; the values map column unique_name to data
        // type.
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        // 第一步：获取所有多维物理表（过滤掉视图层节点）
        var tableIds = new Dictionary<Guid, string>(); // table_id -> unique_name
        
        // A table qualifies only if it is valid, has node_type 'Table', and no valid row names it
        // as parent_node_id. For example, if table A has a valid child row whose parent_node_id is
        // A, then A is excluded.
        await using var tableCmd = new NpgsqlCommand(@"
            WITH all_tables AS (
                SELECT id, unique_name, display_name, node_type, parent_node_id
                FROM public.table_definition
                WHERE is_valid = true
            ),
            parent_ids AS (
                SELECT DISTINCT parent_node_id
                FROM all_tables
                WHERE parent_node_id IS NOT NULL
            )
            SELECT t.id, t.unique_name
            FROM all_tables t
            WHERE t.node_type = 'Table'
              AND t.id NOT IN (SELECT parent_node_id FROM parent_ids WHERE parent_node_id IS NOT NULL)
            ORDER BY t.unique_name",
            conn);

        await using (var tableReader = await tableCmd.ExecuteReaderAsync(cancellationToken))
        {
            while (await tableReader.ReadAsync(cancellationToken))
            {
                var tableId = tableReader.GetGuid(0);
                var tableName = tableReader.GetString(1);
                tableIds[tableId] = tableName;
                // Two tables whose names differ only by case share one key. Both ids then resolve
                // to the last inner dictionary, and their columns merge into it.
                result[tableName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        // With no qualifying tables the column query is skipped and an empty result is returned.
        if (tableIds.Count == 0)
            return result;

        // 第二步：只取这些表的列定义
        await using var colCmd = new NpgsqlCommand(@"
            SELECT table_id, unique_name, data_type
            FROM public.column_definition
            WHERE is_valid = true
              AND table_id = ANY(@table_ids)
            ORDER BY table_id, sorted_index",
            conn);
        // The Guid array binds to the ANY(@table_ids) filter.
        colCmd.Parameters.AddWithValue("table_ids", tableIds.Keys.ToArray());

        await using (var colReader = await colCmd.ExecuteReaderAsync(cancellationToken))
        {
            while (await colReader.ReadAsync(cancellationToken))
            {
                var tableId = colReader.GetGuid(0);
                var columnName = colReader.GetString(1);
                // A null data_type is replaced with a fixed default type string.
                var dataType = colReader.IsDBNull(2) ? "文本" : colReader.GetString(2);

                if (tableIds.TryGetValue(tableId, out var tableName) &&
                    result.TryGetValue(tableName, out var columns))
                {
                    // A repeated column name, ignoring case, overwrites the earlier entry, and
                    // rows arrive by sorted_index, so the later index wins.
                    columns[columnName] = dataType;
                }
            }
        }

        // 跳过没有列定义的表
        var emptyTables = result.Where(kvp => kvp.Value.Count == 0).Select(kvp => kvp.Key).ToList();
        // The names are collected into a list first because removing keys while enumerating the
        // dictionary would throw.
        foreach (var emptyTable in emptyTables)
        {
            result.Remove(emptyTable);
            _logger.LogDebug("跳过无列定义的表: {TableName}", emptyTable);
        }

        _logger.LogInformation("从元数据加载了 {TableCount} 张表定义", result.Count);
        return result;
    }
}
