/*
 * Applies a constant arithmetic rule to the publisher question's value and records the result as
 * an answer change for the subscriber question. Calculation reads the rule's JSON parameters,
 * checks that the type is "constant" and lets ConstantCalculation validate the single-step or
 * multi-step form. It then takes the publisher value from the patient basic-info service or from
 * the databox answers and runs ConstantCalculation.Calculate on it. When any result key has a
 * SubCardId, each result key is paired with the publisher key that has the same SubCardId;
 * otherwise only the last result key and last publisher key are used. Failures in the last-key
 * path return null, while in the per-sub-card path they skip only that key.
 */
using Bio.Models;
using Bio.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;

namespace Bio.Core.FormSetDC.Actions
{
    public class ConstantHandler
    {
        private readonly ILogger<ConstantHandler> _logger;
        /// <summary>
        /// Used to tell whether an id names a basic-info field, and to read that field's value for
        /// the databox's patient and event instead of a form answer.
        /// </summary>
        private readonly IPatientBasicInfoFieldService _basicInfoService;
        public ConstantHandler(ILogger<ConstantHandler> logger, IPatientBasicInfoFieldService basicInfoService)
        {
            _logger = logger;
            _basicInfoService = basicInfoService;
        }

        /// <summary>
        /// Expects parameters like
        /// {"type":"constant","calculationOperation":"division","constantValue":3}, or several steps
        /// {"type":"constant","steps":[{"calculationOperation":"addition","constantValue":1},...]}. Only the first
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

                // The using declaration keeps the document alive until the method returns, which
                // matters because root is passed into the calculation further down and is only
                // valid while the document exists.
                using var jsonDoc = JsonDocument.Parse(linkerRule.parameters);
                var root = jsonDoc.RootElement;

                // 验证type字段
                if (!root.TryGetProperty("type", out var typeElement) ||
                    !string.Equals(typeElement.GetString(), "constant", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError($"规则 {linkerRule.id}: 参数中type字段必须为'constant'");
                    return null;
                }

                // 单步（calculationOperation、constantValue）或多步（steps）参数由 ConstantCalculation 校验
                try
                {
                    // Validation runs before any databox or basic-info lookup, so a malformed rule
                    // is rejected without reading answers; its exception message is logged
                    // together with the rule id.
                    ConstantCalculation.Validate(root);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogError($"规则 {linkerRule.id}: {ex.Message}");
                    return null;
                }

                // Basic-info fields are never written by this handler, so a basic-info subscriber
                // ends the rule with null.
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

                // The mode is decided from the result keys only; publisher keys are then filtered
                // per result key.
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
                            // Nullable equality: a result key without a SubCardId matches only a
                            // publisher key that also has none.
                            var publisherKey = System.Linq.Enumerable.FirstOrDefault(publisherKeys, ak => ak.SubCardId == resultKey.SubCardId);
                            // FirstOrDefault returns the default QuestionKey when nothing matches,
                            // so equality with default is the "not found" test.
                            if (publisherKey.Equals(default(QuestionKey)))
                            {
                                _logger.LogWarning($"规则 {linkerRule.id}: 找不到与结果SubCardId {resultKey.SubCardId} 匹配的发布者。");
                                continue;
                            }
                            // A missing or null answer skips only this sub card; the other result
                            // keys are still processed.
                            if (!dataObject.TryGetQuestionAnswer(publisherKey, out publisherAnswer) || publisherAnswer == null)
                            {
                                _logger.LogDebug($"规则 {linkerRule.id}: 无法获取发布者问题 '{publisherKey}' 的答案。");
                                continue;
                            }
                        }

                        // A failed calculation adds nothing for this key, so the method can return
                        // a change set that is empty.
                        var calculatedValue = CalculateConstantOperation(publisherAnswer, root, linkerRule.id);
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

                    // A null here covers both a non-basic-info publisher and a basic-info field
                    // with no value; either way the form answer is read instead.
                    if (publisherAnswer == null)
                    {
                        var publisherKeys = dataObject.GetQuestionKeysForQuestionId(linkerRule.publish_obj_id[0]);
                        if (publisherKeys.Count == 0)
                        {
                            _logger.LogError($"规则 {linkerRule.id}: 无法找到答案的QuestionKey，问题ID: {linkerRule.publish_obj_id[0]}");
                            return null;
                        }
                        // Last() cannot throw here because the count was checked; the last
                        // publisher key pairs with the last result key.
                        var publisherKey = System.Linq.Enumerable.Last(publisherKeys);
                        if (!dataObject.TryGetQuestionAnswer(publisherKey, out publisherAnswer) || publisherAnswer == null)
                        {
                            return null;
                        }
                    }

                    var calculatedValue = CalculateConstantOperation(publisherAnswer, root, linkerRule.id);
                    if (calculatedValue.HasValue)
                    {
                        changes.AnswerChanges.Add(resultKey, calculatedValue.Value);
                        _logger.LogDebug($"使用Last()匹配计算常数运算: 结果={resultKey}, 值={calculatedValue.Value}。规则ID: {linkerRule.id}");
                    }
                    else
                    {
                        // Unlike the per-sub-card path, a failed calculation here returns null
                        // rather than an empty change set.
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
                // Catches anything else raised inside the method, such as an index error on an
                // empty id list, and reports it with the rule id.
                _logger.LogError(ex, $"执行常数计算规则 {linkerRule.id} 时发生异常");
                return null;
            }
        }

        /// <summary>
        /// ConstantCalculation 计算：单步保持 double 运算并保留两位小数（银行家舍入），多步按顺序以 decimal 运算。
        /// 答案不是有效数值时记录错误并返回 null，只跳过这一个结果键。
        /// </summary>
        private decimal? CalculateConstantOperation(object rawAnswer, JsonElement parameters, Guid ruleId)
        {
            try
            {
                // Only InvalidOperationException is handled here; any other exception type
                // propagates to the general catch in Calculation.
                return ConstantCalculation.Calculate(rawAnswer, parameters);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError($"规则 {ruleId}: {ex.Message}");
                return null;
            }
        }
    }
}
