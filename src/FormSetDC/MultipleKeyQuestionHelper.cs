/*
 * Reads a card's configured key question from its JSON parameter and uses it to narrow publish
 * targets, either question keys or sub-card ids. Only targets whose key-question answer equals the
 * subscriber's are kept. A scope is found by climbing the sub-card parent chain until an owner
 * card names a single-choice key question. A true result means filtering applied and the list may
 * be empty. A false result leaves the caller with an unfiltered copy of its input.
 */
namespace Bio.Core.FormSetDC;

using System.Text.Json;
using Bio.Core.FormSetDC.Actions;

public static class MultipleKeyQuestionHelper
{
    public static Guid? GetKeyQuestionId(Bio.Models.form_card? card)
    {
        if (card == null || string.IsNullOrWhiteSpace(card.parameter))
        {
            return null;
        }

        // The property name matches case-insensitively, so "KeyQuestionId" is also accepted.
        // Malformed JSON falls into the empty catch and yields null rather than throwing.
        try
        {
            using var document = JsonDocument.Parse(card.parameter!);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!string.Equals(property.Name, "keyQuestionId", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()
                    : property.Value.ToString();
                // Only the first matching property is examined. If it is not a parseable non-empty
                // Guid, the result is null even when a later duplicate would parse.
                return Guid.TryParse(value, out var keyQuestionId) && keyQuestionId != Guid.Empty
                    ? keyQuestionId
                    : null;
            }
        }
        catch
        {
        }

        return null;
    }

    public static bool IsConfiguredKeyQuestion(Guid questionId, IEnumerable<Bio.Models.form_card>? cards)
    {
        // A null card sequence gives false, as does a question that no card names as its key
        // question.
        return cards?.Any(card => GetKeyQuestionId(card) == questionId) == true;
    }

