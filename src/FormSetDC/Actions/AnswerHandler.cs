/*
 * Turns a linker rule into clearing changes on a form data box: when a published question's value
 * change passes the rule's trigger, subscribed answers, consumable usages or whole sub-card rows
 * are cleared. Clear checks the rule, parses its JSON parameters into a config and collects the
 * matching publisher changes. It then loads target questions and cards from a database context
 * created for that call. Cards of the multiple type get row deletions, and questions on those
 * cards or their descendant cards are then skipped for answer clearing. The scope setting chooses
 * between clearing every row of a target and only the rows tied to the triggering rows.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Bio.Models;

namespace Bio.Core.FormSetDC.Actions;

public partial class AnswerHandler
{
    private readonly ILogger<AnswerHandler> _logger;
    /// <summary>
    /// A context is created inside each Clear call and disposed when the call ends, so the handler
    /// keeps no context between calls.
    /// </summary>
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;

    public AnswerHandler(
        ILogger<AnswerHandler> logger,
        IDbContextFactory<CubeDbContext> contextFactory)
    {
        _logger = logger;
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Builds the changes produced when a published answer change satisfies this rule's trigger.
    /// Returns null when the rule has no publisher or subscriber, when its parameters do not parse,
    /// when no change matches, or when nothing would be cleared, so callers treat null as "no effect".
    /// </summary>
    public DataboxChanges? Clear(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
    {
        if (linkerRule.publish_obj_id == null || linkerRule.publish_obj_id.Count == 0)
        {
            _logger.LogInformation("规则 {RuleId}: Answer.Clear 至少需要 1 个发布者。", linkerRule.id);
            return null;
        }

        if (linkerRule.subscribe_obj_id == null || linkerRule.subscribe_obj_id.Count == 0)
        {
            _logger.LogInformation("规则 {RuleId}: Answer.Clear 至少需要 1 个订阅者。", linkerRule.id);
            return null;
        }

        // A missing or blank parameter string yields the defaults: any change triggers, exact
        // matching, same-row scope. An unparsable one leaves the rule without effect.
        var config = ParseConfig(linkerRule.parameters);
        if (config == null)
        {
            _logger.LogWarning("规则 {RuleId}: Answer.Clear 参数无法解析: {Parameters}", linkerRule.id, linkerRule.parameters);
            return null;
        }

        // Matching runs before any database access, so a rule whose publishers have no matching
        // change returns without opening a context.
        var matchedPublishChanges = GetMatchedPublishChanges(
            dataObject,
            linkerRule.publish_obj_id,
            config);

        if (matchedPublishChanges.Count == 0)
        {
            return null;
        }

        using var context = _contextFactory.CreateDbContext();
        // Subscriber ids are de-duplicated first; the target cards come back through the out
        // parameter together with the questions.
        var targetQuestions = ResolveTargetQuestions(
            context,
            linkerRule.subscribe_obj_id.Distinct().ToList(),
            out var targetCards);

        var changes = new DataboxChanges();
        // Only cards whose type is multiple, compared without case, have their rows deleted
        // outright.
        var deleteTargets = targetCards
            .Where(card => IsMultipleCard(card.Type))
            .ToList();

        foreach (var (cardId, subCardId) in ResolveSubCardDeleteTargets(
                     dataObject,
                     deleteTargets,
                     matchedPublishChanges,
                     config.Scope))
        {
            changes.SubCardDeleteChanges.Add((cardId, subCardId));
        }

        // Questions on a deleted multiple card or on any card below it lose their rows with it, so
        // the loop below skips them.
        var coveredCardIds = ResolveCoveredCardIds(targetCards, deleteTargets);

        foreach (var targetQuestion in targetQuestions)
        {
            if (targetQuestion.TargetCardId.HasValue &&
                coveredCardIds.Contains(targetQuestion.TargetCardId.Value))
            {
                continue;
            }

            // Questions of this data type are not cleared as answers; for each matching key, the
            // key's sub-card id is recorded as a consumable usage clear instead.
            if (string.Equals(targetQuestion.DataType, "耗材", StringComparison.Ordinal))
            {
                foreach (var key in ResolveTargetKeys(
                             dataObject,
                             targetQuestion.QuestionId,
                             matchedPublishChanges,
                             config.Scope,
                             targetQuestion.TargetCardId))
                {
                    changes.ConsumableUsageClearChanges.Add((targetQuestion.QuestionId, key.SubCardId));
                }

                continue;
            }

            foreach (var key in ResolveTargetKeys(
                         dataObject,
                         targetQuestion.QuestionId,
                         matchedPublishChanges,
                         config.Scope,
                         targetQuestion.TargetCardId))
            {
                // A null value in AnswerChanges marks the answer for clearing; a key reached twice
                // just overwrites the same entry.
                changes.AnswerChanges[key] = null;
            }
        }

        // An empty change set becomes null, keeping the no-effect contract described above.
        return changes.HasChanges() ? changes : null;
    }

    /// <summary>
    /// Breadth-first walk from the subscribed cards down through ParentId links in allCards,
    /// returning each card once; the visited set stops repeats and cycles. Example: subscribed A
    /// with child B and grandchild C yields A, B, C in that order.
    /// </summary>
    private static List<AnswerClearTargetCard> ResolveTargetCards(
        IReadOnlyCollection<AnswerClearTargetCard> allCards,
        IReadOnlyCollection<AnswerClearTargetCard> subscribedCards)
    {
        var result = new List<AnswerClearTargetCard>();
        var queue = new Queue<AnswerClearTargetCard>(subscribedCards);
        var visited = new HashSet<Guid>();

        while (queue.Count > 0)
        {
            var card = queue.Dequeue();
            if (!visited.Add(card.Id))
            {
                continue;
            }

            result.Add(card);
            foreach (var child in allCards.Where(item => item.ParentId == card.Id))
            {
                queue.Enqueue(child);
            }
        }

        return result;
    }

    /// <summary>
    /// Collects the (card, sub-card) pairs to delete for each multiple card: every row under
    /// allRows scope, otherwise only the rows tied to the triggering changes. Empty sub-card ids
    /// are dropped, and the set removes duplicate pairs.
    /// </summary>
    private static IEnumerable<(Guid CardId, Guid SubCardId)> ResolveSubCardDeleteTargets(
        IReadonlyFormsetDatabox dataObject,
        IReadOnlyCollection<AnswerClearTargetCard> deleteCards,
        List<(QuestionKey Key, QuestionValueChange Change)> publishChanges,
        string scope)
    {
        var result = new HashSet<(Guid CardId, Guid SubCardId)>();

        foreach (var card in deleteCards)
        {
            // Any scope other than allRows, in any casing and including null, falls to same-row
            // handling.
            var subCardIds = string.Equals(scope, "allRows", StringComparison.OrdinalIgnoreCase)
                ? dataObject.GetAllSubCardIdList(card.Id)
                : ResolveSameRowSubCardIds(dataObject, card.Id, publishChanges);

            foreach (var subCardId in subCardIds.Where(id => id != Guid.Empty))
            {
                result.Add((card.Id, subCardId));
            }
        }

        return result;
    }

    /// <summary>
    /// A row of the target card counts as the same row when it is the triggering sub-card on that
    /// same card, is listed by GetSubCardIdList for the target card and triggering sub-card, equals
    /// the triggering sub-card id, or links to it through TryGetLinkedSubCardId. Publisher changes
    /// without a sub-card id contribute nothing.
    /// </summary>
    private static IReadOnlyList<Guid> ResolveSameRowSubCardIds(
        IReadonlyFormsetDatabox dataObject,
        Guid targetCardId,
        List<(QuestionKey Key, QuestionValueChange Change)> publishChanges)
    {
        var result = new HashSet<Guid>();
        // Computed once per target card so that every publisher change is checked against the same
        // row list.
        var targetSubCardIds = dataObject.GetAllSubCardIdList(targetCardId)
            .Where(id => id != Guid.Empty)
            .ToList();

        foreach (var (key, _) in publishChanges)
        {
            if (key.SubCardId is not { } subCardId)
            {
                continue;
            }

            if (key.CardId == targetCardId)
            {
                result.Add(subCardId);
            }

            foreach (var id in dataObject.GetSubCardIdList(targetCardId, subCardId))
            {
                result.Add(id);
            }

            foreach (var targetSubCardId in targetSubCardIds)
            {
                if (targetSubCardId == subCardId)
                {
                    result.Add(targetSubCardId);
                    continue;
                }

                if (dataObject.TryGetLinkedSubCardId(targetSubCardId, out var linkedSubCardId) &&
                    linkedSubCardId == subCardId)
                {
                    result.Add(targetSubCardId);
                }
            }
        }

        return result.ToList();
    }

    /// <summary>
    /// Same downward walk as ResolveTargetCards, but it starts from the delete cards and follows
    /// only targetCards. The result holds the delete cards themselves plus every descendant
    /// reached.
    /// </summary>
    private static HashSet<Guid> ResolveCoveredCardIds(
        IReadOnlyCollection<AnswerClearTargetCard> targetCards,
        IReadOnlyCollection<AnswerClearTargetCard> deleteCards)
    {
        var result = new HashSet<Guid>();
        var queue = new Queue<AnswerClearTargetCard>(deleteCards);

        while (queue.Count > 0)
        {
            var card = queue.Dequeue();
            if (!result.Add(card.Id))
            {
                continue;
            }

            foreach (var child in targetCards.Where(item => item.ParentId == card.Id))
            {
                queue.Enqueue(child);
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps the first entry for each pair of question and target card, in input order; the same
    /// question under two cards stays as two entries.
    /// </summary>
    private static List<AnswerClearTargetQuestion> DistinctTargetQuestions(
        IEnumerable<AnswerClearTargetQuestion> targetQuestions)
    {
        var result = new List<AnswerClearTargetQuestion>();
        var seen = new HashSet<(Guid QuestionId, Guid? CardId)>();

        foreach (var targetQuestion in targetQuestions)
        {
            if (seen.Add((targetQuestion.QuestionId, targetQuestion.TargetCardId)))
            {
                result.Add(targetQuestion);
            }
        }

        return result;
    }

    /// <summary>
    /// Every key of each distinct publisher question is checked. Keys without a recorded value
    /// change are skipped, so rows whose value did not change never trigger.
    /// </summary>
    private static List<(QuestionKey Key, QuestionValueChange Change)> GetMatchedPublishChanges(
        IReadonlyFormsetDatabox dataObject,
        IEnumerable<Guid> publishQuestionIds,
        AnswerClearConfig config)
    {
        var result = new List<(QuestionKey Key, QuestionValueChange Change)>();

        foreach (var questionId in publishQuestionIds.Distinct())
        {
            foreach (var key in dataObject.GetQuestionKeysForQuestionId(questionId))
            {
                if (!dataObject.TryGetQuestionValueChange(key, out var change) ||
                    !IsTriggerMatched(key, change, config))
                {
                    continue;
                }

                result.Add((key, change));
            }
        }

        return result;
    }

    /// <summary>
    /// With a target card, keys are first narrowed to that card, and an empty list returns nothing.
    /// allRows returns all remaining keys. Otherwise each triggering key is matched to at most one
    /// target key through QuestionKeyMatcher, using its sub-card and card, and the matches are
    /// de-duplicated.
    /// </summary>
    private static IEnumerable<QuestionKey> ResolveTargetKeys(
        IReadonlyFormsetDatabox dataObject,
        Guid targetQuestionId,
        List<(QuestionKey Key, QuestionValueChange Change)> publishChanges,
        string scope,
        Guid? targetCardId)
    {
        var targetKeys = dataObject.GetQuestionKeysForQuestionId(targetQuestionId);
        if (targetCardId.HasValue)
        {
            targetKeys = targetKeys.Where(key => key.CardId == targetCardId.Value).ToList();
        }

        if (targetKeys.Count == 0)
        {
            return Array.Empty<QuestionKey>();
        }

        if (string.Equals(scope, "allRows", StringComparison.OrdinalIgnoreCase))
        {
            return targetKeys.Distinct().ToList();
        }

        var result = new List<QuestionKey>();
        foreach (var (publishKey, _) in publishChanges)
        {
            if (QuestionKeyMatcher.TryFindMatchingQuestionKey(
                    dataObject,
                    targetKeys,
                    publishKey.SubCardId,
                    out var targetKey,
                    publishKey.CardId))
            {
                result.Add(targetKey);
            }
        }

        return result.Distinct().ToList();
    }

    private static bool IsTriggerMatched(
        QuestionKey key,
        QuestionValueChange change,
        AnswerClearConfig config)
    {
        // When any option triggers are configured they decide alone, and Trigger, FromValues and
        // ToValues are ignored.
        if (config.OptionTriggers.Any())
        {
            return IsOptionTriggerMatched(key, change, config.OptionTriggers);
        }

        // A missing or unknown trigger name counts as anyChange, so every recorded change matches.
        return NormalizeTrigger(config.Trigger) switch
        {
            "toValue" => IsValueMatched(change.NewValue, config.ToValues, config.MatchMode),
            "fromValue" => IsValueMatched(change.OldValue, config.FromValues, config.MatchMode),
            "fromTo" => IsValueMatched(change.OldValue, config.FromValues, config.MatchMode) &&
                        IsValueMatched(change.NewValue, config.ToValues, config.MatchMode),
            _ => true
        };
    }

    /// <summary>
    /// Both answers are flattened to trimmed, non-blank strings. A trigger fires on select when its
    /// option is absent before and present after, or on leave for the reverse. Example: old {A},
    /// new {A,B}: a trigger on B with OnSelect fires, while a trigger on A does not. A trigger with
    /// a QuestionId applies only to keys of that question, and a blank Value never fires.
    /// </summary>
    private static bool IsOptionTriggerMatched(
        QuestionKey key,
        QuestionValueChange change,
        List<AnswerClearOptionTrigger> optionTriggers)
    {
        var oldValues = FlattenAnswer(change.OldValue)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.Ordinal);
        var newValues = FlattenAnswer(change.NewValue)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.Ordinal);

        return optionTriggers.Any(trigger =>
        {
            var triggerValue = trigger.Value?.Trim();
            if (string.IsNullOrWhiteSpace(triggerValue))
            {
                return false;
            }

            if (trigger.QuestionId.HasValue &&
                trigger.QuestionId.Value != key.QuestionId)
            {
                return false;
            }

            var oldContainsOption = oldValues.Contains(triggerValue);
            var newContainsOption = newValues.Contains(triggerValue);
            return (trigger.OnSelect && !oldContainsOption && newContainsOption) ||
                   (trigger.OnLeave && oldContainsOption && !newContainsOption);
        });
    }

    /// <summary>
    /// Blank expected values are dropped, and with none left the match fails. containsAny needs one
    /// expected value present and containsAll needs all of them. The default, exact, needs equal
    /// counts with every expected value present. Example: expected [A,B] matches actual [B,A]
    /// exactly, but not actual [A,B,B], because the counts differ.
    /// </summary>
    private static bool IsValueMatched(
        object? answer,
        List<string> expectedValues,
        string matchMode)
    {
        var expected = expectedValues
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (expected.Count == 0)
        {
            return false;
        }

        var actual = FlattenAnswer(answer)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToList();

        return NormalizeMatchMode(matchMode) switch
        {
            "containsAny" => expected.Any(value => actual.Contains(value, StringComparer.Ordinal)),
            "containsAll" => expected.All(value => actual.Contains(value, StringComparer.Ordinal)),
            _ => actual.Count == expected.Count &&
                 expected.All(value => actual.Contains(value, StringComparer.Ordinal))
        };
    }

    /// <summary>
    /// A string stays one value instead of a character sequence. Other string collections expand to
    /// their items, any other object uses ToString, and null gives an empty list.
    /// </summary>
    private static List<string> FlattenAnswer(object? answer)
    {
        return answer switch
        {
            null => [],
            IEnumerable<string> strings when answer is not string => strings.ToList(),
            _ => [answer.ToString() ?? string.Empty]
        };
    }

    /// <summary>
    /// Property names match without case, and a JSON null document gives the default config. Null
    /// lists are replaced with empty ones, so later LINQ calls need no null checks. Any
    /// deserialization exception yields null, which Clear treats as an unusable rule.
    /// </summary>
    private static AnswerClearConfig? ParseConfig(string? parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters))
        {
            return new AnswerClearConfig();
        }

        try
        {
            var config = JsonSerializer.Deserialize<AnswerClearConfig>(
                             parameters,
                             new JsonSerializerOptions
                             {
                                 PropertyNameCaseInsensitive = true
                             }) ?? new AnswerClearConfig();

            config.OptionTriggers ??= [];
            config.FromValues ??= [];
            config.ToValues ??= [];
            return config;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The match is trimmed and case-sensitive, so a value such as "ToValue" falls back to
    /// anyChange.
    /// </summary>
    private static string NormalizeTrigger(string? trigger) =>
        trigger?.Trim() switch
        {
            "toValue" => "toValue",
            "fromValue" => "fromValue",
            "fromTo" => "fromTo",
            _ => "anyChange"
        };

    /// <summary>
    /// The match is trimmed and case-sensitive; unrecognised modes fall back to exact.
    /// </summary>
    private static string NormalizeMatchMode(string? matchMode) =>
        matchMode?.Trim() switch
        {
            "containsAny" => "containsAny",
            "containsAll" => "containsAll",
            _ => "exact"
        };

    private static bool IsMultipleCard(string? cardType) =>
        string.Equals(cardType, "multiple", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The defaults equal the no-parameter case: fire on any change, exact matching and same-row
    /// scope.
    /// </summary>
    private sealed class AnswerClearConfig
    {
        public List<AnswerClearOptionTrigger> OptionTriggers { get; set; } = [];
        public string Trigger { get; set; } = "anyChange";
        public List<string> FromValues { get; set; } = [];
        public List<string> ToValues { get; set; } = [];
        public string MatchMode { get; set; } = "exact";
        public string Scope { get; set; } = "sameRow";
    }

    /// <summary>
    /// OnSelect and OnLeave are checked independently; with both false the trigger never fires.
    /// </summary>
    private sealed class AnswerClearOptionTrigger
    {
        public Guid? QuestionId { get; set; }
        public string? Value { get; set; }
        public bool OnSelect { get; set; }
        public bool OnLeave { get; set; }
    }

    private sealed record AnswerClearTargetQuestion(
        Guid QuestionId,
        string DataType,
        Guid? TargetCardId);

    /// <summary>
    /// ParentId links cards into the tree walked by ResolveTargetCards and ResolveCoveredCardIds,
    /// and Type decides whether a card's rows are deleted.
    /// </summary>
    private sealed record AnswerClearTargetCard(
        Guid Id,
        Guid? ParentId,
        string? Type,
        Guid? RelatedFormId,
        Guid FormId);
}
