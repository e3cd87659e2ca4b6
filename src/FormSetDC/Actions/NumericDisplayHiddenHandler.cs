/*
 * Shows or hides subscribed questions or cards by comparing one published question's numeric
 * answer with a threshold. Execute checks the rule, parses parameters such as ">=10" into an
 * operator and threshold, and then handles each subscriber. A card subscriber gets a card-wide or
 * per-sub-card visibility. A question subscriber gets, for each of its keys, the result from the
 * publisher key in the same sub-card or at top level. A hidden, unanswered or non-numeric
 * publisher makes the result false.
 */
using System.Globalization;
using Bio.Models;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.Actions;

public class NumericDisplayHiddenHandler
{
    private readonly ILogger<NumericDisplayHiddenHandler> _logger;

    public NumericDisplayHiddenHandler(ILogger<NumericDisplayHiddenHandler> logger)
    {
        _logger = logger;
    }

    public DataboxChanges Execute(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
    {
        // A null publisher list also fails the "!= 1" check, because null is not equal to 1.
        if (linkerRule.publish_obj_id?.Count != 1 || linkerRule.subscribe_obj_id == null ||
            linkerRule.subscribe_obj_id.Count == 0 || string.IsNullOrWhiteSpace(linkerRule.parameters))
        {
            _logger.LogWarning("DISPLAYHIDDEN.NUMERIC 规则 {RuleId} 配置不完整。", linkerRule.id);
            return null;
        }

        if (!TryParseCondition(linkerRule.parameters, out var comparisonOperator, out var threshold))
        {
            _logger.LogWarning("DISPLAYHIDDEN.NUMERIC 规则 {RuleId} 的数值条件无效: {Condition}",
                linkerRule.id, linkerRule.parameters);
            return null;
        }

        // A publisher with no keys produces no changes, so existing visibility is left as it is.
        var publishKeys = dataObject.GetQuestionKeysForQuestionId(linkerRule.publish_obj_id[0]);
        if (publishKeys == null || publishKeys.Count == 0)
        {
            return null;
        }

        var changes = new DataboxChanges();
        foreach (var subscribeId in linkerRule.subscribe_obj_id)
        {
            // Only the "form_card" class is handled as cards; any other value treats the ids as
            // question ids.
            if (linkerRule.subscribe_obj_calss == "form_card")
            {
                ApplyCardVisibility(dataObject, changes, publishKeys, subscribeId, comparisonOperator, threshold);
                continue;
            }

            foreach (var subscribeKey in dataObject.GetQuestionKeysForQuestionId(subscribeId))
            {
                var publishKey = FindPublishKey(publishKeys, subscribeKey.SubCardId);
                // Each key gets an explicit true or false, so a failed comparison hides the
                // question.
                changes.QuestionVisibilityChanges[subscribeKey] =
                    IsMatched(dataObject, publishKey, comparisonOperator, threshold);
            }
        }

        return changes.HasChanges() ? changes : null;
    }

    private static void ApplyCardVisibility(
        IReadonlyFormsetDatabox dataObject,
        DataboxChanges changes,
        IReadOnlyCollection<QuestionKey> publishKeys,
        Guid cardId,
        string comparisonOperator,
        decimal threshold)
    {
        // When the publisher exists only inside sub-cards, each sub-card instance gets its own
        // scoped entry. Keys (S1) and (S2) give two scoped entries. If any top-level key exists,
        // as with (null) and (S1), one card-wide value is taken from the top-level key.
        var subCardKeys = publishKeys.Where(key => key.SubCardId.HasValue).ToList();
        var hasTopLevelPublish = publishKeys.Any(key => !key.SubCardId.HasValue);
        if (subCardKeys.Count > 0 && !hasTopLevelPublish)
        {
            foreach (var subCardKey in subCardKeys)
            {
                changes.ScopedCardVisibilityChanges[(cardId, subCardKey.SubCardId)] =
                    IsMatched(dataObject, subCardKey, comparisonOperator, threshold);
            }

            return;
        }

        var topLevelPublish = FindPublishKey(publishKeys, null);
        changes.CardVisibilityChanges[cardId] =
            IsMatched(dataObject, topLevelPublish, comparisonOperator, threshold);
    }

    private static QuestionKey? FindPublishKey(IReadOnlyCollection<QuestionKey> publishKeys, Guid? subCardId)
    {
        // The exact sub-card match is preferred, then the top-level key. Otherwise null is
        // returned, and IsMatched treats that as false.
        var exactKey = publishKeys.Where(key => key.SubCardId == subCardId).Select(key => (QuestionKey?)key)
            .FirstOrDefault();
        return exactKey ?? publishKeys.Where(key => !key.SubCardId.HasValue).Select(key => (QuestionKey?)key)
            .FirstOrDefault();
    }

    private static bool IsMatched(
        IReadonlyFormsetDatabox dataObject,
        QuestionKey? publishKey,
        string comparisonOperator,
        decimal threshold)
    {
        // Visibility is checked before the answer is read, so a hidden publisher never matches,
        // whatever its value.
        if (!publishKey.HasValue ||
            !dataObject.TryGetQuestionVisibility(publishKey.Value, out var isVisible) || !isVisible ||
            !dataObject.TryGetQuestionAnswer(publishKey.Value, out var rawValue) ||
            !TryConvertDecimal(rawValue, out var numericValue))
        {
            return false;
        }

        // The Unicode and ASCII forms are equivalent, and "=" means the same as "==".
        return comparisonOperator switch
        {
            ">" => numericValue > threshold,
            ">=" or "≥" => numericValue >= threshold,
            "<" => numericValue < threshold,
            "<=" or "≤" => numericValue <= threshold,
            "!=" or "≠" => numericValue != threshold,
            "==" or "=" => numericValue == threshold,
            _ => false
        };
    }

    private static bool TryParseCondition(string condition, out string comparisonOperator, out decimal threshold)
    {
        threshold = 0m;
        condition = condition.Trim();
        // Two-character operators are listed before their one-character prefixes, so ">=5" is not
        // read as ">" followed by "=5". Example: " <= 3.5 " is trimmed, "<=" is taken, and " 3.5"
        // converts to 3.5. A condition with no leading operator, such as "5", fails.
        comparisonOperator = new[] { ">=", "<=", "!=", "==", "≥", "≤", "≠", ">", "<", "=" }
            .FirstOrDefault(condition.StartsWith) ?? string.Empty;
        return comparisonOperator.Length > 0 &&
               TryConvertDecimal(condition[comparisonOperator.Length..], out threshold);
    }

    /// <summary>
    /// Invariant culture is tried first, without thousands separators, so "1.5" parses everywhere;
    /// current culture is only a fallback for local formats such as "1,5".
    /// </summary>
    private static bool TryConvertDecimal(object value, out decimal result)
    {
        // A null value becomes an empty string and fails to parse. Example: "1,000" fails the
        // invariant parse, then gives 1000 under a culture that uses a comma for thousands, or 1
        // under a culture that uses a comma for decimals.
        var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        return decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture,
                   out result)
               || decimal.TryParse(text, NumberStyles.Number,
                   CultureInfo.CurrentCulture, out result);
    }
}
