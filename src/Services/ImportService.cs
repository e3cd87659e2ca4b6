/*
 * Declares the data shapes for an import: records describing questions, cards and form sets,
 * records for three kinds of patient-event changes (adding a sub-card, updating a value, deleting
 * a sub-card), a composite key for one card instance, and a mutable holder for that instance's
 * values. Apart from InstanceKey's equality and hashing, these types carry data only.
 */
using Bio.Core.FormSetDC;
using System;
using System.Collections.Generic;

namespace Bio.Core.Services;

internal record QuestionMetadata
{
    public string TableName { get; init; } = string.Empty;
    public string ColumnName { get; init; } = string.Empty;
    public Type ExpectedValueType { get; init; } = typeof(object);
    public Guid CardId { get; init; }
}

internal record CardMetadata
{
    public string Type { get; init; } = string.Empty;
    public List<string> AssociatedTableNames { get; init; } = new();
    public string Name { get; init; } = string.Empty;
    public Guid FormId { get; init; }
    public string FormName { get; init; } = string.Empty;
}

internal record FormSetMetadata
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public Guid? ProjectId { get; init; }
    public string ProjectName { get; init; } = string.Empty;
    public Guid? WardId { get; init; }
    public string WardName { get; init; } = string.Empty;
    public Guid? DepartmentId { get; init; }
    public string DepartmentName { get; init; } = string.Empty;
    public Guid? HospitalId { get; init; }
    public string HospitalName { get; init; } = string.Empty;
}

internal record SubCardAddOperation
{
    public Guid PatientEventId { get; init; }
    public Guid PatientId { get; init; }
    public Guid CardId { get; init; }
    public Guid SubCardId { get; init; }
}

internal record ValueUpdateOperation
{
    public Guid PatientEventId { get; init; }
    public Guid PatientId { get; init; }
    /// <summary>
    /// Both Key and Value are required, so an object initializer that omits either fails to
    /// compile.
    /// </summary>
    public required ImportQuestionKey Key { get; init; }
    public required object Value { get; init; }
}

internal record SubCardDeleteOperation
{
    public Guid PatientEventId { get; init; }
    public Guid CardId { get; init; }
}

/// <summary>
/// Value equality over all three IDs makes the key usable in dictionaries and sets, where a card
/// with no sub-card is distinct from any of its sub-cards.
/// </summary>
internal readonly struct InstanceKey : IEquatable<InstanceKey>
{
    public Guid PatientEventId { get; }
    public Guid CardId { get; }
    public Guid? SubCardId { get; }
    public InstanceKey(Guid patientEventId, Guid cardId, Guid? subCardId)
    {
        PatientEventId = patientEventId;
        CardId = cardId;
        SubCardId = subCardId;
    }
    public bool Equals(InstanceKey other) =>
        PatientEventId.Equals(other.PatientEventId) && CardId.Equals(other.CardId) && SafeEqualsGuid(SubCardId, other.SubCardId);
    /// <summary>
    /// Two nulls are equal, but null against any Guid, including Guid.Empty, is not.
    /// </summary>
    static bool SafeEqualsGuid(Guid? left, Guid? right)
    {
        if (!left.HasValue && !right.HasValue)
            return true;
        if (!left.HasValue || !right.HasValue)
            return false;
        return left.Value.Equals(right.Value);
    }
    public override bool Equals(object? obj) => obj is InstanceKey other && Equals(other);
    /// <summary>
    /// The 397 multiply and XOR fold the three IDs together, and unchecked lets overflow wrap. A
    /// null SubCardId adds 0, which keeps equal keys hashing equally.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hash = PatientEventId.GetHashCode();
            hash = (hash * 397) ^ CardId.GetHashCode();
            hash = (hash * 397) ^ (SubCardId.HasValue ? SubCardId.Value.GetHashCode() : 0);
            return hash;
        }
    }
    /// <summary>
    /// Enables positional unpacking, as in var (eventId, cardId, subCardId) = key.
    /// </summary>
    public void Deconstruct(out Guid patientEventId, out Guid cardId, out Guid? subCardId) =>
        (patientEventId, cardId, subCardId) = (PatientEventId, CardId, SubCardId);
}

internal class InstanceData
{
    public Guid PatientId { get; set; }
    /// <summary>
    /// The default comparer makes column-name lookups case-sensitive.
    /// </summary>
    public Dictionary<string, object?> ColumnValues { get; set; } = new();
}
