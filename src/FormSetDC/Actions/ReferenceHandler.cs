/*
 * Builds option lists for choice questions from the visible rows of a "multiple" source card, and
 * links each answered subscriber row to the source row whose text it matches. Execute checks the
 * rule, loads the form set's cards and questions into dictionaries, and resolves the source card
 * from the publish ids. Then, for every key of every choice-type subscriber, it builds the
 * options, records their texts as option visibility and records a linked sub-card change. The
 * rule's JSON parameters shape the option text through columns, a format or separator, and
 * distinct and empty-row settings. The result is null when the input is invalid, nothing changed
 * or any step throws.
 */
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Bio.Core.FormSetDC.Actions;

/// <summary>
/// 引用处理器
/// 以发布者复选目录中可见的各行生成选项文本，限定订阅者选择题可显示的选项，
/// 并按订阅者已选的文本关联对应的来源行
/// </summary>
public class ReferenceHandler
{
    private readonly ILogger<ReferenceHandler> _logger;
    /// <summary>
    /// A new context is created for each execution and disposed when Execute leaves its try block.
    /// </summary>
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;

    public ReferenceHandler(
        ILogger<ReferenceHandler> logger,
        IDbContextFactory<CubeDbContext> contextFactory)
    {
        _logger = logger;
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Option and OPTION both forward to Execute unchanged; only the casing of their names differs.
    /// </summary>
    public DataboxChanges? Option(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
    {
        return Execute(dataObject, linkerRule);
    }

    public DataboxChanges? OPTION(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
    {
        return Execute(dataObject, linkerRule);
    }

    private DataboxChanges? Execute(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
    {
        if (linkerRule.publish_obj_id == null || linkerRule.publish_obj_id.Count == 0)
        {
            _logger.LogInformation("规则 {RuleId}: Reference.Option 至少需要 1 个发布者。", linkerRule.id);
            return null;
        }

        if (linkerRule.subscribe_obj_id == null || linkerRule.subscribe_obj_id.Count == 0)
        {
            _logger.LogInformation("规则 {RuleId}: Reference.Option 至少需要 1 个订阅者。", linkerRule.id);
            return null;
        }

        try
        {
            using var context = _contextFactory.CreateDbContext();
            // Parsing happens inside the try, so malformed JSON parameters throw, are logged
            // below, and make the rule yield null.
            var config = ParseConfig(linkerRule.parameters);
            // Both dictionaries are filled once, so later lookups by id need no more queries; a
            // duplicate id would make ToDictionary throw, which the catch also turns into null.
            var formCardsById = context.form_card
                .AsNoTracking()
                .Where(card => card.form_set_id == dataObject.FormSetID)
                .ToDictionary(card => card.id);
            var formQuestionsById = context.form_question
                .AsNoTracking()
                .Where(question => question.form_set_id == dataObject.FormSetID)
                .ToDictionary(question => question.id);

            // Publish ids are tried in order and the first that resolves to a card is used; any
            // later ids are ignored.
            var sourceCard = ResolveSourceCard(linkerRule.publish_obj_id, formCardsById, formQuestionsById);
            if (sourceCard == null)
            {
                _logger.LogInformation("规则 {RuleId}: 找不到有效的引用来源复选目录。", linkerRule.id);
                return null;
            }

            if (!IsMultipleCard(sourceCard))
            {
                _logger.LogInformation("规则 {RuleId}: Reference.Option 的发布者必须是复选目录。", linkerRule.id);
                return null;
            }

            // Subscriber ids that are not questions of this form set, or whose data_type is not
            // "选择", are dropped without a log; the set means a repeated id is processed once.
            var singleChoiceSubscribeIds = formQuestionsById.Values
                .Where(q => linkerRule.subscribe_obj_id.Contains(q.id) && q.data_type == "选择")
                .Select(q => q.id)
                .ToHashSet();
            if (singleChoiceSubscribeIds.Count == 0)
            {
                _logger.LogInformation("规则 {RuleId}: 没有有效的选择题订阅者。", linkerRule.id);
                return null;
            }

            var changes = new DataboxChanges();
            foreach (var subscribeQuestionId in singleChoiceSubscribeIds)
            {
                // Options are built per key rather than once per question, because the
                // key-question scoping below can give each subscriber key a different set of
                // source rows.
                foreach (var subscribeKey in dataObject.GetQuestionKeysForQuestionId(subscribeQuestionId))
                {
                    var referenceOptions = BuildReferenceOptions(
                        dataObject,
                        sourceCard,
                        config,
                        subscribeKey,
                        formCardsById,
                        formQuestionsById);
                    // The indexer overwrites, so a key seen twice keeps its last list; texts may
                    // repeat when Distinct is off.
                    changes.OptionVisibilityChanges[subscribeKey] = referenceOptions.Select(option => option.Text).ToList();
                    ApplyLinkedSubCardChange(
                        dataObject,
                        subscribeKey,
                        referenceOptions,
                        config,
                        changes,
                        linkerRule.id);
                }
            }

            return changes.HasChanges() ? changes : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "执行 Reference.Option 规则 {RuleId} 时发生异常。", linkerRule.id);
            return null;
        }
    }

    /// <summary>
    /// Blank parameters, or the JSON literal null, give the defaults; property names match
    /// case-insensitively, so "separator" fills Separator.
    /// </summary>
    private static ReferenceOptionConfig ParseConfig(string? parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters))
        {
            return new ReferenceOptionConfig();
        }

        return JsonSerializer.Deserialize<ReferenceOptionConfig>(parameters, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? new ReferenceOptionConfig();
    }

    /// <summary>
    /// A publish id can name either a card or a question; a question resolves to its owning card.
    /// Example: ids [unknownId, questionId] skip the first and return the card that holds
    /// questionId.
    /// </summary>
    private static form_card? ResolveSourceCard(
        IEnumerable<Guid> publishIds,
        IReadOnlyDictionary<Guid, form_card> formCardsById,
        IReadOnlyDictionary<Guid, form_question> formQuestionsById)
    {
        foreach (var id in publishIds)
        {
            if (formCardsById.TryGetValue(id, out var card))
            {
                return card;
            }

            if (formQuestionsById.TryGetValue(id, out var question)
                && formCardsById.TryGetValue(question.card_id, out var questionCard))
            {
                return questionCard;
            }
        }

        return null;
    }

    private static List<ReferenceOption> BuildReferenceOptions(
        IReadonlyFormsetDatabox dataObject,
        form_card sourceCard,
        ReferenceOptionConfig config,
        QuestionKey subscribeKey,
        IReadOnlyDictionary<Guid, form_card> formCardsById,
        IReadOnlyDictionary<Guid, form_question> formQuestionsById)
    {
        List<Guid?> subCardIds;
        if (!IsMultipleCard(sourceCard))
        {
            subCardIds = new List<Guid?>();
        }
        else
        {
            // Ids are widened to nullable so the list can be passed to the scoping helper and
            // replaced by its result.
            subCardIds = dataObject.GetAllSubCardIdList(sourceCard.id).Select(id => (Guid?)id).ToList();
        }

        // When the helper reports a scope, its list replaces the full row list; otherwise every
        // row of the source card is considered.
        if (MultipleKeyQuestionHelper.TryFilterPublishSubCardIdsByKeyQuestionScope(
                dataObject,
                subCardIds,
                subscribeKey,
                formCardsById,
                formQuestionsById,
                out var scoped))
        {
            subCardIds = scoped!;
        }

        var options = new List<ReferenceOption>();
        foreach (var subCardId in subCardIds)
        {
            // Rows without an id, or whose visibility is unknown or false, never become options.
            if (!subCardId.HasValue || !IsCardVisible(dataObject, sourceCard.id, subCardId))
            {
                continue;
            }

            var rowText = BuildCardRowOption(dataObject, sourceCard, subCardId, config, formQuestionsById);
            if (!string.IsNullOrWhiteSpace(rowText))
            {
                options.Add(new ReferenceOption(rowText, subCardId.Value));
            }
        }

        // Options stay in source-row order, which later decides the default link among equal
        // texts.
        return NormalizeOptions(options, config.Distinct);
    }

    /// <summary>
    /// Links the subscriber's own row to the source row whose option text equals the answer; keys
    /// without a sub-card id have no row to link and are skipped.
    /// </summary>
    private void ApplyLinkedSubCardChange(
        IReadonlyFormsetDatabox dataObject,
        QuestionKey subscribeKey,
        IReadOnlyList<ReferenceOption> referenceOptions,
        ReferenceOptionConfig config,
        DataboxChanges changes,
        Guid ruleId)
    {
        if (!subscribeKey.SubCardId.HasValue)
        {
            return;
        }

        // With ClearLinkWhenEmpty (on by default), an unanswered row gets a null entry, which
        // removes its link.
        if (!dataObject.TryGetQuestionAnswer(subscribeKey, out var answer))
        {
            if (config.ClearLinkWhenEmpty)
            {
                changes.LinkedSubCardChanges[(subscribeKey.CardId, subscribeKey.SubCardId.Value)] = null;
            }

            return;
        }

        // Only the first flattened value is compared; an answer ["A","B"] is matched by "A" alone.
        var selectedText = FlattenAnswerToOptions(answer).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(selectedText))
        {
            if (config.ClearLinkWhenEmpty)
            {
                changes.LinkedSubCardChanges[(subscribeKey.CardId, subscribeKey.SubCardId.Value)] = null;
            }

            return;
        }

        // Matching is exact and case-sensitive against the already trimmed option texts.
        var matchedOptions = referenceOptions
            .Where(option => string.Equals(option.Text, selectedText, StringComparison.Ordinal))
            .ToList();
        // An answer that matches no visible option records no entry, leaving the current link as
        // it is.
        if (matchedOptions.Count == 0)
        {
            return;
        }

        ReferenceOption chosenOption;
        // Keeping the current link when it is among the matches stops rows with equal text from
        // switching the link on each run; otherwise the first row in order wins.
        if (dataObject.TryGetLinkedSubCardId(subscribeKey.SubCardId.Value, out var currentLinkedSubCardId))
        {
            chosenOption = matchedOptions.FirstOrDefault(option => option.SubCardId == currentLinkedSubCardId)
                           ?? matchedOptions[0];
        }
        else
        {
            chosenOption = matchedOptions[0];
        }

        if (matchedOptions.Count > 1)
        {
            _logger.LogWarning(
                "规则 {RuleId}: 引用选项文本 {OptionText} 匹配到 {Count} 条来源记录，将使用当前关联或第一条。",
                ruleId,
                selectedText,
                matchedOptions.Count);
        }

        changes.LinkedSubCardChanges[(subscribeKey.CardId, subscribeKey.SubCardId.Value)] = chosenOption.SubCardId;
    }

    private static string BuildCardRowOption(
        IReadonlyFormsetDatabox dataObject,
        form_card sourceCard,
        Guid? sourceSubCardId,
        ReferenceOptionConfig config,
        IReadOnlyDictionary<Guid, form_question> formQuestionsById)
    {
        // Without configured columns the row text comes from every question of the card, in
        // sort_index order; otherwise each column yields one value in column order.
        var values = config.Columns.Count == 0
            ? GetCardQuestionAnswerValues(dataObject, sourceCard.id, sourceSubCardId, formQuestionsById)
            : config.Columns.Select(column => ResolveCardColumnValue(dataObject, sourceCard.id, sourceSubCardId, column, formQuestionsById)).ToList();

        // A null merge result, from a skipped empty row or a failed format, becomes empty text,
        // which the caller drops.
        return MergeColumnValues(values, config) ?? string.Empty;
    }

    private static List<string?> GetCardQuestionAnswerValues(
        IReadonlyFormsetDatabox dataObject,
        Guid cardId,
        Guid? subCardId,
        IReadOnlyDictionary<Guid, form_question> formQuestionsById)
    {
        // Blank answers are removed, so list positions do not line up with questions: with no
        // columns, format placeholder {1} means the second non-blank answer.
        return formQuestionsById.Values
            .Where(question => question.card_id == cardId)
            .OrderBy(question => question.sort_index)
            .Select(question => TryGetQuestionAnswerText(dataObject, question.id, subCardId, out var answerText)
                ? answerText
                : string.Empty)
            .Where(answerText => !string.IsNullOrWhiteSpace(answerText))
            .ToList();
    }

    private static string? ResolveCardColumnValue(
        IReadonlyFormsetDatabox dataObject,
        Guid cardId,
        Guid? subCardId,
        ReferenceOptionColumn column,
        IReadOnlyDictionary<Guid, form_question> formQuestionsById)
    {
        // The kind comes from Kind, else Source, else "question". "constant" returns Text, "value"
        // joins all answers of the row with "、", and any other kind reads one question by
        // QuestionId, falling back to Id.
        var kind = NormalizeColumnKind(column, "question");
        if (kind == "constant")
        {
            return column.Text ?? string.Empty;
        }

        if (kind == "value")
        {
            return string.Join("、", GetCardQuestionAnswerValues(dataObject, cardId, subCardId, formQuestionsById));
        }

        var questionId = column.QuestionId ?? column.Id;
        if (!questionId.HasValue || !TryGetQuestionAnswerText(dataObject, questionId.Value, subCardId, out var answerText))
        {
            return string.Empty;
        }

        return answerText;
    }

    private static bool TryGetQuestionAnswerText(
        IReadonlyFormsetDatabox dataObject,
        Guid questionId,
        Guid? subCardId,
        out string? answerText)
    {
        // The out value starts empty, so callers see empty text on every failure path.
        answerText = string.Empty;
        var keys = dataObject.GetQuestionKeysForQuestionId(questionId);
        // The row is matched by sub-card id among the question's keys; a missing key or answer
        // means no text.
        if (!QuestionKeyMatcher.TryFindMatchingQuestionKey(dataObject, keys, subCardId, out var answerKey)
            || !dataObject.TryGetQuestionAnswer(answerKey!, out var answer))
        {
            return false;
        }

        answerText = FormatAnswerValue(answer);
        // A whitespace-only answer counts as absent, so callers substitute empty text.
        return !string.IsNullOrWhiteSpace(answerText);
    }

    private static string? MergeColumnValues(List<string?> values, ReferenceOptionConfig config)
    {
        var normalizedValues = values.Select(value => value?.Trim() ?? string.Empty).ToList();
        // With SkipEmptyRows (on by default), a row whose values are all blank produces no option.
        if (config.SkipEmptyRows && normalizedValues.All(string.IsNullOrWhiteSpace))
        {
            return null;
        }

        // Format uses positional placeholders over all values, blanks included: "{0} ({1})" with
        // ["Alice","30"] gives "Alice (30)". A placeholder beyond the values, such as {2} here,
        // throws and the row is dropped.
        if (!string.IsNullOrWhiteSpace(config.Format))
        {
            try
            {
                return string.Format(config.Format, normalizedValues.Cast<object?>().ToArray()).Trim();
            }
            catch
            {
                return null;
            }
        }

        // A JSON null separator falls back to " - "; blank values are left out, so ["A","","B"]
        // gives "A - B".
        var separator = config.Separator ?? " - ";
        return string.Join(separator, normalizedValues.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
    }

    /// <summary>
    /// A string sequence, but not a plain string, becomes its trimmed non-blank items; any other
    /// value becomes at most one text.
    /// </summary>
    private static List<string> FlattenAnswerToOptions(object? answer)
    {
        if (answer == null)
        {
            return new List<string>();
        }

        if (answer is IEnumerable<string> strEnum && answer is not string)
        {
            return strEnum
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .ToList();
        }

        var text = FormatAnswerValue(answer);
        return string.IsNullOrWhiteSpace(text) ? new List<string>() : new List<string> { text };
    }

    private static string FormatAnswerValue(object? value)
    {
        if (value == null)
        {
            return string.Empty;
        }

        // Sequence items are joined with "、" without trimming; other values are trimmed after
        // ToString.
        if (value is IEnumerable<string> strEnum && value is not string)
        {
            return string.Join("、", strEnum.Where(item => !string.IsNullOrWhiteSpace(item)));
        }

        return value.ToString()?.Trim() ?? string.Empty;
    }


    /// <summary>
    /// Texts are trimmed and blank ones dropped. With distinct, only the first option of each exact
    /// text is kept, so later rows with that text cannot be linked.
    /// </summary>
    private static List<ReferenceOption> NormalizeOptions(List<ReferenceOption> options, bool distinct)
    {
        var normalized = options
            .Select(option => option with { Text = option.Text.Trim() })
            .Where(option => !string.IsNullOrWhiteSpace(option.Text));

        if (!distinct)
        {
            return normalized.ToList();
        }

        var result = new List<ReferenceOption>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var option in normalized)
        {
            if (seen.Add(option.Text))
            {
                result.Add(option);
            }
        }

        return result;
    }

    private static string NormalizeColumnKind(ReferenceOptionColumn column, string defaultKind)
    {
        // Lower-casing lets "Constant" and "VALUE" select the same kinds.
        return (column.Kind ?? column.Source ?? defaultKind).Trim().ToLowerInvariant();
    }

    private static bool IsMultipleCard(form_card card)
    {
        // The card type is compared case-insensitively, so "Multiple" also counts.
        return string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCardVisible(IReadonlyFormsetDatabox dataObject, Guid cardId, Guid? subCardId)
    {
        // Visibility that cannot be read counts as hidden.
        return dataObject.TryGetCardVisibility(cardId, subCardId, out var isVisible)
               && isVisible;
    }

    /// <summary>
    /// Defaults apply for every property missing from the JSON: separator " - ", empty rows
    /// skipped, no de-duplication, links cleared on empty answers, no columns.
    /// </summary>
    private sealed class ReferenceOptionConfig
    {
        public string? Format { get; set; }

        public string Separator { get; set; } = " - ";

        public bool SkipEmptyRows { get; set; } = true;

        public bool Distinct { get; set; }

        public bool ClearLinkWhenEmpty { get; set; } = true;

        public List<ReferenceOptionColumn> Columns { get; set; } = new();
    }

    /// <summary>
    /// Kind takes precedence over Source, and QuestionId over Id, when both are given.
    /// </summary>
    private sealed class ReferenceOptionColumn
    {
        public string? Kind { get; set; }

        public string? Source { get; set; }

        public Guid? Id { get; set; }

        public Guid? QuestionId { get; set; }

        public string? Text { get; set; }
    }

    /// <summary>
    /// Being a record lets NormalizeOptions use "with" to produce a copy with trimmed text.
    /// </summary>
    private sealed record ReferenceOption(string Text, Guid SubCardId);
}
