using Bio.Models;
using Bio.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;

namespace Bio.Core.FormSetDC.Actions
{
    /// <summary>
    /// Fills a result question with a publisher's numeric answer combined with a configured
    /// constant. Every failure is logged and yields null, so callers treat null as "nothing to
    /// write".
    /// </summary>
    public class ConstantHandler
    {
        private readonly ILogger<ConstantHandler> _logger;
        private readonly IPatientBasicInfoFieldService _basicInfoService;
        public ConstantHandler(ILogger<ConstantHandler> logger, IPatientBasicInfoFieldService basicInfoService)
        {
            _logger = logger;
            _basicInfoService = basicInfoService;
        }

        /// <summary>
        /// Expects parameters like
        /// {"type":"constant","calculationOperation":"division","constantValue":3}. Only the first
        /// publisher and subscriber ids are used. An empty id list throws, which the general catch
        /// turns into null.
        /// </summary>
        public DataboxChanges Calculation(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
        {
            try
            {
                // 解析parameters JSON
                if (string.IsNullOrEmpty(linkerRule.parameters))
                {
                    return null;
                }

                using var jsonDoc = JsonDocument.Parse(linkerRule.parameters);
                var root = jsonDoc.RootElement;

                // 验证type字段
                if (!root.TryGetProperty("type", out var typeElement) ||
                    !string.Equals(typeElement.GetString(), "constant", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError($"规则 {linkerRule.id}: 参数中type字段必须为'constant'");
                    return null;
                }

                // 获取计算运算类型
                if (!root.TryGetProperty("calculationOperation", out var operationElement))
                {
                    _logger.LogError($"规则 {linkerRule.id}: 参数中未找到calculationOperation字段");
                    return null;
                }

                var operation = operationElement.GetString();
                if (string.IsNullOrEmpty(operation))
                {
                    _logger.LogError($"规则 {linkerRule.id}: calculationOperation不能为空");
                    return null;
                }

                // 获取constantValue
                if (!root.TryGetProperty("constantValue", out var constantValueElement))
                {
                    _logger.LogError($"规则 {linkerRule.id}: 参数中未找到constantValue字段");
                    return null;
                }

                // TryGetDouble throws when the element is not a JSON number, so a quoted "3" lands
                // in the general catch rather than here.
                if (!constantValueElement.TryGetDouble(out var constantValue))
                {
                    _logger.LogError($"规则 {linkerRule.id}: constantValue必须是有效的数字");
                    return null;
                }

                // Results are written only to form questions, never to patient base data, so a
                // base-data subscriber ends the rule.
                if (_basicInfoService.GetFieldByGuid(linkerRule.subscribe_obj_id[0]) != null)
                {
                    _logger.LogInformation($"规则 {linkerRule.id}: 订阅者ID '{linkerRule.subscribe_obj_id[0]}' 为 basicinfo 字段，跳过处理。");
                    return null;
                }
                //确定根据什么作为结果问题键值（结果问题ID）
                var resultKeys = dataObject.GetQuestionKeysForQuestionId(linkerRule.subscribe_obj_id[0]);
                if (resultKeys.Count == 0)
                {
                    _logger.LogError($"规则 {linkerRule.id}: 无法找到结果的QuestionKey，问题ID: {linkerRule.subscribe_obj_id[0]}");
                    return null;
                }

                var changes = new DataboxChanges();

                // If any result key belongs to a sub-card, each result key is computed separately
                // from the publisher on the same SubCardId. Otherwise only the last result key is
                // filled.
                bool hasSubCard = System.Linq.Enumerable.Any(resultKeys, k => k.SubCardId.HasValue);
                if (hasSubCard)
                {
                    foreach (var resultKey in resultKeys)
                    {
                        object publisherAnswer = null;

                        // 检查是否是 basicinfo 字段
                        if (_basicInfoService.GetFieldByGuid(linkerRule.publish_obj_id[0]) != null)
                        {
                            publisherAnswer = _basicInfoService.GetValue(dataObject.PatientID, dataObject.PatientEventID, linkerRule.publish_obj_id[0]);
                        }
                        else
                        {
                            var publisherKeys = dataObject.GetQuestionKeysForQuestionId(linkerRule.publish_obj_id[0]);
                            if (publisherKeys.Count == 0)
                            {
                                _logger.LogError($"规则 {linkerRule.id}: 无法找到答案的QuestionKey，问题ID: {linkerRule.publish_obj_id[0]}");
                                continue;
                            }
                            var publisherKey = System.Linq.Enumerable.FirstOrDefault(publisherKeys, ak => ak.SubCardId == resultKey.SubCardId);
                            // QuestionKey is compared with its default value, so FirstOrDefault
                            // finding no match shows up as default. A null result SubCardId
                            // matches a null publisher SubCardId.
                            if (publisherKey.Equals(default(QuestionKey)))
                            {
                                _logger.LogWarning($"规则 {linkerRule.id}: 找不到与结果SubCardId {resultKey.SubCardId} 匹配的发布者。");
                                continue;
                            }
                            if (!dataObject.TryGetQuestionAnswer(publisherKey, out publisherAnswer) || publisherAnswer == null)
                            {
                                _logger.LogDebug($"规则 {linkerRule.id}: 无法获取发布者问题 '{publisherKey}' 的答案。");
                                continue;
                            }
                        }

                        // A failed card only skips that key. If every card fails, an empty,
                        // non-null change set is still returned.
                        var calculatedValue = CalculateConstantOperation(publisherAnswer, operation, constantValue, linkerRule.id);
                        if (calculatedValue.HasValue)
                        {
                            changes.AnswerChanges.Add(resultKey, calculatedValue.Value);
                            _logger.LogDebug($"按SubCardId匹配计算常数运算: 结果={resultKey}, 值={calculatedValue.Value}。规则ID: {linkerRule.id}");
                        }
                    }
                }
                else
                {
                    // 筛选index最大的键（兼容尾数不为0的数据）
                    var resultKey = System.Linq.Enumerable.Last(resultKeys);

                    // 获取发布者的QuestionKey
                    // 实际取值（获得发布者/订阅者的问题答案值）
                    object publisherAnswer = null;

                    // 检查是否是 basicinfo 字段
                    if (_basicInfoService.GetFieldByGuid(linkerRule.publish_obj_id[0]) != null)
                    {
                        publisherAnswer = _basicInfoService.GetValue(dataObject.PatientID, dataObject.PatientEventID, linkerRule.publish_obj_id[0]);
                    }

                    // A base-data publisher whose value is null falls back to looking up a form
                    // question with the same id.
                    if (publisherAnswer == null)
                    {
                        var publisherKeys = dataObject.GetQuestionKeysForQuestionId(linkerRule.publish_obj_id[0]);
                        if (publisherKeys.Count == 0)
                        {
                            _logger.LogError($"规则 {linkerRule.id}: 无法找到答案的QuestionKey，问题ID: {linkerRule.publish_obj_id[0]}");
                            return null;
                        }
                        // Takes the last publisher key, the same rule as for the result key.
                        var publisherKey = System.Linq.Enumerable.Last(publisherKeys);
                        if (!dataObject.TryGetQuestionAnswer(publisherKey, out publisherAnswer) || publisherAnswer == null)
                        {
                            return null;
                        }
                    }

                    var calculatedValue = CalculateConstantOperation(publisherAnswer, operation, constantValue, linkerRule.id);
                    if (calculatedValue.HasValue)
                    {
                        changes.AnswerChanges.Add(resultKey, calculatedValue.Value);
                        _logger.LogDebug($"使用Last()匹配计算常数运算: 结果={resultKey}, 值={calculatedValue.Value}。规则ID: {linkerRule.id}");
                    }
                    else
                    {
                        // Unlike the sub-card branch, a failed calculation here returns null, not
                        // empty changes.
                        return null;
                    }
                }

                return changes;
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, $"规则 {linkerRule.id}: 解析JSON参数失败");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"执行常数计算规则 {linkerRule.id} 时发生异常");
                return null;
            }
        }

