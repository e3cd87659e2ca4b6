/*
 * Chooses an image-hotspot template for each instance of one subscribed question and emits that
 * template's image settings and option visibility as changes. Template reads the rule's JSON
 * parameters and loads the subscribed question row through a new context. It builds the template
 * list from the "templates" array in the question's image_hotspots JSON, or else from a single
 * default made from the question's plain fields. For each subscriber key, ResolveTemplate tries
 * the configured rules in order against answers of every publisher, with pending value changes
 * taking precedence over saved answers. When no rule applies, the default or first template is
 * used.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Bio.Core.Models;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.Actions;

public class ImageHotspotHandler
{
    private readonly ILogger<ImageHotspotHandler> _logger;
    /// <summary>
    /// A context is created for each Template call and disposed when that call returns.
    /// </summary>
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;

    public ImageHotspotHandler(
        ILogger<ImageHotspotHandler> logger,
        IDbContextFactory<CubeDbContext> contextFactory)
    {
        _logger = logger;
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// 模板联动: publish[题目P * N].answer -> subscribe[题目Q]
    /// 根据发布题目答案匹配并应用 Q 题目已保存的图片点选模板。
    /// </summary>
    public DataboxChanges Template(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
    {
        // Template needs at least one publisher and exactly one subscriber; any other shape is
        // logged at information level and produces no changes.
        if (linkerRule.publish_obj_id == null || linkerRule.publish_obj_id.Count == 0)
        {
            _logger.LogInformation("规则 {RuleId}: ImageHotspot.Template 至少需要 1 个发布者。", linkerRule.id);
            return null;
        }

        if (linkerRule.subscribe_obj_id == null || linkerRule.subscribe_obj_id.Count != 1)
        {
            _logger.LogInformation("规则 {RuleId}: ImageHotspot.Template 必须且只能有 1 个订阅者。", linkerRule.id);
            return null;
        }

        using var context = _contextFactory.CreateDbContext();
        var subscribeQuestionId = linkerRule.subscribe_obj_id[0];
        // The row is only read, so it is loaded without change tracking.
        var subscribeQuestion = context.form_question
            .AsNoTracking()
            .FirstOrDefault(question => question.id == subscribeQuestionId);
        if (subscribeQuestion == null)
        {
            _logger.LogInformation("规则 {RuleId}: 找不到订阅图片点选题 {QuestionId}。", linkerRule.id, subscribeQuestionId);
            return null;
        }

        var templates = ReadImageHotspotTemplates(subscribeQuestion);
        if (templates.Count == 0)
        {
            _logger.LogInformation("规则 {RuleId}: 订阅图片点选题 {QuestionId} 未绑定模板。", linkerRule.id, subscribeQuestionId);
            return null;
        }

        var config = ParseConfig(linkerRule.parameters);
        // The fallback is the template whose id equals defaultTemplateId, or else the first
        // template. With no parameters, defaultTemplateId is null, so templates[0] is used.
        var fallbackTemplate = FindTemplate(templates, config.defaultTemplateId) ?? templates[0];
        var changes = new DataboxChanges();

        // Each key of the subscribed question, top level or sub-card instance, gets its own
        // template. Its SubCardId lets rules read publisher answers from the same sub-card.
        foreach (var subscribeKey in dataObject.GetQuestionKeysForQuestionId(subscribeQuestionId))
        {
            var template = ResolveTemplate(dataObject, linkerRule.publish_obj_id, subscribeKey.SubCardId, config, templates)
                           ?? fallbackTemplate;

            // Both config values are always written for the key, replacing any earlier entry, and
            // a null value becomes an empty string.
            changes.QuestionConfigChanges[subscribeKey] = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(
                new Dictionary<string, string>
                {
                    ["image_hotspot_url"] = template.resourceUrl ?? string.Empty,
                    ["image_hotspots"] = template.hotspotsJson ?? string.Empty,
                });
            // The option visibility list holds the full names of the chosen template's hotspots.
            changes.OptionVisibilityChanges[subscribeKey] = ExtractHotspotFullNames(template.hotspotsJson);
        }

        return changes.HasChanges() ? changes : null;
    }

    /// <summary>
    /// Blank parameters, malformed JSON or a JSON null all yield an empty config with no rules and
    /// no default id. Property names bind case-insensitively.
    /// </summary>
    private static ImageHotspotTemplateConfigModel ParseConfig(string parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters))
        {
            return new ImageHotspotTemplateConfigModel();
        }

        try
        {
            return JsonSerializer.Deserialize<ImageHotspotTemplateConfigModel>(
                       parameters,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new ImageHotspotTemplateConfigModel();
        }
        catch (JsonException)
        {
            return new ImageHotspotTemplateConfigModel();
        }
    }

    /// <summary>
    /// Rules are tried in order. A rule matches only when every publisher has a condition with at
    /// least one value and that publisher's answer shares a value with it, compared ordinally.
    /// Example: publishers A and B, conditions A:["x"] and B:["y","z"], answers A="x" and B="z,w":
    /// the rule matches. The first matching rule ends the search even if its templateId is null or
    /// unknown; null is then returned and the caller uses the fallback.
    /// </summary>
    private static ImageHotspotTemplateStorage ResolveTemplate(
        IReadonlyFormsetDatabox dataObject,
        IReadOnlyList<Guid> publishQuestionIds,
        Guid? subCardId,
        ImageHotspotTemplateConfigModel config,
        List<ImageHotspotTemplateStorage> templates)
    {
        // A JSON "rules": null binds a null list, which is treated as empty here.
        foreach (var rule in config.rules ?? [])
        {
            var allConditionsMatched = true;
            foreach (var publishQuestionId in publishQuestionIds)
            {
                // A rule that lacks a condition for any publisher can never match. Conditions for
                // questions that are not publishers are ignored.
                var condition = rule.conditions?.FirstOrDefault(item => item.questionId == publishQuestionId);
                if (condition?.values == null || condition.values.Count == 0)
                {
                    allConditionsMatched = false;
                    break;
                }

                var answers = GetQuestionAnswerValues(dataObject, publishQuestionId, subCardId);
                if (!answers.Intersect(condition.values, StringComparer.Ordinal).Any())
                {
                    allConditionsMatched = false;
                    break;
                }
            }

            if (allConditionsMatched)
            {
                return FindTemplate(templates, rule.templateId);
            }
        }

        return null;
    }

    private static List<string> GetQuestionAnswerValues(IReadonlyFormsetDatabox dataObject, Guid questionId, Guid? subCardId)
    {
        var questionKeys = dataObject.GetQuestionKeysForQuestionId(questionId);
        // The key for the given sub-card is tried first. When subCardId is set but no key matches,
        // the top-level key is tried. An empty result makes the condition fail.
        if (!QuestionKeyMatcher.TryFindMatchingQuestionKey(dataObject, questionKeys, subCardId, out var questionKey))
        {
            if (subCardId.HasValue && QuestionKeyMatcher.TryFindMatchingQuestionKey(dataObject, questionKeys, null, out questionKey))
            {
                // 继续读取顶层同题答案。
            }
            else
            {
                return [];
            }
        }

        if (!TryGetEffectiveQuestionAnswer(dataObject, questionKey, out var answer))
        {
            return [];
        }

        return NormalizeAnswerValues(answer);
    }

    /// <summary>
    /// A pending value change takes precedence over the saved answer.
    /// </summary>
    private static bool TryGetEffectiveQuestionAnswer(IReadonlyFormsetDatabox dataObject, QuestionKey questionKey, out object answer)
    {
        if (dataObject.TryGetQuestionValueChange(questionKey, out var change))
        {
            answer = change.NewValue;
            return true;
        }

        return dataObject.TryGetQuestionAnswer(questionKey, out answer);
    }

    /// <summary>
    /// A string is split on commas, trimmed, and empty parts are dropped: " a, ,b " gives
    /// ["a","b"]. A string sequence is trimmed with blanks removed. Any other value becomes one
    /// ToString entry, dropped if blank.
    /// </summary>
    private static List<string> NormalizeAnswerValues(object answer)
    {
        if (answer == null)
        {
            return [];
        }

        if (answer is string text)
        {
            return text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        if (answer is IEnumerable<string> strings)
        {
            return strings.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToList();
        }

        return new[] { answer.ToString() ?? string.Empty }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
    }

    private static ImageHotspotTemplateStorage FindTemplate(
        List<ImageHotspotTemplateStorage> templates,
        Guid? templateId)
    {
        // A null id finds nothing. Guid.Empty finds the default template built from the question's
        // plain fields.
        if (!templateId.HasValue)
        {
            return null;
        }

        return templates.FirstOrDefault(template => template.id == templateId.Value);
    }

    private static List<string> ExtractHotspotFullNames(string hotspotsJson)
    {
        // A null result from the helper, or a missing hotspot list, gives an empty list. Blank and
        // duplicate names are removed.
        var entries = UnifiedHotspotHelper.Deserialize(hotspotsJson)?.Hotspots;
        return entries?
                   .Select(hotspot => hotspot.FullName)
                   .Where(value => !string.IsNullOrWhiteSpace(value))
                   .Distinct(StringComparer.Ordinal)
                   .ToList()
               ?? [];
    }

    private static List<ImageHotspotTemplateStorage> ReadImageHotspotTemplates(form_question question)
    {
        var templates = new List<ImageHotspotTemplateStorage>();
        // The stored JSON must be an object with a "templates" array. An element is skipped unless
        // it is an object whose "id" string parses as a Guid. A missing name gets a placeholder, a
        // missing resourceUrl becomes empty, and hotspotsJson may stay null.
        if (!string.IsNullOrWhiteSpace(question.image_hotspots))
        {
            try
            {
                using var document = JsonDocument.Parse(question.image_hotspots);
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("templates", out var templateArray)
                    && templateArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in templateArray.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object
                            || !Guid.TryParse(ReadJsonString(item, "id"), out var id))
                        {
                            continue;
                        }

                        templates.Add(new ImageHotspotTemplateStorage
                        {
                            id = id,
                            name = ReadJsonString(item, "name") ?? "未命名模板",
                            resourceUrl = ReadJsonString(item, "resourceUrl") ?? string.Empty,
                            hotspotsJson = ReadJsonString(item, "hotspotsJson")
                        });
                    }
                }
            }
            catch (JsonException)
            {
                // After a parse failure the list is empty, so the default template below can
                // apply.
                templates.Clear();
            }
        }

        // When no valid template was read but a URL or hotspot JSON exists, one template with
        // Guid.Empty id is built. If both fields are blank, the list stays empty and Template
        // returns null.
        if (templates.Count == 0
            && (!string.IsNullOrWhiteSpace(question.image_hotspot_url)
                || !string.IsNullOrWhiteSpace(question.image_hotspots)))
        {
            templates.Add(new ImageHotspotTemplateStorage
            {
                id = Guid.Empty,
                name = "默认模板",
                resourceUrl = question.image_hotspot_url ?? string.Empty,
                hotspotsJson = StripImageHotspotTemplateMetadata(question.image_hotspots)
            });
        }

        return templates;
    }

    /// <summary>
    /// A property that is a number, null or any other non-string kind is treated as absent.
    /// </summary>
    private static string ReadJsonString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Only the top-level "templates" and "defaultTemplateId" keys are removed, and other
    /// properties are kept. Example: {"templates":[],"hotspots":[]} becomes {"hotspots":[]}.
    /// Non-object or invalid JSON is returned unchanged.
    /// </summary>
    private static string StripImageHotspotTemplateMetadata(string hotspotsJson)
    {
        if (string.IsNullOrWhiteSpace(hotspotsJson))
        {
            return hotspotsJson;
        }

        try
        {
            var root = JsonNode.Parse(hotspotsJson);
            if (root is not JsonObject obj)
            {
                return hotspotsJson;
            }

            obj.Remove("templates");
            obj.Remove("defaultTemplateId");
            return obj.ToJsonString();
        }
        catch (JsonException)
        {
            return hotspotsJson;
        }
    }

    /// <summary>
    /// Shape of the rule's parameters JSON, bound by ParseConfig.
    /// </summary>
    private sealed class ImageHotspotTemplateConfigModel
    {
        public Guid? defaultTemplateId { get; set; }

        public List<ImageHotspotTemplateRuleModel> rules { get; set; } = [];
    }

    private sealed class ImageHotspotTemplateRuleModel
    {
        public Guid? templateId { get; set; }

        public List<ImageHotspotTemplateConditionModel> conditions { get; set; } = [];
    }

    private sealed class ImageHotspotTemplateConditionModel
    {
        public Guid questionId { get; set; }

        public List<string> values { get; set; } = [];
    }

    private sealed class ImageHotspotTemplateStorage
    {
        public Guid id { get; set; }

        public string name { get; set; } = string.Empty;

        public string resourceUrl { get; set; }

        public string hotspotsJson { get; set; }
    }
}
