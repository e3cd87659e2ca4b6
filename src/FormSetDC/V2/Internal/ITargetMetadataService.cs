namespace Bio.Core.FormSetDC.V2.Internal;

/// <summary>
/// 目标数据 schema 元数据缓存服务接口。
/// 从数据库动态加载目标表/字段映射。
/// </summary>
public interface ITargetMetadataService
{
    /// <summary>
    /// 从数据库加载所有表/字段映射到内存缓存。
    /// </summary>
    Task RefreshCacheAsync();

    /// <summary>
    /// 根据表 ID 获取表名。
    /// </summary>
    string GetTableName(Guid tableId);

    /// <summary>
    /// 根据字段 ID 获取字段名。
    /// </summary>
    string GetColumnName(Guid columnId);

    /// <summary>
    /// 根据字段 ID 获取字段类型。
    /// </summary>
    string GetColumnDataType(Guid columnId);

    /// <summary>
    /// 根据字段 ID 获取所属表 ID。
    /// </summary>
    Guid? GetColumnTableId(Guid columnId);

    /// <summary>
    /// 获取表的所有字段映射。
    /// </summary>
    IReadOnlyList<ColumnMetadata> GetTableColumns(Guid tableId);

    /// <summary>
    /// 获取所有表映射。
    /// </summary>
    IReadOnlyList<TableMetadata> GetAllTables();

    /// <summary>
    /// 判断缓存是否已加载。
    /// </summary>
    bool IsLoaded { get; }
}
