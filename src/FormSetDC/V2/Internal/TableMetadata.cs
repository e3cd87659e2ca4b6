namespace Bio.Core.FormSetDC.V2.Internal;

/// <summary>
/// Represents metadata for a source table
/// </summary>
/// <param name="Id">Table GUID</param>
/// <param name="UniqueName">Internal unique name</param>
/// <param name="DisplayName">Human-readable display name</param>
/// <param name="IsValid">Whether table is valid/active</param>
public record TableMetadata(
    Guid Id,
    string UniqueName,
    string DisplayName,
    bool IsValid
);