        /// <summary>
        /// A null answer becomes a null string and fails the parse. NumberStyles.Any with the
        /// invariant culture accepts thousands separators, so "1,234.5" gives 1234.5 and "1,5"
        /// gives 15.
        /// </summary>
        private decimal? CalculateConstantOperation(object rawAnswer, string operation, double constantValue, Guid ruleId)
        {
            var answerStr = rawAnswer?.ToString();

            if (!double.TryParse(answerStr, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var numericValue))
            {
                _logger.LogError($"规则 {ruleId}: 答案值不是有效的数字: '{answerStr}'");
                return null;
            }

            double result;
            // Operation names match case-insensitively, like the type check.
            switch (operation.ToLowerInvariant())
            {
                case "addition":
                    result = numericValue + constantValue;
                    break;

                case "subtraction":
                    result = numericValue - constantValue;
                    break;

                case "multiplication":
                    result = numericValue * constantValue;
                    break;

                case "division":
                    // Only a zero divisor is rejected. Other results that overflow to infinity or
                    // NaN reach the decimal conversion below.
                    if (constantValue == 0)
                    {
                        _logger.LogError($"规则 {ruleId}: 除数不能为0");
                        return null;
                    }
                    result = numericValue / constantValue;
                    break;

                default:
                    _logger.LogError($"规则 {ruleId}: 不支持的运算类型: {operation}");
                    return null;
            }

            // Math.Round uses banker's rounding by default: 10/3 gives 3.33, and 0.125 gives 0.12.
            // Infinity, NaN or values beyond the decimal range throw OverflowException. The
            // caller's catch then drops the whole rule, including cards already computed.
            return Convert.ToDecimal(Math.Round(result, 2));
        }
    }
}
