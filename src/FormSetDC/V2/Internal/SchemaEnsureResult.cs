namespace Bio.Core.FormSetDC.V2.Internal;

/// <summary>
/// Result of schema ensure operation
/// </summary>
/// <param name="TablesCreated">Number of dynamic tables created</param>
/// <param name="ColumnsAdded">Number of new columns added</param>
/// <param name="Warnings">Non-fatal issues</param>
/// <param name="Errors">Fatal issues</param>
public record SchemaEnsureResult(
    int TablesCreated,
    int ColumnsAdded,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors
);
