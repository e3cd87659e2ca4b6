/*
 * Picks the one QuestionKey from a candidate set that fits a target sub-card, using an optional
 * databox for sub-card links, parents, owner cards and answers. With no target, only keys without
 * a sub-card are weighed, narrowed by preferred card, answered state or being the sole such key.
 * With a target, an exact sub-card match wins first, then a match on any sub-card reached through
 * links and parents, then the key nearest below one of those scope roots by parent hops. The
 * helpers are stateless and return false with a default key whenever the choice is not unique.
 */
namespace Bio.Core.FormSetDC.Actions;

internal static class QuestionKeyMatcher
{
    /// <summary>
    /// Tries the stages in a fixed order and stops at the first success: default lookup when there
    /// is no target, exact match, scope-root match, then nearest scoped branch. An empty or null
    /// candidate set returns false at once.
    /// </summary>
    public static bool TryFindMatchingQuestionKey(
        IReadonlyFormsetDatabox? dataObject,
        IReadOnlyCollection<QuestionKey> candidateKeys,
        Guid? targetSubCardId,
        out QuestionKey matchingKey,
        Guid? preferredCardId = null)
    {
        matchingKey = default;

        if (candidateKeys is null || candidateKeys.Count == 0)
        {
            return false;
        }

        if (!targetSubCardId.HasValue)
        {
            return TryFindDefaultQuestionKey(dataObject, candidateKeys, preferredCardId, out matchingKey);
        }

        if (TryFindExactSubCardKey(candidateKeys, targetSubCardId.Value, out matchingKey))
        {
            return true;
        }

        // Without a databox no links or parents can be followed, so only the exact match above is
        // possible.
        if (dataObject is null)
        {
            return false;
        }

        var scopeRootSubCardIds = GetScopeRootSubCardIds(dataObject, targetSubCardId.Value);

        foreach (var scopeRootSubCardId in scopeRootSubCardIds)
        {
            // The target is already tried above, and GetScopeRootSubCardIds always lists it first.
            if (scopeRootSubCardId == targetSubCardId.Value)
            {
                continue;
            }

            // Roots are tried in breadth-first discovery order, so a sub-card fewer steps from the
            // target is matched before a farther one.
            if (TryFindExactSubCardKey(candidateKeys, scopeRootSubCardId, out matchingKey))
            {
                return true;
            }
        }

        return TryFindScopedBranchKey(dataObject, candidateKeys, targetSubCardId.Value, scopeRootSubCardIds, out matchingKey);
    }

    /// <summary>
    /// Databox-free overload: the scoped stages and the answered-key checks are skipped, leaving
    /// exact match, preferred card and single-default selection.
    /// </summary>
    public static bool TryFindMatchingQuestionKey(
        IReadOnlyCollection<QuestionKey> candidateKeys,
        Guid? targetSubCardId,
        out QuestionKey matchingKey,
        Guid? preferredCardId = null)
    {
        return TryFindMatchingQuestionKey(null, candidateKeys, targetSubCardId, out matchingKey, preferredCardId);
    }

    /// <summary>
    /// Cascade over keys without a sub-card. For example, keys on cards A and B with preferred card
    /// A return A's key; if A held two keys, answered state decides instead.
    /// </summary>
    private static bool TryFindDefaultQuestionKey(
        IReadonlyFormsetDatabox? dataObject,
        IReadOnlyCollection<QuestionKey> candidateKeys,
        Guid? preferredCardId,
        out QuestionKey matchingKey)
    {
        var defaultKeys = candidateKeys
            .Where(key => !key.SubCardId.HasValue)
            .ToList();

        if (defaultKeys.Count == 0)
        {
            matchingKey = default;
            return false;
        }

        if (preferredCardId.HasValue)
        {
            var preferredCardKeys = defaultKeys
                .Where(key => key.CardId == preferredCardId.Value)
                .ToList();

            // Zero or several keys on the preferred card fall through to the later checks rather
            // than failing.
            if (preferredCardKeys.Count == 1)
            {
                matchingKey = preferredCardKeys[0];
                return true;
            }
        }

        if (dataObject is not null)
        {
            var answeredKeys = defaultKeys
                .Where(key => HasMeaningfulAnswer(dataObject, key))
                .ToList();

            // A single answered key wins even if it is not on the preferred card.
            if (answeredKeys.Count == 1)
            {
                matchingKey = answeredKeys[0];
                return true;
            }

            // Several answered keys are narrowed further by the preferred card.
            if (preferredCardId.HasValue)
            {
                var preferredAnsweredKeys = answeredKeys
                    .Where(key => key.CardId == preferredCardId.Value)
                    .ToList();

                if (preferredAnsweredKeys.Count == 1)
                {
                    matchingKey = preferredAnsweredKeys[0];
                    return true;
                }
            }
        }

        // A lone default key is returned even when it has no answer.
        if (defaultKeys.Count == 1)
        {
            matchingKey = defaultKeys[0];
            return true;
        }

        matchingKey = default;
        return false;
    }

