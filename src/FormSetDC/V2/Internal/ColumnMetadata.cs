namespace Bio.Core.FormSetDC.V2.Internal;

/// <summary>
/// Represents metadata for a source table column
/// </summary>
/// <param name="Id">Column GUID</param>
/// <param name="TableId">Parent table GUID</param>
/// <param name="UniqueName">Internal unique name</param>
/// <param name="DisplayName">Human-readable display name</param>
/// <param name="DataType">Data type name</param>
/// <param name="IsValid">Whether column is valid/active</param>
/// <param name="SortedIndex">Column ordering index</param>
public record ColumnMetadata(
    Guid Id,
    Guid TableId,
    string UniqueName,
    string DisplayName,
    string DataType,
    bool IsValid,
    int SortedIndex
);
