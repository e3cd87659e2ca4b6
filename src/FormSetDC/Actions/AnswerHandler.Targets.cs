using Microsoft.EntityFrameworkCore;
using Bio.Models;

namespace Bio.Core.FormSetDC.Actions;

public partial class AnswerHandler
{
    /// <summary>
    /// Subscriber ids name cards or questions. A subscribed card brings every descendant card
    /// (targetCards) and all their questions; a subscribed question comes alone. The top-level
    /// cards of a form that a "multiple" card relates to (related_form_id) count as that card's
    /// children, as FormsetScopeResolver scopes them. Each question carries its own card id, so
    /// questions inside cards whose rows are deleted can be skipped.
    /// </summary>
    private static List<AnswerClearTargetQuestion> ResolveTargetQuestions(
        CubeDbContext context,
        List<Guid> subscribeIds,
        out List<AnswerClearTargetCard> targetCards)
    {
        var subscribedQuestions = context.form_question
            .AsNoTracking()
            .Where(question => subscribeIds.Contains(question.id))
            .Select(question => new AnswerClearTargetQuestion(question.id, question.data_type ?? string.Empty, question.card_id))
            .ToList();

        var formSetIds = context.form_card
            .AsNoTracking()
            .Where(card => subscribeIds.Contains(card.id))
            .Select(card => card.form_set_id)
            .Distinct()
            .ToList();
        var cards = context.form_card
            .AsNoTracking()
            .Where(card => formSetIds.Contains(card.form_set_id))
            .Select(card => new AnswerClearTargetCard(card.id, card.parent_id, card.type, card.related_form_id, card.form_id))
            .ToList();

        var relatedFormOwners = cards
            .Where(card => IsMultipleCard(card.Type) && card.RelatedFormId.HasValue)
            .GroupBy(card => card.RelatedFormId!.Value)
            .ToDictionary(group => group.Key, group => group.First().Id);
        var allCards = cards
            .Select(card => card.ParentId == null &&
                            relatedFormOwners.TryGetValue(card.FormId, out var ownerId) &&
                            ownerId != card.Id
                ? card with { ParentId = ownerId }
                : card)
            .ToList();

        targetCards = ResolveTargetCards(allCards, allCards.Where(card => subscribeIds.Contains(card.Id)).ToList());

        var targetCardIds = targetCards.Select(card => card.Id).ToList();
        var cardQuestions = context.form_question
            .AsNoTracking()
            .Where(question => targetCardIds.Contains(question.card_id))
            .OrderBy(question => question.sort_index)
            .Select(question => new AnswerClearTargetQuestion(question.id, question.data_type ?? string.Empty, question.card_id))
            .ToList();

        return DistinctTargetQuestions(cardQuestions.Concat(subscribedQuestions));
    }
}
