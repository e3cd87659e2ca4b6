/*
 * Holds an in-memory copy of the valid table and column definitions, keyed by id, and answers
 * name, data-type and column-list lookups from it. RefreshCacheAsync, which the hosted service
 * calls at startup, is the only way to fill it. It runs LoadMetadataAsync under a one-slot
 * semaphore, builds new dictionaries and then assigns them to the fields. Every getter throws
 * until one load has finished, and after that it returns null or an empty list for an unknown id.
 */
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.V2.Internal;

/// <summary>
/// Target Schema 元数据服务实现 - 单例内存缓存
/// 
/// 设计原则：
/// 1. 预加载：启动时一次性加载所有表/列定义
/// 2. 按物理列 ID 查询
/// 3. 缓存命名：GetColumnName 返回 unique_name（用于 target 物理列名）
/// </summary>
public class TargetMetadataService : ITargetMetadataService
{
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    private readonly ILogger<TargetMetadataService> _logger;
    
    // 内存缓存（单例生命周期）
    private Dictionary<Guid, TableMetadata> _tableCache = new();
    private Dictionary<Guid, ColumnMetadata> _columnCache = new();
    /// <summary>
    /// Per-table column lists, each sorted by SortedIndex; a table with no valid columns has no
    /// entry here.
    /// </summary>
    private Dictionary<Guid, List<ColumnMetadata>> _tableColumnsCache = new();
    
    // 缓存加载状态
    private volatile bool _isLoaded = false;
    /// <summary>
    /// Allows one slot, so concurrent refreshes run one at a time instead of loading in parallel.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    public bool IsLoaded => _isLoaded;

    public TargetMetadataService(
        IDbContextFactory<CubeDbContext> contextFactory,
        ILogger<TargetMetadataService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public string? GetTableName(Guid tableId)
    {
        // Unknown ids return null rather than throwing; only an unloaded cache throws.
        EnsureLoaded();
        return _tableCache.TryGetValue(tableId, out var table) ? table.UniqueName : null;
    }

    public string? GetColumnName(Guid columnId)
    {
        EnsureLoaded();
        return _columnCache.TryGetValue(columnId, out var column) ? column.UniqueName : null;
    }

    public string? GetColumnDataType(Guid columnId)
    {
        EnsureLoaded();
        return _columnCache.TryGetValue(columnId, out var column) ? column.DataType : null;
    }

    public Guid? GetColumnTableId(Guid columnId)
    {
        EnsureLoaded();
        return _columnCache.TryGetValue(columnId, out var column) ? column.TableId : null;
    }

    public IReadOnlyList<ColumnMetadata> GetTableColumns(Guid tableId)
    {
        EnsureLoaded();
        // The caller gets a read-only wrapper over the cached list rather than a copy.
        return _tableColumnsCache.TryGetValue(tableId, out var columns) 
            ? columns.AsReadOnly() 
            : Array.Empty<ColumnMetadata>();
    }

    public IReadOnlyList<TableMetadata> GetAllTables()
    {
        EnsureLoaded();
        // Copies the values into a new list so the result is not tied to the dictionary the fields
        // point at.
        return _tableCache.Values.ToList().AsReadOnly();
    }

    public async Task RefreshCacheAsync()
    {
        await _loadLock.WaitAsync();
        try
        {
            await LoadMetadataAsync();
        }
        finally
        {
            // Released even when the load throws; in that case the previous caches and the loaded
            // flag stay as they were.
            _loadLock.Release();
        }
    }

    /// <summary>
    /// 确保缓存已加载（检查状态）
    /// </summary>
    private void EnsureLoaded()
    {
        if (!_isLoaded)
        {
            throw new InvalidOperationException("TargetMetadataService 缓存未初始化。请确保 TargetSchemaHostedService 已在启动时完成预热。");
        }
    }

    /// <summary>
    /// 加载元数据到内存（只加载表定义 table_definition + 列定义 column_definition）
    /// </summary>
    private async Task LoadMetadataAsync()
    {
        _logger.LogInformation("开始加载 Target Schema 元数据...");

        await using var context = await _contextFactory.CreateDbContextAsync();
        
        // 加载所有有效的表定义（只加载物理表，过滤掉 View/Root 等非表节点）
        var tables = await context.table_definition
            .Where(t => t.is_valid && t.node_type == "Table")
            .Select(t => new TableMetadata(t.id, t.unique_name, t.display_name, t.is_valid))
            .ToListAsync();
        
        // ToDictionary throws on a duplicate id, which aborts the load before any field is
        // replaced.
        var tableDict = tables.ToDictionary(t => t.Id);
        
        _logger.LogInformation("加载了 {TableCount} 个物理表定义", tables.Count);

        // 只加载物理表下的列定义（过滤掉非物理表表的列）
        var tableIds = tableDict.Keys.ToHashSet();
        // Only columns of the tables just loaded are read, so every cached column's TableId is
        // also a key in _tableCache.
        var columns = await context.column_definition
            .Where(c => c.is_valid && tableIds.Contains(c.table_id))
            .Select(c => new ColumnMetadata(
                c.id, c.table_id, c.unique_name, c.display_name, c.data_type, c.is_valid, c.sorted_index))
            .ToListAsync();
        
        var columnDict = columns.ToDictionary(c => c.Id);
        var tableColumnsDict = columns
            .GroupBy(c => c.TableId)
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.SortedIndex).ToList());
        
        _logger.LogInformation("加载了 {ColumnCount} 个列定义", columns.Count);

        // 更新内存缓存（原子交换）
        _tableCache = tableDict;
        _columnCache = columnDict;
        _tableColumnsCache = tableColumnsDict;

        // Set only after all three fields are assigned, so the first successful load is what stops
        // the getters throwing.
        _isLoaded = true;
        _logger.LogInformation("Target Schema 元数据加载完成");
    }
}
