/*
 * Computes a subscriber's answer from a linker rule's publisher answers and returns it as a
 * DataboxChanges. Calculate first validates the rule and finds the result keys, then chooses
 * row-by-row or single-key mode. For each target key it gathers answers through
 * GetPublisherAnswer. It scores them either with a parsed ScoreConfiguration or by running
 * parameters as a script over ScoreScriptGlobals. Question definitions from the static data
 * service decide how single-choice answers are unwrapped and how the result is converted for
 * storage.
 */
using System.Globalization;
using System.Text.Json;
using Bio.Models;
using Bio.Services;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.Actions
{
    /// <summary>
    /// 评分规则（Score.Calculate、ScoreScript.Calculate、Choice.Calculation）：由发布题目的答案计算订阅题目的答案。
    /// parameters 为 JSON 评分配置（ScoreConfiguration）时按计分策略计算，否则作为 C# 脚本执行（见 ScoreScriptExample）。
    /// 任何失败都记录日志并返回 null，即"没有变化"。
    /// </summary>
    public class ScoreScriptHandler
    {
        /// <summary>
        /// These fields are set once in the constructor, and the handler keeps no per-call state;
        /// each script run gets a fresh ScoreScriptGlobals.
        /// </summary>
        private readonly ILogger<ScoreScriptHandler> _logger;
        private readonly IScriptCompiler _scriptCompiler;
        private readonly IPatientBasicInfoFieldService _basicInfoService;
        private readonly IFormsetStaticDataService _staticDataService;

        public ScoreScriptHandler(
            ILogger<ScoreScriptHandler> logger,
            IScriptCompiler scriptCompiler,
            IPatientBasicInfoFieldService basicInfoService,
            IFormsetStaticDataService staticDataService)
        {
            _logger = logger;
            _scriptCompiler = scriptCompiler;
            _basicInfoService = basicInfoService;
            _staticDataService = staticDataService;
        }

        /// <summary>
        /// 发布者按 publish_obj_id 的顺序对应评分配置的 QuestionScoringRules 和脚本中的 question1..questionN。
        /// 结果写入 subscribe_obj_id[0]：订阅题目与发布题目都在多实例卡片中时按行（SubCardId）逐行计算，否则只写最后一个键。
        /// </summary>
        public DataboxChanges Calculate(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
        {
            try
            {
                // Checked first because parameters holds either the JSON configuration or the
                // script source.
                if (string.IsNullOrWhiteSpace(linkerRule.parameters))
                {
                    _logger.LogError($"规则 {linkerRule.id}: 评分规则的 parameters 为空");
                    return null;
                }
                if (linkerRule.publish_obj_id == null || linkerRule.publish_obj_id.Count == 0 ||
                    linkerRule.subscribe_obj_id == null || linkerRule.subscribe_obj_id.Count == 0)
                {
                    _logger.LogError($"规则 {linkerRule.id}: 评分规则至少需要一个发布者和一个订阅者");
                    return null;
                }

                // Only the first subscriber receives a result; this handler does not read any
                // further subscribe ids.
                var resultKeys = dataObject.GetQuestionKeysForQuestionId(linkerRule.subscribe_obj_id[0]);
                if (resultKeys.Count == 0)
                {
                    _logger.LogError($"规则 {linkerRule.id}: 无法找到结果的QuestionKey，问题ID: {linkerRule.subscribe_obj_id[0]}");
                    return null;
                }

                // 题目定义（数据类型、是否多选）来自静态数据
                var questions = _staticDataService.QuestionListDict.TryGetValue(dataObject.FormSetID, out var questionList)
                    ? questionList.GroupBy(q => q.id).ToDictionary(g => g.Key, g => g.First())
                    : new Dictionary<Guid, form_question>();
                // Parsed once per call and reused for every target key; null sends every key down
                // the script path.
                var configuration = TryParseConfiguration(linkerRule.parameters);

                // Row mode needs both sides in multi-instance cards. Example: result keys with
                // SubCardIds A and B plus a publisher keyed A and B give two calculations, one per
                // row. If only the result is multi-instance, only its last key is written.
                bool isMultiRow = resultKeys.Any(k => k.SubCardId != null) &&
                                  linkerRule.publish_obj_id.Any(id => dataObject.GetQuestionKeysForQuestionId(id).Any(k => k.SubCardId != null));
                var targetKeys = isMultiRow ? resultKeys.ToList() : new List<QuestionKey> { resultKeys.Last() };

                var changes = new DataboxChanges();
                foreach (var resultKey in targetKeys)
                {
                    // One answer per publisher in publish_obj_id order, so answers[0] becomes
                    // question1 or feeds the first scoring rule. In row mode each publisher is
                    // read at the result key's SubCardId.
                    var answers = linkerRule.publish_obj_id
                        .Select(id => GetPublisherAnswer(dataObject, id, isMultiRow ? resultKey.SubCardId : null, questions))
                        .ToList();

                    var result = configuration != null
                        ? CalculateByConfiguration(configuration, answers)
                        : RunScript(linkerRule.parameters, answers, linkerRule.id);
                    // A null result skips only this key; the other rows are still written.
                    if (result == null)
                    {
                        continue;
                    }

                    // When the result question is unknown, resultQuestion is null and
                    // ConvertResult stores the value unchanged.
                    questions.TryGetValue(resultKey.QuestionId, out var resultQuestion);
                    changes.AnswerChanges[resultKey] = ConvertResult(result, resultQuestion?.data_type);
                    _logger.LogDebug($"评分计算: 结果={resultKey}, 值={result}。规则ID: {linkerRule.id}");
                }

                // Returns null rather than an empty DataboxChanges when nothing changed, including
                // when every row was skipped.
                return changes.HasChanges() ? changes : null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"执行评分规则 {linkerRule.id} 时发生异常");
                return null;
            }
        }

        /// <summary>
        /// 基本信息字段取患者的值；题目在多实例卡片中时取同一行（rowSubCardId）的答案，否则取最后一个键。
        /// 单选题（选择、非多选）存为单元素列表，这里展开为字符串，脚本可直接 question1 as string。
        /// </summary>
        private object GetPublisherAnswer(IReadonlyFormsetDatabox dataObject, Guid publisherId, Guid? rowSubCardId, Dictionary<Guid, form_question> questions)
        {
            // Basic-info fields are checked first, so such an id is never looked up as a question;
            // its value comes from the patient and event rather than from a row.
            if (_basicInfoService.GetFieldByGuid(publisherId) != null)
            {
                return _basicInfoService.GetValue(dataObject.PatientID, dataObject.PatientEventID, publisherId);
            }

            var keys = dataObject.GetQuestionKeysForQuestionId(publisherId);
            if (keys.Count == 0)
            {
                _logger.LogWarning($"无法找到发布者的QuestionKey，问题ID: {publisherId}");
                return null;
            }

            // Row matching applies only when this publisher itself is multi-instance; a
            // single-instance publisher feeds every row from its last key. If no key has the row's
            // SubCardId, FirstOrDefault gives the default key and the answer becomes null.
            var key = rowSubCardId.HasValue && keys.Any(k => k.SubCardId != null)
                ? keys.FirstOrDefault(k => k.SubCardId == rowSubCardId)
                : keys.Last();
            if (key.Equals(default(QuestionKey)) || !dataObject.TryGetQuestionAnswer(key, out var answer))
            {
                return null;
            }

            // Example: a single-choice answer stored as ["A"] is passed on as "A". Multiple-choice
            // answers and other types are passed on as stored.
            if (answer is IEnumerable<string> selected && answer is not string &&
                questions.TryGetValue(publisherId, out var question) &&
                question.data_type == "选择" && !question.select_is_multiple_choice)
            {
                return selected.FirstOrDefault();
            }
            return answer;
        }

        /// <summary>
        /// 以 '{' 开头且能解析为 ScoreConfiguration 的参数按配置计分；其他内容视为脚本。
        /// </summary>
        private ScoreConfiguration TryParseConfiguration(string parameters)
        {
            // Leading whitespace is ignored, so "  {…}" still counts as configuration; any other
            // text goes straight to the script path without a parse attempt.
            if (!parameters.TrimStart().StartsWith('{'))
            {
                return null;
            }
            try
            {
                // Property names bind case-insensitively, so questionScoringRules and
                // QuestionScoringRules both work.
                return JsonSerializer.Deserialize<ScoreConfiguration>(parameters, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                // 脚本也可能以 '{' 开头（语句块）
                return null;
            }
        }

        /// <summary>
        /// 第 i 条计分规则对第 i 个发布者的答案计分；未知的计分策略记为该题默认分，未知的总分策略按 Sum。
        /// </summary>
        private object CalculateByConfiguration(ScoreConfiguration configuration, List<object> answers)
        {
            // Both factories are created per calculation and share the handler's logger.
            var scoringFactory = new ScoringStrategyFactory(_logger);
            var totalFactory = new TotalScoreStrategyFactory(_logger);

            var scores = new List<(double score, double? weight)>();
            // The loop runs over the scoring rules, not the answers. With three rules and two
            // publishers the third rule scores a null answer, and publishers beyond the rule count
            // are unused.
            for (int i = 0; i < configuration.QuestionScoringRules.Count; i++)
            {
                var rule = configuration.QuestionScoringRules[i];
                var answer = i < answers.Count ? answers[i] : null;
                var strategy = scoringFactory.GetStrategy(rule.ScoringStrategy);
                // A null strategy means the ScoringStrategy name is unknown, and the rule's
                // DefaultValue becomes its score.
                var score = strategy != null ? strategy.CalculateScore(answer, rule.Rules, rule.DefaultValue) : rule.DefaultValue;
                scores.Add((score, rule.Weight));
            }

            var totalStrategy = totalFactory.GetStrategy(configuration.TotalScoreStrategy) ?? totalFactory.GetStrategy("Sum");
            // OutputDecimals defaults to 2. Math.Round uses banker's rounding by default, so with
            // OutputDecimals 0 a total of 2.5 becomes 2 and 3.5 becomes 4.
            var total = Math.Round(totalStrategy.CalculateTotalScore(scores, configuration.TotalScoreOptions), configuration.OutputDecimals ?? 2);

            // "Number" in any letter case yields a decimal. Any other value, or null, yields an
            // invariant-culture string, so 7.5 becomes "7.5" in every locale.
            return string.Equals(configuration.OutputFormat, "Number", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToDecimal(total)
                : total.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 脚本看到 question1..questionN（也在 QuestionDict 中）、Score、LogInfo、LogError；
        /// 结果为 Score，脚本未设置 Score 时取脚本的返回值。执行器同步调用，这里等待异步执行完成。
        /// </summary>
        private object RunScript(string script, List<object> answers, Guid ruleId)
        {
            // Each answer is exposed twice: stored in QuestionDict and declared as a local
            // questionN that reads from it, ahead of the script body.
            var globals = new ScoreScriptGlobals(_logger);
            var declarations = new System.Text.StringBuilder();
            for (int i = 0; i < answers.Count; i++)
            {
                globals.QuestionDict[$"question{i + 1}"] = answers[i];
                // Example: two publishers produce object question1 = QuestionDict["question1"];
                // and the matching line for question2, both placed before the script text.
                declarations.AppendLine($"object question{i + 1} = QuestionDict[\"question{i + 1}\"];");
            }

            try
            {
                // The string concatenation puts the declarations and the script in one source, so
                // the script body can use question1..questionN directly.
                var task = _scriptCompiler.ExecuteAsync(declarations + script, globals);
                // Wait blocks the calling thread until the script finishes; a failure surfaces as
                // an AggregateException and is caught below.
                task.Wait();
                // A Score set by the script wins over the return value. If both are null,
                // Calculate skips that row.
                return globals.Score ?? task.Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"规则 {ruleId}: 评分脚本执行失败");
                return null;
            }
        }

        /// <summary>
        /// 按订阅题目的数据类型存放：选择题为选项列表，数值题为 decimal，文本题为字符串；类型未知时原样写入。
        /// </summary>
        private static object ConvertResult(object result, string dataType)
        {
            // The result is turned into invariant text first, so 3.5 becomes "3.5" whatever the
            // current culture.
            var text = Convert.ToString(result, CultureInfo.InvariantCulture);
            switch (dataType)
            {
                case "选择":
                    // A choice result is wrapped as a one-item list, the shape in which
                    // single-choice answers are stored.
                    return new List<string> { text };
                case "数值":
                    // NumberStyles.Any accepts "1,234.5" as 1234.5; text that cannot be parsed
                    // falls back to the original object.
                    return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : result;
                case "文本":
                    return text;
                default:
                    return result;
            }
        }
    }

    /// <summary>
    /// 评分脚本的全局对象（脚本中可直接使用其成员）。
    /// </summary>
    public class ScoreScriptGlobals
    {
        private readonly ILogger _logger;

        /// <summary>
        /// The logger passed in is the handler's own, so script LogInfo and LogError calls appear
        /// under the ScoreScriptHandler category.
        /// </summary>
        public ScoreScriptGlobals(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// question1..questionN -> 发布者答案（按 publish_obj_id 顺序）
        /// </summary>
        public Dictionary<string, object> QuestionDict { get; } = new();

        /// <summary>
        /// This stays null unless the script assigns it, in which case RunScript uses the script's
        /// return value instead.
        /// </summary>
        public object Score { get; set; }

        /// <summary>
        /// Messages go through a {Message} template, so braces in script text are logged literally,
        /// not parsed as placeholders.
        /// </summary>
        public void LogInfo(string message) => _logger.LogInformation("{Message}", message);

        public void LogError(string message, Exception exception) => _logger.LogError(exception, "{Message}", message);
    }
}