    /// <summary>
    /// Returns the first key in the collection's enumeration order whose sub-card equals the
    /// target.
    /// </summary>
    private static bool TryFindExactSubCardKey(
        IReadOnlyCollection<QuestionKey> candidateKeys,
        Guid targetSubCardId,
        out QuestionKey matchingKey)
    {
        foreach (var candidateKey in candidateKeys)
        {
            if (candidateKey.SubCardId == targetSubCardId)
            {
                matchingKey = candidateKey;
                return true;
            }
        }

        matchingKey = default;
        return false;
    }

    /// <summary>
    /// Breadth-first walk from the target over TryGetLinkedSubCardId, GetLinkedSubCardIdList and
    /// parents. The visited set stops cycles and repeats, so each sub-card appears once, target
    /// first.
    /// </summary>
    private static List<Guid> GetScopeRootSubCardIds(IReadonlyFormsetDatabox dataObject, Guid targetSubCardId)
    {
        var roots = new List<Guid>();
        var pending = new Queue<Guid>();
        var visited = new HashSet<Guid>();

        pending.Enqueue(targetSubCardId);

        while (pending.Count > 0)
        {
            var currentSubCardId = pending.Dequeue();
            if (!visited.Add(currentSubCardId))
            {
                continue;
            }

            roots.Add(currentSubCardId);

            if (dataObject.TryGetLinkedSubCardId(currentSubCardId, out var linkedSubCardId))
            {
                pending.Enqueue(linkedSubCardId);
            }

            foreach (var relatedSubCardId in dataObject.GetLinkedSubCardIdList(currentSubCardId))
            {
                pending.Enqueue(relatedSubCardId);
            }

            // A missing or null parent ends the upward walk from this node.
            if (dataObject.TryGetSubCardParent(currentSubCardId, out var parentSubCardId) && parentSubCardId.HasValue)
            {
                pending.Enqueue(parentSubCardId.Value);
            }
        }

        return roots;
    }

    /// <summary>
    /// Chooses the candidate with the fewest parent hops up to any scope root. For example, a
    /// candidate whose parent's parent is a root has distance 2 and beats one at distance 3. A tie
    /// at the best distance between unequal keys returns false, but a later strictly closer
    /// candidate clears it.
    /// </summary>
    private static bool TryFindScopedBranchKey(
        IReadonlyFormsetDatabox dataObject,
        IReadOnlyCollection<QuestionKey> candidateKeys,
        Guid targetSubCardId,
        IReadOnlyCollection<Guid> scopeRootSubCardIds,
        out QuestionKey matchingKey)
    {
        matchingKey = default;

        var candidateSubCardKeys = NarrowScopedCandidates(dataObject, candidateKeys, targetSubCardId);

        var bestDistance = int.MaxValue;
        QuestionKey bestKey = default;
        var hasBestKey = false;
        var hasAmbiguousTie = false;

        foreach (var candidateKey in candidateSubCardKeys)
        {
            // The null-forgiving access holds because NarrowScopedCandidates keeps only keys that
            // have a sub-card.
            var candidateSubCardId = candidateKey.SubCardId!.Value;
            var minDistance = int.MaxValue;
            var hasMatchingRoot = false;

            foreach (var scopeRootSubCardId in scopeRootSubCardIds)
            {
                if (!TryGetDistanceToScopeRoot(dataObject, candidateSubCardId, scopeRootSubCardId, out var distanceToScopeRoot))
                {
                    continue;
                }

                hasMatchingRoot = true;

                if (distanceToScopeRoot < minDistance)
                {
                    minDistance = distanceToScopeRoot;
                }
            }

            // Candidates that reach no scope root by parents are not considered at all.
            if (!hasMatchingRoot)
            {
                continue;
            }

            if (!hasBestKey || minDistance < bestDistance)
            {
                bestDistance = minDistance;
                bestKey = candidateKey;
                hasBestKey = true;
                hasAmbiguousTie = false;
            }
            else if (minDistance == bestDistance && !candidateKey.Equals(bestKey))
            {
                hasAmbiguousTie = true;
            }
        }

        if (hasAmbiguousTie)
        {
            matchingKey = default;
            return false;
        }

        matchingKey = bestKey;
        return hasBestKey;
    }

