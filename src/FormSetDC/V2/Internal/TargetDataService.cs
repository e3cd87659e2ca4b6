/*
 * Reads and writes rows of tables in the PostgreSQL "target" schema, returning each row as a
 * dictionary from column name to value. Most operations come in pairs: one opens and disposes its
 * own connection and delegates to an overload that takes a caller-owned open connection and
 * optional transaction, so several calls can share one transaction. Table and column names are
 * checked against an identifier pattern before being placed into SQL text, while values are bound
 * as parameters. Inserts and updates look up each column's declared type from the system catalog,
 * cache it per instance, and cast parameters to that type.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Bio.Core.FormSetDC.V2.Internal
{
    /// <summary>
    /// Target 库数据服务
    /// 直接操作 target schema 的表
    /// </summary>
    public class TargetDataService : ITargetDataService
    {
        private readonly string _connectionString;
        private readonly ILogger<TargetDataService> _logger;
        private const string TargetSchema = "target";
        /// <summary>
        /// Per-instance cache of declared column types, keyed "table.column" and compared
        /// case-insensitively. Only types actually found in the catalog are stored, so a column
        /// that was not found is looked up again on every later call.
        /// </summary>
        private readonly ConcurrentDictionary<string, string?> _columnTypeCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Accepts a letter or underscore followed by letters, digits, underscores or dollar signs.
        /// For example, "patient_event" passes, while "a b" or "t.x" fails. Names that pass are
        /// written into SQL unquoted, so PostgreSQL folds them to lower case.
        /// </summary>
        private static readonly Regex IdentifierRegex = new(@"^[\p{L}_][\p{L}\p{N}_$]*$", RegexOptions.Compiled);

        public TargetDataService(IConfiguration configuration, ILogger<TargetDataService> logger)
        {
            // Construction fails at once if the "DefaultConnection" connection string is absent,
            // rather than at the first query.
            _connectionString = configuration.GetConnectionString("DefaultConnection")
                ?? throw new InvalidOperationException("未找到数据库连接字符串 'DefaultConnection'");
            _logger = logger;
        }

        /// <summary>
        /// 按 PatientEventId 查询行
        /// </summary>
        public async Task<List<Dictionary<string, object?>>> QueryByPatientEventIdAsync(
            string tableName,
            Guid patientEventId)
        {
            EnsureSafeIdentifier(tableName);
            // Rows are ordered by created_at and then id, so rows sharing a timestamp still come
            // back in a repeatable order.
            var sql = $"SELECT * FROM {TargetSchema}.{tableName} WHERE patient_event_id = @patient_event_id ORDER BY created_at, id";
            return await ExecuteQueryAsync(sql, new Dictionary<string, object?>
            {
                ["patient_event_id"] = patientEventId
            });
        }

        /// <summary>
        /// Same query as the overload above, but it runs on the caller's open connection and
        /// optional transaction, so it can see uncommitted writes made earlier in that transaction.
        /// </summary>
        public async Task<List<Dictionary<string, object?>>> QueryByPatientEventIdAsync(
            string tableName,
            Guid patientEventId,
            NpgsqlConnection conn,
            NpgsqlTransaction? transaction = null)
        {
            EnsureSafeIdentifier(tableName);
            var sql = $"SELECT * FROM {TargetSchema}.{tableName} WHERE patient_event_id = @patient_event_id ORDER BY created_at, id";
            return await ExecuteQueryAsync(sql, new Dictionary<string, object?>
            {
                ["patient_event_id"] = patientEventId
            }, conn, transaction);
        }

        /// <summary>
        /// 按 ID 查询单行
        /// </summary>
        public async Task<Dictionary<string, object?>?> QueryByIdAsync(string tableName, Guid id)
        {
            EnsureSafeIdentifier(tableName);
            var sql = $"SELECT * FROM {TargetSchema}.{tableName} WHERE id = @id LIMIT 1";
            var results = await ExecuteQueryAsync(sql, new Dictionary<string, object?>
            {
                ["id"] = id
            });
            // LIMIT 1 leaves at most one row, and an empty result gives null.
            return results.FirstOrDefault();
        }

        /// <summary>
        /// 查询行 ID（用于判断行是否存在）
        /// </summary>
        public async Task<Guid?> QueryRowIdAsync(
            string tableName,
            Guid patientEventId,
            Guid cardId,
            Guid? subCardId)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // The connection opened here is disposed when this method returns, after the delegated
            // query has completed.
            return await QueryRowIdAsync(tableName, patientEventId, cardId, subCardId, conn, null);
        }

        public async Task<Guid?> QueryRowIdAsync(
            string tableName,
            Guid patientEventId,
            Guid cardId,
            Guid? subCardId,
            NpgsqlConnection conn,
            NpgsqlTransaction? transaction = null)
        {
            EnsureSafeIdentifier(tableName);
            // SQL "= NULL" never matches, so a missing sub-card id needs IS NULL and gets no
            // parameter. For example, subCardId null yields "card_sub_id IS NULL", while a value
            // yields "card_sub_id = @card_sub_id".
            var subCardIdCondition = subCardId.HasValue ? "card_sub_id = @card_sub_id" : "card_sub_id IS NULL";

            var sql = $@"SELECT id
FROM {TargetSchema}.{tableName}
WHERE patient_event_id = @patient_event_id
  AND card_id = @card_id
  AND {subCardIdCondition}
ORDER BY created_at, id
LIMIT 1";

            await using var cmd = new NpgsqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("patient_event_id", patientEventId);
            cmd.Parameters.AddWithValue("card_id", cardId);
            if (subCardId.HasValue)
            {
                cmd.Parameters.AddWithValue("card_sub_id", subCardId.Value);
            }

            var result = await cmd.ExecuteScalarAsync();
            // No matching row makes ExecuteScalarAsync return null, which maps to a null Guid. A
            // non-Guid id value also maps to null.
            return result is Guid guid ? guid : null;
        }

        /// <summary>
        /// 并行查询多张表
        /// </summary>
        public async Task<Dictionary<string, List<Dictionary<string, object?>>>> QueryMultipleTablesAsync(
            IEnumerable<string> tableNames,
            Guid patientEventId)
        {
            // Each table is queried through the self-connecting overload, so every query opens its
            // own connection and they all run at once. If any query fails, the whole call fails.
            var tasks = tableNames.Select(async tableName =>
            {
                var rows = await QueryByPatientEventIdAsync(tableName, patientEventId);
                return (tableName, rows);
            });

            var results = await Task.WhenAll(tasks);
            // Results are keyed by the table name as passed. A repeated name in tableNames makes
            // ToDictionary throw.
            return results.ToDictionary(r => r.tableName, r => r.rows);
        }

        /// <summary>
        /// 插入新行
        /// </summary>
        public async Task<Guid> InsertAsync(string tableName, Dictionary<string, object?> data)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            return await InsertAsync(tableName, data, conn, null);
        }

        public async Task<Guid> InsertAsync(
            string tableName,
            Dictionary<string, object?> data,
            NpgsqlConnection conn,
            NpgsqlTransaction? transaction = null)
        {
            // The caller's dictionary is modified here. When "id" is missing, a new Guid is added
            // to it, so the caller can see the generated id in data after the call.
            if (!data.ContainsKey("id"))
            {
                data["id"] = Guid.NewGuid();
            }

            EnsureSafeIdentifier(tableName);
            // Every key is validated before any SQL is built, because keys become column names and
            // parameter names in the statement text.
            foreach (var key in data.Keys)
            {
                EnsureSafeIdentifier(key);
            }

            var columnTypes = await GetColumnTypesAsync(tableName, data.Keys, conn, transaction);
            var columns = string.Join(", ", data.Keys);
            // Column order follows the dictionary's key order. The VALUES list and the parameters
            // added below rely on that same enumeration of data, so names and values line up. For
            // example, keys id and age with age typed integer give "@id, CAST(@age AS integer)" if
            // id is typed text.
            var valueParams = string.Join(", ", data.Keys.Select(k => BuildParameterExpression(k, columnTypes.GetValueOrDefault(k))));

            var sql = $"INSERT INTO {TargetSchema}.{tableName} ({columns}) VALUES ({valueParams}) RETURNING id";

            await using var cmd = new NpgsqlCommand(sql, conn, transaction);
            foreach (var kvp in data)
            {
                cmd.Parameters.AddWithValue(kvp.Key, kvp.Value ?? DBNull.Value);
            }
            var result = await cmd.ExecuteScalarAsync();
            // RETURNING id makes the scalar the stored id. The cast assumes the table's id column
            // reads back as a Guid.
            return (Guid)result!;
        }

        /// <summary>
        /// 更新行的单列
        /// </summary>
        public async Task<bool> UpdateColumnAsync(string tableName, Guid id, string columnName, object? value)
        {
            return await UpdateColumnsAsync(tableName, id, new Dictionary<string, object?> { [columnName] = value });
        }

        /// <summary>
        /// 更新行的多列
        /// </summary>
        public async Task<bool> UpdateColumnsAsync(string tableName, Guid id, Dictionary<string, object?> updates)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            return await UpdateColumnsAsync(tableName, id, updates, conn, null);
        }

        public async Task<bool> UpdateColumnsAsync(
            string tableName,
            Guid id,
            Dictionary<string, object?> updates,
            NpgsqlConnection conn,
            NpgsqlTransaction? transaction = null)
        {
            // An empty update makes no database call and reports success, even if no row with that
            // id exists.
            if (updates.Count == 0) return true;

            EnsureSafeIdentifier(tableName);
            foreach (var key in updates.Keys)
            {
                EnsureSafeIdentifier(key);
            }

            var columnTypes = await GetColumnTypesAsync(tableName, updates.Keys, conn, transaction);
            var setClause = string.Join(", ", updates.Keys.Select(k =>
                $"{k} = {BuildParameterExpression(k, columnTypes.GetValueOrDefault(k))}"));

            var sql = $"UPDATE {TargetSchema}.{tableName} SET {setClause} WHERE id = @id";

            await using var cmd = new NpgsqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("id", id);
            foreach (var kvp in updates)
            {
                cmd.Parameters.AddWithValue(kvp.Key, kvp.Value ?? DBNull.Value);
            }
            var affected = await cmd.ExecuteNonQueryAsync();
            // The return value is false when no row has that id. It is also false when the update
            // matched nothing.
            return affected > 0;
        }

        /// <summary>
        /// 删除行
        /// </summary>
        public async Task<bool> DeleteByIdAsync(string tableName, Guid id)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            return await DeleteByIdAsync(tableName, id, conn, null);
        }

        public async Task<bool> DeleteByIdAsync(
            string tableName,
            Guid id,
            NpgsqlConnection conn,
            NpgsqlTransaction? transaction = null)
        {
            EnsureSafeIdentifier(tableName);
            var sql = $"DELETE FROM {TargetSchema}.{tableName} WHERE id = @id";

            await using var cmd = new NpgsqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("id", id);
            var affected = await cmd.ExecuteNonQueryAsync();
            return affected > 0;
        }

        /// <summary>
        /// 按 patient_event_id + card_id + card_sub_id 删除行
        /// </summary>
        public async Task<bool> DeleteByCardSubIdAsync(
            string tableName,
            Guid patientEventId,
            Guid cardId,
            Guid subCardId,
            NpgsqlConnection conn,
            NpgsqlTransaction? transaction = null)
        {
            EnsureSafeIdentifier(tableName);
            // The subquery selects exactly one id, so at most one row is deleted even when several
            // rows share the same patient event, card and sub-card. The row removed is the oldest
            // by created_at, then id.
            var sql = $@"DELETE FROM {TargetSchema}.{tableName}
WHERE id = (
    SELECT id
    FROM {TargetSchema}.{tableName}
    WHERE patient_event_id = @patient_event_id
      AND card_id = @card_id
      AND card_sub_id = @card_sub_id
    ORDER BY created_at, id
    LIMIT 1
)";

            await using var cmd = new NpgsqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("patient_event_id", patientEventId);
            cmd.Parameters.AddWithValue("card_id", cardId);
            cmd.Parameters.AddWithValue("card_sub_id", subCardId);
            var affected = await cmd.ExecuteNonQueryAsync();
            return affected > 0;
        }

        /// <summary>
        /// 按 patient_event_id 删除所有行
        /// </summary>
        public async Task<int> DeleteByPatientEventIdAsync(string tableName, Guid patientEventId)
        {
            EnsureSafeIdentifier(tableName);
            // Unlike the single-row deletes, this removes every row of the event. It returns the
            // affected count, which is 0 when none match.
            var sql = $"DELETE FROM {TargetSchema}.{tableName} WHERE patient_event_id = @patient_event_id";

            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("patient_event_id", patientEventId);
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// 创建数据库连接（供外部使用）
        /// </summary>
        public async Task<NpgsqlConnection> CreateConnectionAsync()
        {
            // The connection is returned open and not disposed here. The caller owns it and must
            // dispose it, typically after passing it to the connection-taking overloads above.
            var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            return conn;
        }

        /// <summary>
        /// 检查表是否存在
        /// </summary>
        public async Task<bool> TableExistsAsync(string tableName)
        {
            // The table name is not checked against the identifier pattern here because it is only
            // bound as a parameter. The catalog match is exact, so a mixed-case name will not
            // match a folded lower-case table.
            var sql = @"
            SELECT EXISTS (
                SELECT 1 FROM information_schema.tables
                WHERE table_schema = @schema AND table_name = @table_name
            )";

            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("schema", TargetSchema);
            cmd.Parameters.AddWithValue("table_name", tableName);
            var result = await cmd.ExecuteScalarAsync();
            // Any result other than a true boolean is treated as "does not exist".
            return result is bool b && b;
        }

        /// <summary>
        /// 执行查询并返回结果
        /// </summary>
        private async Task<List<Dictionary<string, object?>>> ExecuteQueryAsync(
            string sql,
            Dictionary<string, object?>? parameters = null)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            return await ExecuteQueryAsync(sql, parameters, conn, null);
        }

        private async Task<List<Dictionary<string, object?>>> ExecuteQueryAsync(
            string sql,
            Dictionary<string, object?>? parameters,
            NpgsqlConnection conn,
            NpgsqlTransaction? transaction)
        {
            var results = new List<Dictionary<string, object?>>();

            await using var cmd = new NpgsqlCommand(sql, conn, transaction);
            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    // Null parameter values are sent as DBNull, since a plain null parameter value
                    // is not accepted as SQL NULL.
                    cmd.Parameters.AddWithValue(kvp.Key, kvp.Value ?? DBNull.Value);
                }
            }

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var row = new Dictionary<string, object?>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    // SQL NULL columns become C# null directly. Other values pass through
                    // ConvertFromDb, which may turn string arrays into lists.
                    var value = reader.IsDBNull(i) ? null : ConvertFromDb(reader.GetValue(i));
                    row[name] = value;
                }
                results.Add(row);
            }

            return results;
        }

        /// <summary>
        /// 按列名查询列类型（带缓存）
        /// </summary>
        private async Task<Dictionary<string, string?>> GetColumnTypesAsync(
            string tableName,
            IEnumerable<string> columnNames,
            NpgsqlConnection conn,
            NpgsqlTransaction? transaction = null)
        {
            // Keys keep the caller's spelling for cached hits and missing columns, but use the
            // catalog's spelling for freshly loaded ones. The case-insensitive comparer lets
            // lookups by either spelling succeed.
            var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            var missingColumns = new List<string>();

            // Distinct avoids asking for, or logging, the same column twice when names differ only
            // in case.
            foreach (var columnName in columnNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var cacheKey = BuildColumnTypeCacheKey(tableName, columnName);
                if (_columnTypeCache.TryGetValue(cacheKey, out var columnType))
                {
                    result[columnName] = columnType;
                    continue;
                }

                missingColumns.Add(columnName);
            }

            // If every column was already cached, the catalog is not queried at all.
            if (missingColumns.Count == 0)
            {
                return result;
            }

            // attnum > 0 skips system columns, and attisdropped excludes dropped columns.
            // format_type returns the full declared type, such as "character varying(50)", which
            // is later used verbatim in CAST.
            var sql = @"
            SELECT a.attname AS column_name,
                   pg_catalog.format_type(a.atttypid, a.atttypmod) AS column_type
            FROM pg_attribute a
            JOIN pg_class c ON a.attrelid = c.oid
            JOIN pg_namespace n ON c.relnamespace = n.oid
            WHERE n.nspname = @schema
              AND c.relname = @table_name
              AND a.attnum > 0
              AND NOT a.attisdropped
              AND a.attname = ANY(@column_names)";

            await using var cmd = new NpgsqlCommand(sql, conn, transaction);
            cmd.Parameters.AddWithValue("schema", TargetSchema);
            cmd.Parameters.AddWithValue("table_name", tableName);
            // The names are bound as a text array for ANY. That comparison is exact, so a key
            // whose case differs from the stored column name finds no type.
            cmd.Parameters.AddWithValue("column_names", missingColumns.ToArray());

            var loadedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var columnName = reader.GetString(0);
                var columnType = reader.GetString(1);
                // Cached under the catalog spelling; the case-insensitive cache still matches
                // later lookups that use another case.
                _columnTypeCache[BuildColumnTypeCacheKey(tableName, columnName)] = columnType;
                result[columnName] = columnType;
                loadedColumns.Add(columnName);
            }

            foreach (var missingColumn in missingColumns)
            {
                if (loadedColumns.Contains(missingColumn))
                {
                    continue;
                }

                _logger.LogWarning(
                    "未找到 Target 列类型信息，Table={TableName}, Column={ColumnName}",
                    tableName,
                    missingColumn);
                // A column without type information gets null, which makes
                // BuildParameterExpression emit a bare parameter. The statement itself will still
                // fail if the column truly does not exist.
                result[missingColumn] = null;
            }

            return result;
        }

        private static void EnsureSafeIdentifier(string name)
        {
            // A null name is rejected with the same ArgumentException as a malformed one.
            if (name == null || !IdentifierRegex.IsMatch(name))
            {
                throw new ArgumentException($"非法的标识符: {name}", nameof(name));
            }
        }

        private static string BuildParameterExpression(string parameterName, string? columnType)
        {
            // Unknown types and text columns need no cast, so the parameter is used as is. For
            // example, ("name", "text") gives "@name", and ("age", "integer") gives "CAST(@age AS
            // integer)".
            if (string.IsNullOrWhiteSpace(columnType) ||
                string.Equals(columnType, "text", StringComparison.OrdinalIgnoreCase))
            {
                return $"@{parameterName}";
            }

            // The column type comes from the catalog, not from caller input, before it is written
            // into the SQL.
            return $"CAST(@{parameterName} AS {columnType})";
        }

        private static string BuildColumnTypeCacheKey(string tableName, string columnName)
        {
            // For example, table "visit" and column "dose" give the key "visit.dose". The cache's
            // case-insensitive comparer makes "Visit.Dose" the same key.
            return $"{tableName}.{columnName}";
        }

        /// <summary>
        /// 将从数据库读取的值转换为通用格式
        /// </summary>
        private static object? ConvertFromDb(object? dbValue)
        {
            if (dbValue is DBNull)
            {
                return null;
            }

            // Arrays are converted only if every element is a string or null. In that case, { "a",
            // null } becomes a List<string?> with the same two entries, and an empty array becomes
            // an empty list.
            if (dbValue is Array array)
            {
                var values = new List<string?>(array.Length);
                foreach (var item in array)
                {
                    if (item == null)
                    {
                        values.Add(null);
                        continue;
                    }

                    if (item is string str)
                    {
                        values.Add(str);
                        continue;
                    }

                    // The first element that is neither null nor a string stops the conversion,
                    // and the original array is returned unchanged. So an integer array comes back
                    // as it was read.
                    return array;
                }

                return values;
            }

            return dbValue;
        }
    }
}
