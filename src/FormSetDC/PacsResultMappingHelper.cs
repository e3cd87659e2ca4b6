/*
 * Maps PACS stenosis measurements onto form questions through a linker rule whose action function
 * is PACS_CALCULATION. A caller finds the rule for a publishing question, parses its JSON
 * parameters into a config, and normalizes the config against the rule's subscribed questions. It
 * can then check the trigger options against the publisher's current answer and write the bound
 * metrics of one reference item into the target questions. Helpers read question values per
 * sub-card, collect vessel filters reduced to LAD, LCX or RCA, and format numbers to two decimals.
 */
using Bio.Models;
using System.Globalization;
using System.Text.Json;

namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// Settings parsed from a linker rule's parameters; both lists start empty so a missing JSON
    /// property still yields a usable object.
    /// </summary>
    public sealed class PacsCalculationConfig
    {
        /// <summary>
        /// Each binding names a question to fill and the metric key to fill it from; after
        /// normalization there is at most one binding per question.
        /// </summary>
        public List<PacsCalculationBinding> Bindings { get; set; } = new();
        /// <summary>
        /// Option strings of the publishing question that allow the calculation; an empty list
        /// means any answer matches.
        /// </summary>
        public List<string> TriggerOptions { get; set; } = new();
        public Guid? FilterQuestionId { get; set; }
    }

    /// <summary>
    /// 评价项与狭窄参数之间的数值回填绑定。
    /// </summary>
    public sealed class PacsCalculationBinding
    {
        public Guid QuestionId { get; set; }
        public string MetricKey { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// One measured stenosis; every metric is nullable, and a null metric leaves its bound question
    /// unchanged.
    /// </summary>
    public sealed class PacsCalculationReferenceItem
    {
        public string TaskType { get; set; } = "";
        public string VesselName { get; set; } = "";
        public string CenterlineName { get; set; } = "";
        public int StenosisIndex { get; set; }
        public string StenosisName { get; set; } = "";
        public double? MinLumenDiameter { get; set; }
        public double? ProximalLumenDiameter { get; set; }
        public double? ReferenceDiameter { get; set; }
        public double? DistalLumenDiameter { get; set; }
        public double? MaxDiameterSr { get; set; }
        public double? MaxDiameter { get; set; }
        public double? MinLumenArea { get; set; }
        public double? AverageDiameter { get; set; }
        public double? MaxAreaSr { get; set; }
        public double? StenosisLength { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    public sealed class PacsCalculationMetricOption
    {
        public PacsCalculationMetricOption(string key, string label)
        {
            Key = key;
            Label = label;
        }

        public string Key { get; }
        public string Label { get; }
    }

    public static class PacsCalculationRuleSupport
    {
        /// <summary>
        /// Compared case-insensitively with a rule's action_function to recognise PACS calculation
        /// rules.
        /// </summary>
        public const string ActionFunction = "PACS_CALCULATION";

        /// <summary>
        /// The accepted metric keys; IsMetricKey checks against this list, so a binding with a key
        /// not listed here is dropped by NormalizeConfig.
        /// </summary>
        public static readonly IReadOnlyList<PacsCalculationMetricOption> Metrics = new[]
        {
            new PacsCalculationMetricOption("minLumenDiameter", "最小管腔直径"),
            new PacsCalculationMetricOption("proximalLumenDiameter", "近端血管直径"),
            new PacsCalculationMetricOption("referenceDiameter", "参考管腔直径"),
            new PacsCalculationMetricOption("distalLumenDiameter", "远端血管直径"),
            new PacsCalculationMetricOption("maxDiameterSr", "最大值直径狭窄率"),
            new PacsCalculationMetricOption("maxDiameter", "最大直径"),
            new PacsCalculationMetricOption("minLumenArea", "最小管腔面积"),
            new PacsCalculationMetricOption("averageDiameter", "平均直径"),
            new PacsCalculationMetricOption("maxLumenDiameter", "最大管腔直径"),
            new PacsCalculationMetricOption("stenosisLength", "血管长度"),
            new PacsCalculationMetricOption("maxAreaSr", "最大面积狭窄率"),
        };

        /// <summary>
        /// Case-insensitive names let camelCase JSON such as "bindings" bind to the PascalCase
        /// properties.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Rules on the loaded form set take priority; the static data service is consulted, by
        /// form set id, only when none of those rules match.
        /// </summary>
        public static form_linker_rule? FindRule(
            IFormsetService formSetService,
            Bio.Core.Services.IStaticDataService? staticDataService,
            Guid publishQuestionId)
        {
            var rule = FindRule(formSetService.FormSet.form_linker_rule, publishQuestionId);
            if (rule != null)
            {
                return rule;
            }

            if (staticDataService != null
                && staticDataService.LinkerRules.TryGetValue(formSetService.FormSet.id, out var staticRules))
            {
                return FindRule(staticRules, publishQuestionId);
            }

            return null;
        }

        /// <summary>
        /// Blank text, a JSON null and any deserialization failure all return an empty config, so
        /// callers never receive null.
        /// </summary>
        public static PacsCalculationConfig ParseConfig(string? parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters))
            {
                return new PacsCalculationConfig();
            }

            try
            {
                var config = JsonSerializer.Deserialize<PacsCalculationConfig>(parameters, JsonOptions)
                    ?? new PacsCalculationConfig();
                // An explicit "bindings": null in the JSON would otherwise leave the list null.
                config.Bindings ??= new List<PacsCalculationBinding>();
                return config;
            }
            catch
            {
                return new PacsCalculationConfig();
            }
        }

        /// <summary>
        /// Keeps only bindings whose question the rule subscribes to and whose key is known, and
        /// keeps the first binding for each question. For example two bindings on one question,
        /// first minLumenDiameter then maxDiameter, leave only minLumenDiameter. Trigger options ["
        /// A", "A", ""] become ["A"].
        /// </summary>
        public static void NormalizeConfig(PacsCalculationConfig config, form_linker_rule rule)
        {
            config.Bindings ??= new List<PacsCalculationBinding>();
            var subscribeIds = rule.subscribe_obj_id ?? new List<Guid>();
            config.Bindings = config.Bindings
                .Where(binding => subscribeIds.Contains(binding.QuestionId) && IsMetricKey(binding.MetricKey))
                .GroupBy(binding => binding.QuestionId)
                .Select(group => group.First())
                .ToList();

            config.TriggerOptions = (config.TriggerOptions ?? new List<string>())
                .Where(option => !string.IsNullOrWhiteSpace(option))
                .Select(option => option.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive after trimming, so "yes" does not match a
        /// trigger option "Yes".
        /// </summary>
        public static bool IsTriggerOptionMatched(
            IFormsetService formSetService,
            PacsCalculationConfig config,
            form_question publisherQuestion,
            Guid? subCardId)
        {
            if (config.TriggerOptions == null || config.TriggerOptions.Count == 0)
            {
                return true;
            }

            var currentValue = GetQuestionValueSafe(formSetService, publisherQuestion, subCardId);
            return GetOptionStrings(currentValue).Any(selected =>
                config.TriggerOptions.Contains(selected, StringComparer.Ordinal));
        }

        /// <summary>
        /// A plain string yields itself trimmed, a string collection yields its non-blank items
        /// trimmed, and any other object yields its ToString text.
        /// </summary>
        private static IEnumerable<string> GetOptionStrings(object? value)
        {
            return value switch
            {
                null => Array.Empty<string>(),
                string text when !string.IsNullOrWhiteSpace(text) => new[] { text.Trim() },
                string => Array.Empty<string>(),
                IEnumerable<string> texts => texts.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()),
                _ => new[] { value.ToString()?.Trim() ?? string.Empty }
            };
        }

        /// <summary>
        /// Null and Guid.Empty both return null without searching the form set.
        /// </summary>
        public static form_question? FindQuestion(IFormsetService formSetService, Guid? questionId)
        {
            if (!questionId.HasValue || questionId.Value == Guid.Empty)
            {
                return null;
            }

            return formSetService.FormSet.form_question?
                .FirstOrDefault(question => question.id == questionId.Value);
        }

        /// <summary>
        /// A question on a card that is not of type multiple has one value. On a multiple card, a
        /// sub-card id that belongs to the question's card selects that one value; otherwise every
        /// sub-card's value is returned, in the order the service lists them.
        /// </summary>
        public static List<object> GetFilterValues(IFormsetService formSetService, form_question question, Guid? currentSubCardId)
        {
            if (!ShouldUseSubCardId(formSetService, question))
            {
                return new List<object> { GetQuestionValueSafe(formSetService, question, null) };
            }

            if (currentSubCardId.HasValue && IsQuestionSubCardId(formSetService, question, currentSubCardId.Value))
            {
                return new List<object> { GetQuestionValueSafe(formSetService, question, currentSubCardId) };
            }

            return formSetService.GetAllSubCardIdList(question.card_id)
                .Select(subCardId => GetQuestionValueSafe(formSetService, question, subCardId))
                .ToList();
        }

        /// <summary>
        /// Flattens the values from all sub-cards and removes duplicates, so two sub-cards both
        /// answering LAD give ["LAD"].
        /// </summary>
        public static List<string> GetFilterVessels(IEnumerable<object?> values)
        {
            return values
                .SelectMany(GetFilterVessels)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Writes one value per binding, in binding order, awaiting each write before the next;
        /// triggerRules is passed on to every write. Bindings whose question is missing or whose
        /// metric is null are skipped and not counted, so the return value is the number of
        /// questions written.
        /// </summary>
        public static async Task<int> ApplyReferenceAsync(
            IFormsetService formSetService,
            PacsCalculationConfig config,
            PacsCalculationReferenceItem item,
            Guid? currentSubCardId,
            bool triggerRules = true)
        {
            var appliedCount = 0;

            foreach (var binding in config.Bindings)
            {
                var question = FindQuestion(formSetService, binding.QuestionId);
                if (question == null)
                {
                    continue;
                }

                var metricValue = GetMetricValue(item, binding.MetricKey);
                if (!metricValue.HasValue)
                {
                    continue;
                }

                await formSetService.SetQuestionValue(question, ConvertMetricValue(question, metricValue.Value), currentSubCardId, triggerRules);
                appliedCount++;
            }

            return appliedCount;
        }

        /// <summary>
        /// Unknown keys return null, which makes ApplyReferenceAsync skip the binding.
        /// </summary>
        public static double? GetMetricValue(PacsCalculationReferenceItem item, string metricKey)
        {
            return metricKey switch
            {
                "minLumenDiameter" => item.MinLumenDiameter,
                "proximalLumenDiameter" => item.ProximalLumenDiameter,
                "referenceDiameter" => item.ReferenceDiameter,
                "distalLumenDiameter" => item.DistalLumenDiameter,
                "maxDiameterSr" => item.MaxDiameterSr,
                "maxDiameter" => item.MaxDiameter,
                "minLumenArea" => item.MinLumenArea,
                "averageDiameter" => item.AverageDiameter,
                "maxLumenDiameter" => item.MaxDiameter,
                "stenosisLength" => item.StenosisLength,
                "maxAreaSr" => item.MaxAreaSr,
                _ => null
            };
        }

        /// <summary>
        /// Null shows as "-"; other values are rounded half away from zero and always print two
        /// decimals, so 0.125 gives "0.13" and 3 gives "3.00".
        /// </summary>
        public static string FormatNumber(double? value)
        {
            if (!value.HasValue)
            {
                return "-";
            }

            return Math.Round(value.Value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string GetReferenceSummary(PacsCalculationReferenceItem item)
        {
            // The centerline name wins over the vessel name when present; an unnamed stenosis is
            // numbered from one, so index 0 shows as 狭窄 1.
            var vessel = string.IsNullOrWhiteSpace(item.CenterlineName) ? item.VesselName : item.CenterlineName;
            var stenosis = string.IsNullOrWhiteSpace(item.StenosisName) ? $"狭窄 {item.StenosisIndex + 1}" : item.StenosisName;
            return $"{item.TaskType} / {vessel} / {stenosis}，最小管腔直径 {FormatNumber(item.MinLumenDiameter)}，参考管腔直径 {FormatNumber(item.ReferenceDiameter)}，直径狭窄率 {FormatNumber(item.MaxDiameterSr)}";
        }

        /// <summary>
        /// Looks for the card among the form set's top-level cards first, then among the cards
        /// nested in each form; an unknown card or any type other than "multiple"
        /// (case-insensitive) returns false.
        /// </summary>
        public static bool ShouldUseSubCardId(IFormsetService formSetService, form_question question)
        {
            var card = formSetService.FormSet.form_card?
                .FirstOrDefault(item => item.id == question.card_id)
                ?? formSetService.FormSet.form_form?
                    .SelectMany(form => form.form_card ?? new List<form_card>())
                    .FirstOrDefault(item => item.id == question.card_id);

            return string.Equals(card?.type, "multiple", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsMetricKey(string metricKey)
        {
            // Uses ordinal, case-sensitive equality, so "MinLumenDiameter" is not accepted.
            return Metrics.Any(option => option.Key == metricKey);
        }

        private static form_linker_rule? FindRule(IEnumerable<form_linker_rule>? rules, Guid publishQuestionId)
        {
            if (rules == null)
            {
                return null;
            }

            // Returns the first rule that both has the PACS action function and lists the question
            // id among its publishers.
            return rules.FirstOrDefault(rule =>
                string.Equals(rule.action_function, ActionFunction, StringComparison.OrdinalIgnoreCase)
                && (rule.publish_obj_id?.Contains(publishQuestionId) ?? false));
        }

        /// <summary>
        /// If reading with the sub-card id throws, the value is read again without a sub-card id.
        /// </summary>
        private static object? GetQuestionValueSafe(IFormsetService formSetService, form_question question, Guid? subCardId)
        {
            try
            {
                return formSetService.GetQuestionValue(question, subCardId);
            }
            catch
            {
                return formSetService.GetQuestionValue(question, null);
            }
        }

        private static bool IsQuestionSubCardId(IFormsetService formSetService, form_question question, Guid subCardId)
        {
            return formSetService.GetAllSubCardIdList(question.card_id).Contains(subCardId);
        }

        private static List<string> GetFilterVessels(object? value)
        {
            var items = new List<string>();

            // Tested before string because a string is not an IEnumerable<string>, so each branch
            // takes a distinct shape.
            if (value is IEnumerable<string> values)
            {
                items.AddRange(values);
            }
            else if (value is string text)
            {
                items.Add(text);
            }
            else if (value != null)
            {
                items.Add(value.ToString() ?? string.Empty);
            }

            // Anything that does not normalize to one of the three vessel codes is discarded.
            return items
                .Select(NormalizeVessel)
                .Where(item => item == "LAD" || item == "LCX" || item == "RCA")
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        private static string NormalizeVessel(string value)
        {
            // Input is trimmed and upper-cased first, so " lad-p " becomes "LAD-P" and then maps
            // to LAD; checks run in order LAD, LCX, RCA, so text containing both LAD and LCX maps
            // to LAD.
            var text = value?.Trim().ToUpperInvariant() ?? string.Empty;
            // LM is mapped to LAD by exact match only.
            if (text == "LM")
            {
                return "LAD";
            }
            if (text.Contains("LAD", StringComparison.OrdinalIgnoreCase) || text.Contains("前降支", StringComparison.OrdinalIgnoreCase))
            {
                return "LAD";
            }
            if (text.Contains("LCX", StringComparison.OrdinalIgnoreCase) || text.Contains("回旋支", StringComparison.OrdinalIgnoreCase))
            {
                return "LCX";
            }
            if (text.Contains("RCA", StringComparison.OrdinalIgnoreCase) || text.Contains("右冠", StringComparison.OrdinalIgnoreCase))
            {
                return "RCA";
            }

            return text;
        }

        private static object ConvertMetricValue(form_question question, double value)
        {
            // Rounding in decimal avoids binary rounding artefacts, so 0.125 becomes 0.13; casting
            // NaN, infinity or a value outside decimal range throws OverflowException.
            var rounded = Math.Round((decimal)value, 2, MidpointRounding.AwayFromZero);
            // Questions whose data_type is 数值 receive the decimal itself; all others receive text
            // with two decimals, such as "0.13".
            return question.data_type == "数值" ? rounded : rounded.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
