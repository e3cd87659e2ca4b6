/*
 * Computes a BMI answer for a form linker rule. The rule's two publish ids name the height and
 * weight questions and its one subscribe id names the result question. BMI resolves each id to its
 * question keys in the read-only databox. It then picks either per-row matching or the last key of
 * each collection, and hands each chosen pair to CalculateBMIForRow, which reads, parses and
 * converts the answers. Results come back as answer changes keyed by the result key, and any setup
 * error returns null instead of a change set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bio.Core.FormSetDC;
using Bio.Models;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.Actions
{
    /// <summary>
    /// Besides the logger it keeps no state, so every call works only on the databox and rule
    /// passed in.
    /// </summary>
    public class ComputerHandler
    {
        private readonly ILogger<ComputerHandler> _logger;

        public ComputerHandler(ILogger<ComputerHandler> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// 使用提供的数据字典和问题映射字典计算BMI。
        /// 支持多行数据中的每一对身高体重数据独立计算BMI。
        /// 示例规则的参数顺序是[Height, Weight, BMI]。
        /// </summary>
        public DataboxChanges BMI(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
        {
            // Order in publish_obj_id matters: index 0 is read as height and index 1 as weight, so
            // swapping them computes height divided by weight squared without any error.
            if (linkerRule.publish_obj_id == null || linkerRule.publish_obj_id.Count != 2)
            {
                _logger.LogError($"BMI计算需要两个发布对象ID（身高和体重），但实际收到 {linkerRule.publish_obj_id?.Count ?? 0} 个。规则ID: {linkerRule.id}");
                return null;
            }

            IReadOnlyCollection<QuestionKey> heightKeys = dataObject.GetQuestionKeysForQuestionId(linkerRule.publish_obj_id[0]);
            IReadOnlyCollection<QuestionKey> weightKeys = dataObject.GetQuestionKeysForQuestionId(linkerRule.publish_obj_id[1]);

            // One question id can map to several keys, one per card or sub-card row; an empty
            // collection means the question is not present in the databox.
            if (heightKeys.Count == 0 || weightKeys.Count == 0)
            {
                _logger.LogError($"无法找到身高或体重的QuestionKey。身高ID: {linkerRule.publish_obj_id[0]}, 体重ID: {linkerRule.publish_obj_id[1]}。规则ID: {linkerRule.id}");
                return null;
            }

            if (linkerRule.subscribe_obj_id == null || linkerRule.subscribe_obj_id.Count != 1)
            {
                _logger.LogError($"BMI计算需要一个订阅对象ID，但实际收到 {linkerRule.subscribe_obj_id?.Count ?? 0} 个。规则ID: {linkerRule.id}");
                return null;
            }
            IReadOnlyCollection<QuestionKey> bmiResultKeys = dataObject.GetQuestionKeysForQuestionId(linkerRule.subscribe_obj_id[0]);
            if (bmiResultKeys.Count == 0)
            {
                _logger.LogError($"无法找到BMI结果的QuestionKey。订阅ID: {linkerRule.subscribe_obj_id[0]}。规则ID: {linkerRule.id}");
                return null;
            }

            // In the multi-row branch this may be returned with no entries when no row yields a
            // value, whereas the single-row branch returns null in that case.
            var changes = new DataboxChanges();

            // 检查是否为多行数据（通过SubCardId判断）
            bool isMultiRow = bmiResultKeys.Any(k => k.SubCardId != null) &&
                              (heightKeys.Any(k => k.SubCardId != null) || weightKeys.Any(k => k.SubCardId != null));

            // Rows are used only when the BMI target sits in sub-cards and at least one input does
            // too. An input that lies outside rows has a null SubCardId and serves every row.
            if (isMultiRow)
            {
                // 多行数据：按SubCardId匹配，每一对身高体重独立计算BMI
                foreach (var bmiResultKey in bmiResultKeys)
                {
                    // 找到对应相同SubCardId的身高和体重
                    var matchingHeightKey = heightKeys.FirstOrDefault(hk =>
                        hk.SubCardId == bmiResultKey.SubCardId || hk.SubCardId == null);
                    // FirstOrDefault takes the first key in collection order that either shares
                    // the result's SubCardId or has none, so the collection's order decides which
                    // qualifying key is used.
                    var matchingWeightKey = weightKeys.FirstOrDefault(wk =>
                        wk.SubCardId == bmiResultKey.SubCardId || wk.SubCardId == null);

                    // QuestionKey is a struct, so FirstOrDefault yields default(QuestionKey) when
                    // nothing qualifies; comparing against it detects that, and only this row is
                    // skipped while the loop goes on.
                    if (matchingHeightKey.Equals(default(QuestionKey)) ||
                        matchingWeightKey.Equals(default(QuestionKey)))
                    {
                        _logger.LogWarning($"找不到与BMI结果SubCardId {bmiResultKey.SubCardId} 匹配的身高或体重。规则ID: {linkerRule.id}");
                        continue;
                    }

                    // A null result means a missing, blank or unparsable answer; that row is
                    // simply left out of the changes.
                    decimal? bmiValue = CalculateBMIForRow(
                        dataObject,
                        matchingHeightKey,
                        matchingWeightKey,
                        linkerRule.id);

                    if (bmiValue.HasValue)
                    {
                        changes.AnswerChanges.Add(bmiResultKey, bmiValue.Value);
                        _logger.LogDebug($"按SubCardId匹配计算BMI: 身高={matchingHeightKey}, 体重={matchingWeightKey}, BMI结果={bmiResultKey}, 值={bmiValue.Value}。规则ID: {linkerRule.id}");
                    }
                }
            }
            else
            {
                // 单行数据：按原有逻辑，使用最后一个BMI结果
                var heightKey = heightKeys.Last();
                var weightKey = weightKeys.Last();
                var bmiResultKey = bmiResultKeys.Last();

                // Here a failed calculation makes the whole method return null, since there is
                // only one result to write.
                decimal? bmiValue = CalculateBMIForRow(dataObject, heightKey, weightKey, linkerRule.id);
                if (bmiValue.HasValue)
                {
                    changes.AnswerChanges.Add(bmiResultKey, bmiValue.Value);
                    _logger.LogDebug($"使用Last()匹配计算BMI: 身高={heightKey}, 体重={weightKey}, BMI结果={bmiResultKey}, 值={bmiValue.Value}。规则ID: {linkerRule.id}");
                }
                else
                {
                    return null;
                }
            }

            return changes;
        }

        /// <summary>
        /// 为单行数据计算BMI的辅助方法
        /// </summary>
        private decimal? CalculateBMIForRow(
            IReadonlyFormsetDatabox dataObject,
            QuestionKey heightKey,
            QuestionKey weightKey,
            Guid ruleId)
        {
            // A missing or null answer is logged at information level and yields null, so blank
            // inputs end the calculation quietly rather than as an error.
            if (!dataObject.TryGetQuestionAnswer(heightKey, out object heightObj) || heightObj == null)
            {
                _logger.LogInformation($"无法获取身高答案或答案为空。身高Key: {heightKey}。规则ID: {ruleId}");
                return null;
            }
            if (!dataObject.TryGetQuestionAnswer(weightKey, out object weightObj) || weightObj == null)
            {
                _logger.LogInformation($"无法获取体重答案或答案为空。体重Key: {weightKey}。规则ID: {ruleId}");
                return null;
            }

            // Answers are turned into strings and parsed, so any stored type whose ToString gives
            // a number works, such as the decimal 170.5 or the string "170.5".
            string heightStr = heightObj?.ToString() ?? string.Empty;
            string weightStr = weightObj?.ToString() ?? string.Empty;

            // NumberStyles.Any with the invariant culture allows whitespace, currency symbols,
            // exponents and ',' as a group separator, and only '.' as the decimal point, so "1,70"
            // parses as 170.
            if (!double.TryParse(heightStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double heightCm))
            {
                _logger.LogError($"身高值不是有效的数字: '{heightStr}'。身高Key: {heightKey}。规则ID: {ruleId}");
                return null;
            }
            if (!double.TryParse(weightStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double weightKg))
            {
                _logger.LogError($"体重值不是有效的数字: '{weightStr}'。体重Key: {weightKey}。规则ID: {ruleId}");
                return null;
            }

            // Only height is checked because it is the divisor; a zero or negative weight passes
            // on and gives a BMI of 0 or below.
            if (heightCm <= 0)
            {
                _logger.LogDebug($"身高值无效（小于或等于0）: {heightCm}。无法计算BMI。规则ID: {ruleId}");
                return null;
            }

            // Weight in kilograms over height in centimetres squared, times 10000, gives kg/m²: 65
            // kg at 170 cm is 65 / 28900 * 10000 ≈ 22.49, and the value is not rounded.
            double bmiDouble = (weightKg / (heightCm * heightCm)) * 10000;
            decimal bmiDecimal;
            try
            {
                // Convert.ToDecimal throws OverflowException when the double lies outside the
                // decimal range, for example after a tiny positive height, and that case is turned
                // into a null result.
                bmiDecimal = Convert.ToDecimal(bmiDouble);
            }
            catch (OverflowException ofEx)
            {
                _logger.LogError(ofEx, $"将BMI值 {bmiDouble} 转换为Decimal时发生溢出。规则ID: {ruleId}");
                return null;
            }

            return bmiDecimal;
        }
    }
}
