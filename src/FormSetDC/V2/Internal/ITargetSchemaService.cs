/*
 * Contract to ensure target tables exist, given a column map for each table name.
 */
namespace Bio.Core.FormSetDC.V2.Internal;

public interface ITargetSchemaService
{
    Task<SchemaEnsureResult> EnsureTablesAsync(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tableColumnDefinitions,
        CancellationToken cancellationToken = default);
}
