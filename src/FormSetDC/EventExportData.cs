/*
 * Holds the data shapes used to export event answers and to address single answers.
 * EventExportData keeps answers that lie outside rows, keyed by Guid, and lists of repeat rows
 * keyed by Guid; each RepeatRowExport carries its sub-card id and its own answers.
 * ImportQuestionKey and QuestionKey both name an answer by card, question and optional sub-card.
 * Both have value equality and matching hashes, so either can key a dictionary or hash set.
 */
using System;
using System.Collections.Generic;

namespace Bio.Core.FormSetDC;

public sealed class EventExportData
{
    /// <summary>
    /// The init defaults make both maps empty rather than null unless an initializer sets them
    /// otherwise.
    /// </summary>
    public IReadOnlyDictionary<Guid, object?> BaseAnswers { get; init; } = new Dictionary<Guid, object?>();

    public IReadOnlyDictionary<Guid, IReadOnlyList<RepeatRowExport>> RepeatCards { get; init; }
        = new Dictionary<Guid, IReadOnlyList<RepeatRowExport>>();
}

public sealed class RepeatRowExport
{
    public Guid SubCardId { get; init; }

    public IReadOnlyDictionary<Guid, object?> Answers { get; init; } = new Dictionary<Guid, object?>();
}

/// <summary>
/// Its constructor takes (card, question, sub-card) while QuestionKey takes (card, sub-card,
/// question); because Guid converts implicitly to Guid?, passing arguments in the other type's
/// order can still compile.
/// </summary>
public readonly struct ImportQuestionKey : IEquatable<ImportQuestionKey>
{
    public Guid CardId { get; }

    public Guid QuestionId { get; }

    public Guid? SubCardId { get; }

    public ImportQuestionKey(Guid cardId, Guid questionId, Guid? subCardId = null)
    {
        CardId = cardId;
        QuestionId = questionId;
        SubCardId = subCardId;
    }

    public bool Equals(ImportQuestionKey other)
    {
        return CardId.Equals(other.CardId)
            && QuestionId.Equals(other.QuestionId)
            && SafeEqualsGuid(SubCardId, other.SubCardId);
    }

    /// <summary>
    /// Two nulls count as equal, a null never equals a value, and two values compare as Guids.
    /// </summary>
    private static bool SafeEqualsGuid(Guid? left, Guid? right)
    {
        if (!left.HasValue && !right.HasValue)
        {
            return true;
        }
        if (!left.HasValue || !right.HasValue)
        {
            return false;
        }
        return left.Value.Equals(right.Value);
    }

    public override bool Equals(object? obj)
    {
        return obj is ImportQuestionKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        // unchecked lets the multiply-by-397 steps wrap around instead of throwing; the hash uses
        // the same three fields as Equals, so equal keys always hash alike.
        unchecked
        {
            var hash = CardId.GetHashCode();
            hash = (hash * 397) ^ QuestionId.GetHashCode();
            hash = (hash * 397) ^ (SubCardId.HasValue ? SubCardId.Value.GetHashCode() : 0);
            return hash;
        }
    }

    public static bool operator ==(ImportQuestionKey left, ImportQuestionKey right) => left.Equals(right);

    public static bool operator !=(ImportQuestionKey left, ImportQuestionKey right) => !left.Equals(right);

    public override string ToString()
    {
        return $"CardId: {CardId}, QuestionId: {QuestionId}, SubCardId: {SubCardId?.ToString() ?? "null"}";
    }

    public void Deconstruct(out Guid cardId, out Guid questionId, out Guid? subCardId)
    {
        cardId = CardId;
        questionId = QuestionId;
        subCardId = SubCardId;
    }
}

/// <summary>
/// default(QuestionKey), with every field at its default and a null SubCardId, is what
/// ComputerHandler compares against to tell that FirstOrDefault found no key.
/// </summary>
public readonly struct QuestionKey : IEquatable<QuestionKey>
{
    public Guid CardId { get; }

    public Guid? SubCardId { get; }

    public Guid QuestionId { get; }

    public QuestionKey(Guid cardId, Guid? subCardId, Guid questionId)
    {
        CardId = cardId;
        SubCardId = subCardId;
        QuestionId = questionId;
    }

    public bool Equals(QuestionKey other)
    {
        return CardId.Equals(other.CardId)
            && SubCardId.Equals(other.SubCardId)
            && QuestionId.Equals(other.QuestionId);
    }

    public override bool Equals(object? obj)
    {
        return obj is QuestionKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            var hash = CardId.GetHashCode();
            hash = (hash * 397) ^ (SubCardId.HasValue ? SubCardId.Value.GetHashCode() : 0);
            hash = (hash * 397) ^ QuestionId.GetHashCode();
            return hash;
        }
    }

    public static bool operator ==(QuestionKey left, QuestionKey right) => left.Equals(right);

    public static bool operator !=(QuestionKey left, QuestionKey right) => !left.Equals(right);

    public override string ToString()
    {
        // ComputerHandler writes keys into its log messages through string interpolation, which
        // calls this method; keys that lie outside rows show "null" for SubCardId.
        return $"CardId: {CardId}, SubCardId: {SubCardId?.ToString() ?? "null"}, QuestionId: {QuestionId}";
    }

    public void Deconstruct(out Guid cardId, out Guid? subCardId, out Guid questionId)
    {
        cardId = CardId;
        subCardId = SubCardId;
        questionId = QuestionId;
    }
}
