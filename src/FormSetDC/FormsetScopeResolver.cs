/*
 * Works out which multiple-type card owns a card's scope, and whether a card is visible for a
 * given sub-card instance. Self visibility checks the databox's per-sub-card status table in
 * stages: exact entries first, then entries on sub-cards nested beneath the given one, then
 * entries on ancestor sub-cards. If none match, it falls back to the databox's unscoped card
 * visibility. Effective visibility adds a recursive climb through parent cards, translating the
 * sub-card id at each level. It can store results in a cache the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bio.Models;

namespace Bio.Core.FormSetDC
{
    internal static class FormsetScopeResolver
    {
        /// <summary>
        /// Builds an id lookup from the form set's cards and delegates to the lookup overload;
        /// ToDictionary throws if two cards share an id.
        /// </summary>
        public static bool TryFindScopeOwnerCardId(form_form_set? formSet, Guid cardId, out Guid scopeOwnerCardId)
        {
            scopeOwnerCardId = Guid.Empty;
            if (formSet?.form_card is null || formSet.form_card.Count == 0)
                return false;

            var cardLookup = formSet.form_card.ToDictionary(card => card.id, card => card);
            return TryFindScopeOwnerCardId(cardLookup, cardId, out scopeOwnerCardId);
        }

        /// <summary>
        /// Prefers the nearest ancestor card of type multiple, compared case-insensitively; failing
        /// that, it takes a multiple card whose related_form_id equals this card's form_id. A
        /// parent id absent from the lookup returns false at once, without trying the related-form
        /// match.
        /// </summary>
        public static bool TryFindScopeOwnerCardId(IReadOnlyDictionary<Guid, form_card>? cardLookup, Guid cardId, out Guid scopeOwnerCardId)
        {
            scopeOwnerCardId = Guid.Empty;
            if (cardLookup is null || cardLookup.Count == 0)
                return false;

            if (!cardLookup.TryGetValue(cardId, out var card))
                return false;

            Guid? currentParentId = card.parent_id;
            // A null or empty parent id marks the top of the chain.
            while (currentParentId.HasValue && currentParentId.Value != Guid.Empty)
            {
                if (!cardLookup.TryGetValue(currentParentId.Value, out var parentCard))
                    return false;
                if (string.Equals(parentCard.type, "multiple", StringComparison.OrdinalIgnoreCase))
                {
                    scopeOwnerCardId = parentCard.id;
                    return true;
                }
                currentParentId = parentCard.parent_id;
            }

            if (card.form_id == Guid.Empty)
                return false;

            // If several multiple cards link the same form, dictionary enumeration order decides
            // which one is returned.
            foreach (var multipleCard in cardLookup.Values)
            {
                if (!string.Equals(multipleCard.type, "multiple", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!multipleCard.related_form_id.HasValue || multipleCard.related_form_id.Value != card.form_id)
                    continue;

                scopeOwnerCardId = multipleCard.id;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ignores parent cards; IsCardEffectivelyVisible combines this result with the parent
        /// chain. A null databox counts as visible.
        /// </summary>
        public static bool IsCardSelfVisible(form_form_set? formSet, FormsetDatabox dataObject, Guid cardId, Guid? subCardId)
        {
            if (dataObject is null) return true;

            var candidates = GetVisibilitySubCardCandidates(formSet, dataObject, cardId, subCardId).ToList();

            foreach (var candidateSubCardId in candidates)
            {
                // An exact scoped entry wins, checked first for the resolved sub-card and then for
                // the caller's id.
                if (candidateSubCardId.HasValue && dataObject.ScopedCardVisibleStatus.TryGetValue((cardId, candidateSubCardId), out var scopedVisible))
                    return scopedVisible;
            }

            // Takes entries for this card whose sub-card lies at or beneath subCardId; one visible
            // entry is enough, so statuses false and true give true.
            var localScopedStatuses = FindLocalScopedStatuses(dataObject, cardId, subCardId).ToList();
            if (localScopedStatuses.Count > 0)
                return localScopedStatuses.Any(visible => visible);

            foreach (var candidateSubCardId in candidates)
            {
                if (TryFindAncestorScopedStatus(dataObject, cardId, candidateSubCardId, out var ancestorScopedVisible))
                    return ancestorScopedVisible;
            }

            // Last fallback is the card-level visibility held outside any sub-card scope; the try
            // result is not checked, so the out value is returned as is.
            dataObject.TryGetCardVisibility(cardId, out var legacyVisible);
            return legacyVisible;
        }

        /// <summary>
        /// A card counts as visible only if it and every ancestor card reached through parent_id
        /// are self-visible. The sub-card id is resolved to this card's own instance, then mapped
        /// to the parent's instance for the recursive call. Entries are added with TryAdd, so the
        /// first result stored for a key is kept.
        /// </summary>
        public static bool IsCardEffectivelyVisible(form_form_set? formSet, FormsetDatabox dataObject, Guid cardId, Guid? subCardId, IDictionary<(Guid cardId, Guid? subCardId), bool>? cache = null)
        {
            if (dataObject is null) return true;

            var cacheKey = (cardId, subCardId);
            if (cache is not null && cache.TryGetValue(cacheKey, out var cachedEffectiveVisible))
                return cachedEffectiveVisible;

            var effectiveSubCardId = ResolveScopedSubCardId(formSet, dataObject, cardId, subCardId);

            var selfVisible = IsCardSelfVisible(formSet, dataObject, cardId, subCardId);
            if (!selfVisible)
            {
                cache?.TryAdd(cacheKey, false);
                return false;
            }

            // A card missing from the form set, or one with no parent, ends the climb as visible.
            var currentCard = formSet?.form_card?.FirstOrDefault(c => c.id == cardId);
            if (currentCard is null || currentCard.parent_id is null || currentCard.parent_id == Guid.Empty)
            {
                cache?.TryAdd(cacheKey, true);
                return true;
            }

            var parentCardId = currentCard.parent_id.Value;
            var parentScopeSubCardId = ResolveParentSubCardId(dataObject, cardId, effectiveSubCardId);
            var result = IsCardEffectivelyVisible(formSet, dataObject, parentCardId, parentScopeSubCardId, cache);
            cache?.TryAdd(cacheKey, result);
            return result;
        }

        /// <summary>
        /// Maps a sub-card id owned by an ancestor card down to the matching instance of cardId. It
        /// records the cards from cardId up to the owner, then walks back down, following the only
        /// child sub-card at each level. Example: owner A holds s1, B sits under A and C under B;
        /// for C the stack pops B then C, and if s1 has one B child b1 and b1 one C child c1, the
        /// result is c1.
        /// </summary>
        public static Guid? ResolveScopedSubCardId(form_form_set? formSet, FormsetDatabox dataObject, Guid cardId, Guid? subCardId)
        {
            if (!subCardId.HasValue || dataObject is null) return subCardId;
            if (formSet?.form_card is null) return subCardId;
            if (!dataObject.TryGetSubCardOwnerCardId(subCardId.Value, out var resolvedOwnerCardId)) return subCardId;
            if (resolvedOwnerCardId == cardId) return subCardId;

            var currentCard = formSet.form_card.FirstOrDefault(c => c.id == cardId);
            if (currentCard is null) return subCardId;

            var chain = new Stack<Guid>();
            // If the owner is not an ancestor of cardId, the climb reaches a root or a missing
            // card and the input id is returned.
            while (currentCard.id != resolvedOwnerCardId)
            {
                chain.Push(currentCard.id);
                if (currentCard.parent_id is null || currentCard.parent_id == Guid.Empty) return subCardId;
                currentCard = formSet.form_card.FirstOrDefault(c => c.id == currentCard.parent_id.Value);
                if (currentCard is null) return subCardId;
            }

            var descendantSubCardId = subCardId.Value;
            while (chain.Count > 0)
            {
                var cardWithinChain = chain.Pop();
                var children = dataObject.GetSubCardIdList(cardWithinChain, descendantSubCardId);
                // A level with no children keeps the current id; more than one child is ambiguous,
                // so the deepest unambiguous id found so far is returned.
                if (children.Count == 0) continue;
                if (children.Count > 1) return descendantSubCardId;
                descendantSubCardId = children[0];
            }

            return descendantSubCardId;
        }

        /// <summary>
        /// Steps up one level only when the sub-card belongs to cardId itself. A different owner
        /// leaves the id unchanged; an unknown parent gives null.
        /// </summary>
        public static Guid? ResolveParentSubCardId(FormsetDatabox dataObject, Guid cardId, Guid? subCardId)
        {
            if (!subCardId.HasValue || dataObject is null) return subCardId;
            if (!dataObject.TryGetSubCardOwnerCardId(subCardId.Value, out var ownerCardId)) return subCardId;
            if (ownerCardId != cardId) return subCardId;
            if (!dataObject.TryGetSubCardParent(subCardId.Value, out var parentSubCardId)) return null;
            return parentSubCardId;
        }

        /// <summary>
        /// Follows parent links upward from subCardId. It returns true if it meets rootSubCardId,
        /// counting subCardId itself, and false once the chain ends.
        /// </summary>
        public static bool IsSubCardInScope(IReadonlyFormsetDatabox dataObject, Guid subCardId, Guid rootSubCardId)
        {
            var currentSubCardId = subCardId;
            while (true)
            {
                if (currentSubCardId == rootSubCardId) return true;
                if (!dataObject.TryGetSubCardParent(currentSubCardId, out var parentSubCardId)) return false;
                if (!parentSubCardId.HasValue) return false;
                currentSubCardId = parentSubCardId.Value;
            }
        }

        /// <summary>
        /// Yields the resolved sub-card first and the caller's id second, only when they differ, so
        /// exact lookups prefer the card's own instance.
        /// </summary>
        private static IEnumerable<Guid?> GetVisibilitySubCardCandidates(form_form_set? formSet, FormsetDatabox dataObject, Guid cardId, Guid? subCardId)
        {
            var effectiveSubCardId = ResolveScopedSubCardId(formSet, dataObject, cardId, subCardId);
            yield return effectiveSubCardId;
            if (subCardId != effectiveSubCardId)
                yield return subCardId;
        }

        /// <summary>
        /// Scans the whole status table, checking each entry's sub-card against the root by walking
        /// up its parent chain.
        /// </summary>
        private static IEnumerable<bool> FindLocalScopedStatuses(FormsetDatabox dataObject, Guid cardId, Guid? rootSubCardId)
        {
            if (!rootSubCardId.HasValue) yield break;

            foreach (var kv in dataObject.ScopedCardVisibleStatus)
            {
                if (kv.Key.cardId != cardId || kv.Key.subCardId is null) continue;
                if (IsSubCardInScope(dataObject, kv.Key.subCardId.Value, rootSubCardId.Value))
                    yield return kv.Value;
            }
        }

        /// <summary>
        /// Checks each ancestor of subCardId for an entry for this card, nearest first, with
        /// subCardId itself excluded; the first match decides.
        /// </summary>
        private static bool TryFindAncestorScopedStatus(
            FormsetDatabox dataObject,
            Guid cardId,
            Guid? subCardId,
            out bool scopedVisible)
        {
            scopedVisible = false;
            if (!subCardId.HasValue) return false;

            var currentSubCardId = subCardId.Value;
            while (true)
            {
                if (!dataObject.TryGetSubCardParent(currentSubCardId, out var parentSubCardId))
                    break;
                if (!parentSubCardId.HasValue)
                    break;

                if (dataObject.ScopedCardVisibleStatus.TryGetValue((cardId, parentSubCardId), out scopedVisible))
                    return true;

                currentSubCardId = parentSubCardId.Value;
            }

            return false;
        }
    }
}