    /// <summary>
    /// A string collection yields its first non-blank entry, trimmed, so ["", " A "] gives "A". Any
    /// other object is trimmed from ToString, and a blank result becomes null.
    /// </summary>
    public static string? GetSingleAnswerText(object? answer)
    {
        if (answer == null)
        {
            return null;
        }

        if (answer is IEnumerable<string> stringValues && answer is not string)
        {
            return stringValues.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        }

        var text = answer.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Returns false without filtering when there are no publish keys, the subscriber has no
    /// sub-card, the subscriber's scope is unresolved, or no publish key resolves a scope. In that
    /// case the output keeps the copy made below.
    /// </summary>
    public static bool TryFilterPublishKeysByKeyQuestionScope(
        IReadonlyFormsetDatabox dataObject,
        IReadOnlyCollection<QuestionKey>? publishKeys,
        QuestionKey? subscribeKey,
        IReadOnlyDictionary<Guid, Bio.Models.form_card?> cardsById,
        IReadOnlyDictionary<Guid, Bio.Models.form_question?> questionsById,
        out List<QuestionKey> filteredPublishKeys)
    {
        // The copy is set first so that every false return hands back the original keys. A null
        // input gives an empty list.
        filteredPublishKeys = publishKeys?.ToList() ?? [];
        if (publishKeys == null || publishKeys.Count == 0 ||
            subscribeKey == null ||
            subscribeKey.Value.SubCardId == null)
        {
            return false;
        }

        var subscribeSubCardId = subscribeKey.Value.SubCardId.Value;
        if (!TryResolveKeyScope(dataObject, subscribeSubCardId, cardsById, questionsById, out var expectedScope))
        {
            return false;
        }

        // On the filtering path, keys with no sub-card or with no resolvable scope are dropped.
        var eligibleKeys = publishKeys
            .Where(key => key.SubCardId != null)
            .Select(key => new
            {
                Key = key,
                HasScope = TryResolveKeyScope(dataObject, key.SubCardId!.Value, cardsById, questionsById, out var scope),
                Scope = scope
            })
            .Where(item => item.HasScope)
            .ToList();
        if (eligibleKeys.Count == 0)
        {
            return false;
        }

        // If the subscriber has no usable key answer, nothing can match. The result is an empty
        // list reported as a successful filter.
        if (!TryGetKeyAnswerText(
                dataObject,
                expectedScope.KeyQuestionId,
                expectedScope.CardId,
                expectedScope.SubCardId,
                out var subscribeKeyAnswer) ||
            string.IsNullOrWhiteSpace(subscribeKeyAnswer))
        {
            filteredPublishKeys = [];
            return true;
        }

        // Matching is ordinal on the trimmed text, so "A" and "a" differ. Each publish key is read
        // in its own resolved scope, not the subscriber's.
        filteredPublishKeys = eligibleKeys
            .Where(item => TryGetKeyAnswerText(
                    dataObject,
                   item.Scope.KeyQuestionId,
                   item.Scope.CardId,
                   item.Scope.SubCardId,
                   out var keyAnswer) &&
                string.Equals(keyAnswer, subscribeKeyAnswer, StringComparison.Ordinal))
            .Select(item => item.Key)
            .ToList();
        return true;
    }

    /// <summary>
    /// Does the same as the key variant but for sub-card ids. Null ids are dropped, and the
    /// survivors are returned as Guid? values. Eligibility is checked before the subscriber's
    /// scope, but either failure returns false with the unfiltered copy.
    /// </summary>
    public static bool TryFilterPublishSubCardIdsByKeyQuestionScope(
        IReadonlyFormsetDatabox dataObject,
        IReadOnlyCollection<Guid?>? publishSubCardIds,
        QuestionKey? subscribeKey,
        IReadOnlyDictionary<Guid, Bio.Models.form_card?> cardsById,
        IReadOnlyDictionary<Guid, Bio.Models.form_question?> questionsById,
        out List<Guid?> filteredPublishSubCardIds)
    {
        filteredPublishSubCardIds = publishSubCardIds?.ToList() ?? [];
        if (publishSubCardIds == null || publishSubCardIds.Count == 0 ||
            subscribeKey == null ||
            subscribeKey.Value.SubCardId == null)
        {
            return false;
        }

        var eligibleSubCards = publishSubCardIds
            .Where(subCardId => subCardId != null)
            .Select(subCardId => subCardId!.Value)
            .Select(subCardId => new
            {
                SubCardId = subCardId,
                HasScope = TryResolveKeyScope(dataObject, subCardId, cardsById, questionsById, out var scope),
                Scope = scope
            })
            .Where(item => item.HasScope)
            .ToList();
        if (eligibleSubCards.Count == 0)
        {
            return false;
        }

        var subscribeSubCardId = subscribeKey.Value.SubCardId.Value;
        if (!TryResolveKeyScope(dataObject, subscribeSubCardId, cardsById, questionsById, out var expectedScope))
        {
            return false;
        }

        if (!TryGetKeyAnswerText(
                dataObject,
                expectedScope.KeyQuestionId,
                expectedScope.CardId,
                expectedScope.SubCardId,
                out var subscribeKeyAnswer) ||
            string.IsNullOrWhiteSpace(subscribeKeyAnswer))
        {
            filteredPublishSubCardIds = [];
            return true;
        }

        filteredPublishSubCardIds = eligibleSubCards
            .Where(item => TryGetKeyAnswerText(
                    dataObject,
                    item.Scope.KeyQuestionId,
                    item.Scope.CardId,
                    item.Scope.SubCardId,
                    out var keyAnswer) &&
                string.Equals(keyAnswer, subscribeKeyAnswer, StringComparison.Ordinal))
            .Select(item => (Guid?)item.SubCardId)
            .ToList();
        return true;
    }

    /// <summary>
    /// Walks from the given sub-card up through its parents. At each level it asks whether the
    /// owner card configures a key question present in questionsById and valid. The first hit wins.
    /// For example, if child C's card has none but parent P's card names valid question Q, the
    /// scope is (P's card, P, Q).
    /// </summary>
    static bool TryResolveKeyScope(
        IReadonlyFormsetDatabox dataObject,
        Guid subCardId,
        IReadOnlyDictionary<Guid, Bio.Models.form_card?> cardsById,
        IReadOnlyDictionary<Guid, Bio.Models.form_question?> questionsById,
        out KeyQuestionScope scope)
    {
        scope = default;

        var currentSubCardId = subCardId;
        var visited = new HashSet<Guid>();
        // The visited set stops a cyclic parent chain. When a sub-card repeats, the loop exits and
        // the method returns false.
        while (visited.Add(currentSubCardId))
        {
            if (dataObject.TryGetSubCardOwnerCardId(currentSubCardId, out var ownerCardId) &&
                cardsById.TryGetValue(ownerCardId, out var ownerCard))
            {
                var configuredKeyQuestionId = GetKeyQuestionId(ownerCard);
                if (configuredKeyQuestionId != null &&
                    questionsById.TryGetValue(configuredKeyQuestionId.Value, out var keyQuestion) &&
                    keyQuestion != null &&
                    IsValidKeyQuestion(keyQuestion))
                {
                    scope = new KeyQuestionScope(ownerCardId, currentSubCardId, configuredKeyQuestionId.Value);
                    return true;
                }
            }

            // A missing or null parent ends the walk without a scope.
            if (!dataObject.TryGetSubCardParent(currentSubCardId, out var parentSubCardId) ||
                parentSubCardId == null)
            {
                return false;
            }

            currentSubCardId = parentSubCardId.Value;
        }

        return false;
    }

    /// <summary>
    /// The data type must equal the choice literal exactly, and multi-choice questions are
    /// rejected, because a key must have one comparable answer.
    /// </summary>
    public static bool IsValidKeyQuestion(Bio.Models.form_question question)
    {
        return string.Equals(question.data_type, "选择", StringComparison.Ordinal) &&
               !question.select_is_multiple_choice;
    }

    /// <summary>
    /// Collects every key of the key question. Those on preferredCardId are preferred, and all keys
    /// are used if none match. QuestionKeyMatcher picks the key for subCardId, and the answer is
    /// then normalized by GetSingleAnswerText. Returns true only for a non-blank answer.
    /// </summary>
    public static bool TryGetKeyAnswerText(
        IReadonlyFormsetDatabox dataObject,
        Guid keyQuestionId,
        Guid preferredCardId,
        Guid subCardId,
        out string? keyAnswer)
    {
        keyAnswer = null;

        var keyQuestionKeys = dataObject.GetQuestionKeysForQuestionId(keyQuestionId);
        if (keyQuestionKeys == null || keyQuestionKeys.Count == 0)
        {
            return false;
        }

        var preferred = keyQuestionKeys.Where(key => key.CardId == preferredCardId).ToList();
        var keys = preferred.Count > 0 ? preferred : keyQuestionKeys;
        if (!QuestionKeyMatcher.TryFindMatchingQuestionKey(dataObject, keys, subCardId, out var keyQuestionKey) ||
            !dataObject.TryGetQuestionAnswer(keyQuestionKey!, out var keyAnswerRaw))
        {
            return false;
        }

        keyAnswer = GetSingleAnswerText(keyAnswerRaw);
        return !string.IsNullOrWhiteSpace(keyAnswer);
    }

    /// <summary>
    /// SubCardId is the level where the key question was found, which may be an ancestor of the
    /// sub-card that started the walk.
    /// </summary>
    readonly record struct KeyQuestionScope(Guid CardId, Guid SubCardId, Guid KeyQuestionId);
}