    /// <summary>
    /// Each filter is applied only when it keeps at least one key and drops at least one; otherwise
    /// the next filter, or the full sub-card set, is used. For example, three candidates with one
    /// linked to the target narrow to that one.
    /// </summary>
    private static List<QuestionKey> NarrowScopedCandidates(
        IReadonlyFormsetDatabox dataObject,
        IReadOnlyCollection<QuestionKey> candidateKeys,
        Guid targetSubCardId)
    {
        var candidateSubCardKeys = candidateKeys
            .Where(key => key.SubCardId.HasValue)
            .ToList();

        if (candidateSubCardKeys.Count <= 1)
        {
            return candidateSubCardKeys;
        }

        var linkedCandidates = FilterByLinkedRelation(dataObject, candidateSubCardKeys, targetSubCardId);
        if (linkedCandidates.Count > 0 && linkedCandidates.Count < candidateSubCardKeys.Count)
        {
            return linkedCandidates;
        }

        // The owner-card filter runs only when the link filter did not narrow the set.
        if (dataObject.TryGetSubCardOwnerCardId(targetSubCardId, out var targetOwnerCardId))
        {
            var sameOwnerCandidates = candidateSubCardKeys
                .Where(candidateKey =>
                    dataObject.TryGetSubCardOwnerCardId(candidateKey.SubCardId!.Value, out var candidateOwnerCardId) &&
                    candidateOwnerCardId == targetOwnerCardId)
                .ToList();

            if (sameOwnerCandidates.Count > 0 && sameOwnerCandidates.Count < candidateSubCardKeys.Count)
            {
                return sameOwnerCandidates;
            }
        }

        return candidateSubCardKeys;
    }

    private static List<QuestionKey> FilterByLinkedRelation(
        IReadonlyFormsetDatabox dataObject,
        IReadOnlyCollection<QuestionKey> candidateKeys,
        Guid targetSubCardId)
    {
        // The target itself is part of the related set, alongside its linked sub-card and
        // back-linked list.
        var relatedSubCardIds = new HashSet<Guid> { targetSubCardId };

        if (dataObject.TryGetLinkedSubCardId(targetSubCardId, out var linkedSubCardId))
        {
            relatedSubCardIds.Add(linkedSubCardId);
        }

        foreach (var backLinkedSubCardId in dataObject.GetLinkedSubCardIdList(targetSubCardId))
        {
            relatedSubCardIds.Add(backLinkedSubCardId);
        }

        return candidateKeys
            .Where(candidateKey =>
                candidateKey.SubCardId.HasValue &&
                IsLinkedCandidate(dataObject, candidateKey.SubCardId.Value, relatedSubCardIds))
            .ToList();
    }

    /// <summary>
    /// A candidate counts when it is in the related set or its own linked sub-card is; only one
    /// link hop is followed.
    /// </summary>
    private static bool IsLinkedCandidate(
        IReadonlyFormsetDatabox dataObject,
        Guid candidateSubCardId,
        IReadOnlySet<Guid> relatedSubCardIds)
    {
        if (relatedSubCardIds.Contains(candidateSubCardId))
        {
            return true;
        }

        return dataObject.TryGetLinkedSubCardId(candidateSubCardId, out var linkedSubCardId) &&
            relatedSubCardIds.Contains(linkedSubCardId);
    }

    /// <summary>
    /// Missing or null answers, blank strings, empty arrays and empty ICollection values are not
    /// meaningful.
    /// </summary>
    internal static bool HasMeaningfulAnswer(IReadonlyFormsetDatabox dataObject, QuestionKey key)
    {
        if (!dataObject.TryGetQuestionAnswer(key, out var answerValue))
        {
            return false;
        }

        if (answerValue is null)
        {
            return false;
        }

        if (answerValue is string text)
        {
            return !string.IsNullOrWhiteSpace(text);
        }

        if (answerValue.GetType().IsArray)
        {
            return ((Array)answerValue).Length > 0;
        }

        // Any other value, such as a number or a boolean, counts as answered whatever its content.
        return answerValue is not System.Collections.ICollection collection || collection.Count > 0;
    }

    /// <summary>
    /// Walks parents upward from the candidate counting hops; a candidate equal to the root has
    /// distance 0. Reaching the top of the chain before the root yields false and distance -1.
    /// </summary>
    private static bool TryGetDistanceToScopeRoot(
        IReadonlyFormsetDatabox dataObject,
        Guid candidateSubCardId,
        Guid scopeRootSubCardId,
        out int distance)
    {
        distance = 0;
        var currentSubCardId = candidateSubCardId;

        while (true)
        {
            if (currentSubCardId == scopeRootSubCardId)
            {
                return true;
            }

            if (!dataObject.TryGetSubCardParent(currentSubCardId, out var parentSubCardId) || parentSubCardId is null)
            {
                distance = -1;
                return false;
            }

            currentSubCardId = parentSubCardId.Value;
            distance++;
        }
    }
}
