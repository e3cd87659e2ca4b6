/*
 * Contract for row-level access to target tables named by string, where each row is a dictionary
 * from column name to value. Several operations come in two forms. One takes only the table name
 * and keys. The other also takes an NpgsqlConnection and an optional transaction. With the second
 * form, a caller can open a connection through CreateConnectionAsync and run inserts, updates,
 * queries and deletes on it as one unit.
 */
using Npgsql;

namespace Bio.Core.FormSetDC.V2.Internal;

/// <summary>
/// 目标表 CRUD 服务接口。
/// </summary>
public interface ITargetDataService
{
    /// <summary>
    /// 按 patient_event_id 查询目标表的所有行。
    /// </summary>
    Task<List<Dictionary<string, object>>> QueryByPatientEventIdAsync(string tableName, Guid patientEventId);

    /// <summary>
    /// 按行 ID 查询目标表。
    /// </summary>
    Task<Dictionary<string, object>?> QueryByIdAsync(string tableName, Guid id);

    /// <summary>
    /// 查询行 ID（card_id + sub_card_id）。
    /// </summary>
    Task<Guid?> QueryRowIdAsync(string tableName, Guid patientEventId, Guid cardId, Guid? subCardId);
    /// <summary>
    /// Connection-bound overload whose transaction may be null, so it can also run on a shared
    /// connection outside any transaction.
    /// </summary>
    Task<Guid?> QueryRowIdAsync(string tableName, Guid patientEventId, Guid cardId, Guid? subCardId, NpgsqlConnection conn, NpgsqlTransaction? transaction = null);

    /// <summary>
    /// 批量查询多个表的行。
    /// </summary>
    Task<Dictionary<string, List<Dictionary<string, object>>>> QueryMultipleTablesAsync(
        IEnumerable<string> tableNames, Guid patientEventId);

    /// <summary>
    /// 插入一行到目标表，返回新行 ID。
    /// </summary>
    Task<Guid> InsertAsync(string tableName, Dictionary<string, object> data);

    /// <summary>
    /// 更新目标表单列。
    /// </summary>
    Task<bool> UpdateColumnAsync(string tableName, Guid id, string columnName, object value);

    /// <summary>
    /// 更新目标表多列。
    /// </summary>
    Task<bool> UpdateColumnsAsync(string tableName, Guid id, Dictionary<string, object> updates);

    /// <summary>
    /// 按 ID 删除目标表行。
    /// </summary>
    Task<bool> DeleteByIdAsync(string tableName, Guid id);
    Task<bool> DeleteByIdAsync(string tableName, Guid id, NpgsqlConnection conn, NpgsqlTransaction? transaction = null);

    /// <summary>
    /// 批量删除目标表关联行。
    /// </summary>
    Task<int> DeleteByPatientEventIdAsync(string tableName, Guid patientEventId);

    /// <summary>
    /// 检查目标数据表是否存在。
    /// </summary>
    Task<bool> TableExistsAsync(string tableName);

    /// <summary>
    /// 创建数据库连接（外部管理事务时使用）。
    /// </summary>
    Task<NpgsqlConnection> CreateConnectionAsync();
    /// <summary>
    /// Connection-bound insert, which pairs with CreateConnectionAsync so that inserts can join a
    /// caller's transaction.
    /// </summary>
    Task<Guid> InsertAsync(string tableName, Dictionary<string, object> data, NpgsqlConnection conn, NpgsqlTransaction? transaction = null);
    /// <summary>
    /// This delete exists only in connection-bound form, and unlike QueryRowIdAsync it requires a
    /// non-null subCardId.
    /// </summary>
    Task<bool> DeleteByCardSubIdAsync(string tableName, Guid patientEventId, Guid cardId, Guid subCardId, NpgsqlConnection conn, NpgsqlTransaction? transaction = null);
    Task<List<Dictionary<string, object>>> QueryByPatientEventIdAsync(string tableName, Guid patientEventId, NpgsqlConnection conn, NpgsqlTransaction? transaction = null);
    /// <summary>
    /// Connection-bound counterpart of UpdateColumnsAsync, while single-column UpdateColumnAsync
    /// has no such overload.
    /// </summary>
    Task<bool> UpdateColumnsAsync(string tableName, Guid id, Dictionary<string, object> updates, NpgsqlConnection conn, NpgsqlTransaction? transaction = null);
}
