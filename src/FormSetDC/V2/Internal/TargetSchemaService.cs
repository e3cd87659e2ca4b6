/*
 * Creates or extends wide tables in the fixed "target" PostgreSQL schema from a map of table name
 * to column name and business type. EnsureTablesAsync reads the existing base tables and all
 * column names once, then checks each table's identifiers. A new table gets one CREATE script with
 * fixed columns, mapped dynamic columns, a primary key and indexes. An existing table gets one
 * ALTER TABLE ADD COLUMN IF NOT EXISTS per fixed or dynamic column absent from the snapshot. A
 * failing table is recorded as error text and the loop moves on; cancellation ends the loop and
 * returns the counts so far.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Bio.Core.FormSetDC.V2.Internal;

/// <summary>
/// 目标库 Schema 自动建表服务
/// 负责在目标数据库的 target Schema 下自动创建/补齐宽表
/// </summary>
public class TargetSchemaService : ITargetSchemaService
{
    /// <summary>
    /// Read from "DefaultConnection"; only the overload without a connection argument opens a
    /// connection from it.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<TargetSchemaService> _logger;
    /// <summary>
    /// Bound as a parameter in both catalog queries and quoted into every DDL statement, so all
    /// reads and changes stay inside this one schema.
    /// </summary>
    private const string TargetSchema = "target";

    /// <summary>
    /// 业务数据类型 → PostgreSQL 数据类型映射
    /// </summary>
    private static readonly Dictionary<string, string> DataTypeMapping = new(StringComparer.OrdinalIgnoreCase)
    {
        ["选择"] = "text[]",
        ["文本"] = "text",
        ["日期"] = "timestamp",
        ["数值"] = "numeric(12,4)",
        ["布尔"] = "boolean",
        ["文件"] = "text[]",
    };

    /// <summary>
    /// 所有宽表固定包含的列（列名 → (类型, 默认值或约束)）
    /// </summary>
    private static readonly Dictionary<string, (string Type, string? Extra)> FixedColumns = new()
    {
        ["id"] = ("uuid NOT NULL", "DEFAULT gen_random_uuid()"),
        ["parent_table_id"] = ("uuid", null),
        ["parent_table_name"] = ("text", null),
        ["patient_id"] = ("uuid", null),
        ["patient_event_id"] = ("uuid", null),
        ["card_id"] = ("uuid", null),
        ["card_sub_id"] = ("uuid", null),
        ["parent_card_sub_id"] = ("uuid", null),
        ["linked_card_sub_id"] = ("uuid", null),
        ["card_name"] = ("text", null),
        ["form_name"] = ("text", null),
        ["form_set_name"] = ("text", null),
        ["project_name"] = ("text", null),
        ["form_id"] = ("uuid", null),
        ["form_set_id"] = ("uuid", null),
        ["project_id"] = ("uuid", null),
        ["ward_name"] = ("text", null),
        ["ward_id"] = ("uuid", null),
        ["department_name"] = ("text", null),
        ["department_id"] = ("uuid", null),
        ["region_name"] = ("text", null),
        ["region_id"] = ("uuid", null),
        ["hospital_name"] = ("text", null),
        ["hospital_id"] = ("uuid", null),
        ["created_at"] = ("timestamp NOT NULL", "DEFAULT CURRENT_TIMESTAMP"),
        ["created_by"] = ("uuid", null),
        ["created_by_name"] = ("text", null),
        ["updated_at"] = ("timestamp NOT NULL", "DEFAULT CURRENT_TIMESTAMP"),
        ["updated_by"] = ("uuid", null),
        ["updated_by_name"] = ("text", null),
        ["is_valid"] = ("boolean NOT NULL", "DEFAULT true"),
    };

    /// <summary>
    /// 初始化目标库 Schema 服务
    /// </summary>
    /// <param name="configuration">应用程序配置（从中获取连接字符串）</param>
    /// <param name="logger">日志记录器</param>
    public TargetSchemaService(IConfiguration configuration, ILogger<TargetSchemaService> logger)
    {
        // A missing connection string fails when the service is constructed, not at the first
        // schema call.
        _connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("未找到数据库连接字符串 'DefaultConnection'");
        _logger = logger;
    }

    /// <summary>
    /// 确保目标表存在并包含所有需要的列（自动建表 + ALTER TABLE 补列）
    /// </summary>
    /// <param name="tableColumnDefinitions">
    /// 表名 → (列名 → 业务数据类型) 字典。
    /// 例如：`{"CTS288133_0002": {"基本信息": "文本", "生命体征": "数值"}}`
    /// </param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>Schema 变更结果</returns>
    public async Task<SchemaEnsureResult> EnsureTablesAsync(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tableColumnDefinitions,
        CancellationToken cancellationToken = default)
    {
        // This overload owns the connection and disposes it after the shared overload returns;
        // callers passing their own connection keep it open.
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);
        return await EnsureTablesAsync(conn, tableColumnDefinitions, cancellationToken);
    }

    /// <summary>
    /// 确保目标表存在并包含所有需要的列（复用外部连接，不自动释放连接）
    /// </summary>
    public async Task<SchemaEnsureResult> EnsureTablesAsync(
        NpgsqlConnection conn,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tableColumnDefinitions,
        CancellationToken cancellationToken = default)
    {
        // columnsAdded counts every column this call asked to add, fixed and dynamic together;
        // tablesCreated counts only CREATE scripts that ran without throwing.
        var tablesCreated = 0;
        var columnsAdded = 0;
        var warnings = new List<string>();
        var errors = new List<string>();

        // An empty map returns zero counts before any catalog query, although the public overload
        // has already opened its connection.
        if (tableColumnDefinitions.Count == 0)
        {
            return new SchemaEnsureResult(0, 0, warnings, errors);
        }

        // 批量查询所有表是否存在
        var existingTables = await GetExistingTablesAsync(conn, cancellationToken);
        // Both snapshots are taken once, before any DDL runs, so each table is judged against the
        // state at the start of the call.
        var existingColumnsByTable = await GetExistingColumnsByTableAsync(conn, cancellationToken);

        foreach (var (tableName, columns) in tableColumnDefinitions)
        {
            // Cancellation is only checked between tables. A cancel during a table's statements
            // throws, is caught below and recorded as an error, and then this check ends the loop.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // One bad column name rejects the whole table, valid columns included, before any SQL
            // is built from those names.
            if (!TryValidateIdentifiers(tableName, columns, out var identifierError))
            {
                errors.Add(identifierError!);
                _logger.LogWarning("跳过非法标识符的表 {TableName}: {Error}", tableName, identifierError);
                continue;
            }

            try
            {
                // The set ignores case, so an input "abc" counts as existing when the catalog
                // holds "ABC".
                var tableExists = existingTables.Contains(tableName);

                // A new table gets every fixed and dynamic column in its CREATE script, so the
                // fill-in branch below only has to handle tables that already existed.
                if (!tableExists)
                {
                    // 创建新表
                    await CreateTableAsync(conn, tableName, columns, cancellationToken);
                    tablesCreated++;
                    _logger.LogInformation(
                        "已创建表 {Schema}.{TableName}，包含 {ColumnCount} 个动态列",
                        TargetSchema, tableName, columns.Count);
                }

                // 已存在的表补齐缺失的固定列和动态列
                if (tableExists)
                {
                    // A table with no row in the column snapshot is treated as having no columns,
                    // so every fixed column is then added to it.
                    var existingColumns = existingColumnsByTable.TryGetValue(tableName, out var columnsInTable)
                        ? columnsInTable
                        : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // 补充缺失的固定列
                    var missingFixedColumns = FixedColumns
                        .Where(kvp => !existingColumns.Contains(kvp.Key))
                        .ToList();
                    // Fixed columns are added first and in FixedColumns order, independent of what
                    // the caller asked for.
                    if (missingFixedColumns.Count > 0)
                    {
                        await AddFixedColumnsAsync(conn, tableName, missingFixedColumns, cancellationToken);
                        columnsAdded += missingFixedColumns.Count;
                        _logger.LogInformation(
                            "已向表 {Schema}.{TableName} 添加 {Count} 个固定列: {Columns}",
                            TargetSchema, tableName, missingFixedColumns.Count,
                            string.Join(", ", missingFixedColumns.Select(c => c.Key)));
                    }

                    // 补充缺失的动态列
                    var missingColumns = columns
                        .Where(kvp => !FixedColumns.ContainsKey(kvp.Key)
                                      && !existingColumns.Contains(kvp.Key))
                        .ToList();
                    // Names that match a fixed column are left to the step above. Example:
                    // {"id":"文本","weight":"数值"} on a table that already has every fixed column
                    // adds only weight as numeric(12,4), and columnsAdded rises by 1.
                    if (missingColumns.Count > 0)
                    {
                        await AddColumnsAsync(conn, tableName, missingColumns, cancellationToken);
                        columnsAdded += missingColumns.Count;
                        _logger.LogInformation(
                            "已向表 {Schema}.{TableName} 添加 {Count} 个缺失列: {Columns}",
                            TargetSchema, tableName, missingColumns.Count,
                            string.Join(", ", missingColumns.Select(c => c.Key)));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message goes into the result; statements that already ran for
                // this table are not undone here, and the loop goes on to the next table.
                var error = $"处理表 {tableName} 时出错: {ex.Message}";
                errors.Add(error);
                _logger.LogError(ex, "处理表 {Schema}.{TableName} 时发生错误", TargetSchema, tableName);
            }
        }

        return new SchemaEnsureResult(tablesCreated, columnsAdded, warnings, errors);
    }

    /// <summary>
    /// 查询 target Schema 下所有已存在的表
    /// </summary>
    private static async Task<HashSet<string>> GetExistingTablesAsync(NpgsqlConnection conn, CancellationToken cancellationToken)
    {
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only base tables count, so views and other relations in the schema are not treated as
        // existing tables.
        await using var cmd = new NpgsqlCommand(@"
            SELECT table_name
            FROM information_schema.tables
            WHERE table_schema = @schema AND table_type = 'BASE TABLE'", conn);
        cmd.Parameters.AddWithValue("schema", TargetSchema);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            tables.Add(reader.GetString(0));
        }

        return tables;
    }

    /// <summary>
    /// 批量查询 target Schema 下所有已存在表的列
    /// </summary>
    private static async Task<Dictionary<string, HashSet<string>>> GetExistingColumnsByTableAsync(
        NpgsqlConnection conn,
        CancellationToken cancellationToken)
    {
        var columnsByTable = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // Reads pg_attribute directly. attnum > 0 drops system columns such as ctid, and
        // attisdropped drops removed columns. With no relkind filter, views and indexes in the
        // schema also get entries, but lookups only use input table names.
        await using var cmd = new NpgsqlCommand(@"
            SELECT c.relname AS table_name,
                   a.attname AS column_name
            FROM pg_attribute a
            JOIN pg_class c ON a.attrelid = c.oid
            JOIN pg_namespace n ON c.relnamespace = n.oid
            WHERE n.nspname = @schema
              AND a.attnum > 0
              AND NOT a.attisdropped", conn);
        cmd.Parameters.AddWithValue("schema", TargetSchema);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var tableName = reader.GetString(0);
            var columnName = reader.GetString(1);
            // Rows arrive one column at a time; they are grouped into a case-insensitive set per
            // relation name.
            if (!columnsByTable.TryGetValue(tableName, out var columns))
            {
                columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                columnsByTable.Add(tableName, columns);
            }

            columns.Add(columnName);
        }

        return columnsByTable;
    }

    /// <summary>
    /// 创建新表（包含所有固定列和动态列）
    /// </summary>
    private async Task CreateTableAsync(
        NpgsqlConnection conn,
        string tableName,
        IReadOnlyDictionary<string, string> dynamicColumns,
        CancellationToken cancellationToken)
    {
        // Quoting keeps the exact case, so a table "CTS288133_0002" is created with upper-case
        // letters rather than being folded to lower case.
        var schemaName = QuoteIdentifier(TargetSchema);
        var quotedTable = QuoteIdentifier(tableName);

        var sb = new StringBuilder();
        // IF NOT EXISTS keeps the script from failing when the table appeared after the snapshot
        // was read.
        sb.AppendLine($"CREATE TABLE IF NOT EXISTS {schemaName}.{quotedTable} (");

        var columnDefinitions = new List<string>();

        // 固定列
        foreach (var (colName, (colType, colExtra)) in FixedColumns)
        {
            // Extra follows the type directly, so id becomes "id" uuid NOT NULL DEFAULT
            // gen_random_uuid().
            var col = $"    {QuoteIdentifier(colName)} {colType}";
            if (!string.IsNullOrEmpty(colExtra))
            {
                col += $" {colExtra}";
            }
            columnDefinitions.Add(col);
        }

        // 动态列
        foreach (var (colName, bizType) in dynamicColumns)
        {
            // A dynamic column with a fixed name would otherwise be declared twice and make CREATE
            // TABLE fail.
            if (FixedColumns.ContainsKey(colName))
            {
                continue; // 跳过与固定列重名的动态列（如 "id"）
            }

            // Unknown business types become text, so a column typed "整数" is created as text.
            var pgType = MapToPgType(bizType);
            columnDefinitions.Add($"    {QuoteIdentifier(colName)} {pgType}");
        }

        // 主键约束
        columnDefinitions.Add($"    CONSTRAINT {QuoteIdentifier($"PK_{tableName}")} PRIMARY KEY ({QuoteIdentifier("id")})");

        // Joining with commas keeps the primary key constraint, added last, free of a trailing
        // comma.
        sb.AppendLine(string.Join(",\n", columnDefinitions));
        sb.AppendLine(");");

        // 创建常用查询索引
        sb.AppendLine($"CREATE INDEX IF NOT EXISTS {QuoteIdentifier($"IX_{tableName}_patient_event_id")} ON {schemaName}.{quotedTable} ({QuoteIdentifier("patient_event_id")});");
        sb.AppendLine($"CREATE INDEX IF NOT EXISTS {QuoteIdentifier($"IX_{tableName}_project_id")} ON {schemaName}.{quotedTable} ({QuoteIdentifier("project_id")});");
        sb.AppendLine($"CREATE INDEX IF NOT EXISTS {QuoteIdentifier($"IX_{tableName}_card")} ON {schemaName}.{quotedTable} ({QuoteIdentifier("project_id")}, {QuoteIdentifier("card_id")}, {QuoteIdentifier("card_sub_id")});");
        sb.AppendLine($"CREATE INDEX IF NOT EXISTS {QuoteIdentifier($"IX_{tableName}_parent_card_sub_id")} ON {schemaName}.{quotedTable} ({QuoteIdentifier("parent_card_sub_id")});");
        sb.AppendLine($"CREATE INDEX IF NOT EXISTS {QuoteIdentifier($"IX_{tableName}_linked_card_sub_id")} ON {schemaName}.{quotedTable} ({QuoteIdentifier("linked_card_sub_id")});");
        // NULLS NOT DISTINCT treats nulls as equal here, so two rows with the same
        // patient_event_id and card_id and both card_sub_id null conflict.
        sb.AppendLine($"CREATE UNIQUE INDEX IF NOT EXISTS {QuoteIdentifier($"UIX_{tableName}_unique")} ON {schemaName}.{quotedTable} ({QuoteIdentifier("patient_event_id")}, {QuoteIdentifier("card_id")}, {QuoteIdentifier("card_sub_id")}) NULLS NOT DISTINCT;");

        var sql = sb.ToString();
        _logger.LogDebug("执行 CREATE TABLE:\n{Sql}", sql);

        await using var cmd = new NpgsqlCommand(sql, conn);
        // The table and all its indexes are sent as one multi-statement command.
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// 向已有表添加缺失的固定列
    /// </summary>
    private async Task AddFixedColumnsAsync(
        NpgsqlConnection conn,
        string tableName,
        IEnumerable<KeyValuePair<string, (string Type, string? Extra)>> columns,
        CancellationToken cancellationToken)
    {
        var schemaName = QuoteIdentifier(TargetSchema);
        var tableNameQuoted = QuoteIdentifier(tableName);

        foreach (var (colName, (colType, colExtra)) in columns)
        {
            // One statement per column. A NOT NULL column with a DEFAULT fills existing rows from
            // that default; for example, is_valid becomes true on old rows and id gets a fresh
            // uuid per row. No primary key is added on this path.
            var sql = $"ALTER TABLE {schemaName}.{tableNameQuoted} ADD COLUMN IF NOT EXISTS {QuoteIdentifier(colName)} {colType}";
            if (!string.IsNullOrEmpty(colExtra))
            {
                sql += $" {colExtra}";
            }

            _logger.LogDebug("添加固定列: {Sql}", sql);
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync(cancellationToken);

            // Only linked_card_sub_id gets its index on this path; the other indexes built by
            // CreateTableAsync are not created when their columns are added later.
            if (string.Equals(colName, "linked_card_sub_id", StringComparison.OrdinalIgnoreCase))
            {
                var indexSql = $"CREATE INDEX IF NOT EXISTS {QuoteIdentifier($"IX_{tableName}_linked_card_sub_id")} ON {schemaName}.{tableNameQuoted} ({QuoteIdentifier("linked_card_sub_id")})";
                _logger.LogDebug("添加固定列索引: {Sql}", indexSql);
                await using var indexCmd = new NpgsqlCommand(indexSql, conn);
                await indexCmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// 向已有表添加缺失的动态列（业务数据类型 → PG 类型自动映射）
    /// </summary>
    private async Task AddColumnsAsync(
        NpgsqlConnection conn,
        string tableName,
        IEnumerable<KeyValuePair<string, string>> columns,
        CancellationToken cancellationToken)
    {
        var schemaName = QuoteIdentifier(TargetSchema);
        var tableNameQuoted = QuoteIdentifier(tableName);

        foreach (var (colName, bizType) in columns)
        {
            // Callers already filter out fixed names; repeating the check here means this method
            // never adds a fixed column with a business-mapped type.
            if (FixedColumns.ContainsKey(colName))
            {
                continue;
            }

            var pgType = MapToPgType(bizType);
            var sql = $"ALTER TABLE {schemaName}.{tableNameQuoted} ADD COLUMN IF NOT EXISTS {QuoteIdentifier(colName)} {pgType}";
            _logger.LogDebug("添加列: {Sql}", sql);
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// 业务数据类型映射到 PostgreSQL 类型，未匹配时默认 text
    /// </summary>
    private static string MapToPgType(string businessDataType)
    {
        // For example, "数值" maps to numeric(12,4), while any name not in the table falls back to
        // text.
        return DataTypeMapping.TryGetValue(businessDataType, out var pgType) ? pgType : "text";
    }

    /// <summary>
    /// 校验表名、列名是否可安全用于 PostgreSQL 标识符
    /// </summary>
    private static bool TryValidateIdentifiers(
        string tableName,
        IReadOnlyDictionary<string, string> dynamicColumns,
        out string? errorMessage)
    {
        // The table name is checked first; when it fails, bad column names are not reported in the
        // same message.
        if (!IsSafeIdentifier(tableName))
        {
            errorMessage = $"表名 \"{tableName}\" 非法，仅允许字母/数字/下划线，且首字符必须为字母或下划线，长度不超过 63。";
            return false;
        }

        var invalidColumns = dynamicColumns.Keys.Where(column => !IsSafeIdentifier(column)).ToList();
        if (invalidColumns.Count > 0)
        {
            errorMessage = $"表 {tableName} 存在非法列名（仅允许字母/数字/下划线，且首字符必须为字母或下划线，长度不超过 63）: {string.Join(", ", invalidColumns)}";
            return false;
        }

        // An empty message on success; the caller reads errorMessage only when false is returned.
        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// 判断标识符是否安全（只允许 ASCII 字母、数字、下划线，首字符为字母或下划线，长度不超过 63）
    /// </summary>
    private static bool IsSafeIdentifier(string identifier)
    {
        // 63 is PostgreSQL's usual identifier limit. Since only ASCII passes the checks below,
        // characters and bytes are counted alike.
        if (string.IsNullOrWhiteSpace(identifier) || identifier.Length > 63)
        {
            return false;
        }

        var first = identifier[0];
        // Only ASCII letters or underscore may lead, so "基本信息" and "1abc" are both rejected.
        if (first != '_' && !(first is >= 'A' and <= 'Z') && !(first is >= 'a' and <= 'z'))
        {
            return false;
        }

        for (var i = 1; i < identifier.Length; i++)
        {
            var ch = identifier[i];
            // In this pattern "and" binds tighter than "or", so it reads as three separate
            // inclusive ranges: A–Z, a–z and 0–9.
            var isAlphaNum = ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';
            if (!isAlphaNum && ch != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 使用 Npgsql 内置方法进行标准化标识符转义
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        // A fresh builder is made on each call and used only for quoting, which wraps the name in
        // double quotes.
        var builder = new NpgsqlCommandBuilder();
        return builder.QuoteIdentifier(identifier);
    }
}
