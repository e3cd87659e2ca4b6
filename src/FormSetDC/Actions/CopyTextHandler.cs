/*
 * Copies option text from one question to another: the publisher's answer is a list of option
 * values, each is looked up in the rule's JSON parameters object, and the non-empty mapped texts
 * become the subscriber's answer. Keys from every publish id and every subscribe id are pooled, so
 * matching ignores which id a key came from. Sub-card matching is used only when both pools
 * contain a key with a SubCardId; otherwise the last publisher and last subscriber keys are used.
 * In sub-card mode a failing key is skipped; in last-key mode a failure returns null.
 */
using Bio.Models;
using Bio.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Bio.Core.FormSetDC.Actions
{
    public class CopyTextHandler
    {
        private readonly ILogger<CopyTextHandler> _logger;
        public CopyTextHandler(ILogger<CopyTextHandler> logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// 选项文字复制
        /// </summary>
        /// <param name="dataObject"></param>
        /// <param name="linkerRule"></param>
        /// <returns></returns>
        public DataboxChanges SelectCopyValue(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
        { 
            // Both id lists are checked for null and empty before use, so no index or enumeration
            // fails on them later.
            if(linkerRule.publish_obj_id == null ||linkerRule.publish_obj_id.Count == 0)
            {
                _logger.LogError("发布问题ID列表为空");
                return null;
            }
            if(linkerRule.subscribe_obj_id == null || linkerRule.subscribe_obj_id.Count == 0)
            {
                _logger.LogError("订阅问题ID列表为空");
                return null;
            }

            // 处理发布问题ID列表（可能包含多个问题ID，如手风琴题型）
            var publisherKeys = new List<QuestionKey>();
            foreach (var publisherQuestionId in linkerRule.publish_obj_id)
            {
                publisherKeys.AddRange(dataObject.GetQuestionKeysForQuestionId(publisherQuestionId));
            }
            if (publisherKeys.Count == 0)
            {
                _logger.LogError("发布问题的QuestionKey不存在: " + string.Join(",", linkerRule.publish_obj_id));
                return null;
            }

            // 处理订阅问题ID列表
            var subscriberKeys = new List<QuestionKey>();
            foreach (var subscriberQuestionId in linkerRule.subscribe_obj_id)
            {
                subscriberKeys.AddRange(dataObject.GetQuestionKeysForQuestionId(subscriberQuestionId));
            }
            if (subscriberKeys.Count == 0)
            {
                _logger.LogError("订阅问题的QuestionKey不存在: " + string.Join(",", linkerRule.subscribe_obj_id));
                return null;
            }

            var changes = new DataboxChanges();

            // 尝试将JSON字符串反序列化为Dictionary
            var parametersDict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(linkerRule.parameters);

            // 检查是否需要按SubCardId匹配
            bool hasSubCard = System.Linq.Enumerable.Any(subscriberKeys, k => k.SubCardId.HasValue) &&
                              System.Linq.Enumerable.Any(publisherKeys, k => k.SubCardId.HasValue);

            if (hasSubCard)
            {
                // 按SubCardId匹配：订阅者的每个题都尝试找到对应SubCardId的发布者
                foreach (var subscriberKey in subscriberKeys)
                {
                    // 找到匹配SubCardId的发布者（使用Guid?的显式比较）
                    var publisherKey = System.Linq.Enumerable.FirstOrDefault(publisherKeys, pk =>
                    {
                        var pkSubCardId = pk.SubCardId;
                        var subCardId = subscriberKey.SubCardId;
                        if (pkSubCardId.HasValue != subCardId.HasValue)
                            return false;
                        if (!pkSubCardId.HasValue)
                            return true; // 两者都是null，认为匹配
                        return pkSubCardId.GetValueOrDefault() == subCardId.GetValueOrDefault();
                    });
                    // FirstOrDefault returns the default QuestionKey when no publisher matches, so
                    // equality with default means "not found".
                    if (publisherKey.Equals(default(QuestionKey)))
                    {
                        _logger.LogWarning($"找不到与订阅者SubCardId {subscriberKey.SubCardId} 匹配的发布者。");
                        continue;
                    }

                    if (!dataObject.TryGetQuestionAnswer(publisherKey, out var publisherAnswer))
                    {
                        _logger.LogError($"发布问题的QuestionValue不存在: {publisherKey}");
                        continue;
                    }

                    // Only a List<string> answer is accepted; any other answer type skips this
                    // subscriber key.
                    if (publisherAnswer is not List<string> valueList)
                    {
                        _logger.LogWarning($"发布问题的答案不是List<string>类型: {publisherKey}");
                        continue;
                    }

                    var copyData = new List<string>();
                    foreach (var value in valueList)
                    {
                        // Example: parameters {"opt1":"Yes","opt2":""} and answer
                        // ["opt1","opt2","opt9"] give ["Yes"], because "opt2" maps to empty text
                        // and "opt9" has no entry.
                        if (!string.IsNullOrEmpty(value) && parametersDict?.TryGetValue(value, out var paramValue) == true)
                        {
                            var paramValueStr = paramValue?.ToString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(paramValueStr))
                            {
                                copyData.Add(paramValueStr);
                            }
                        }
                    }

                    // The list is recorded even when empty, so an answer with no mapped options
                    // still produces a change for this subscriber key.
                    changes.AnswerChanges.Add(subscriberKey, copyData);
                    _logger.LogDebug($"按SubCardId匹配复制值: 发布者={publisherKey}, 订阅者={subscriberKey}, 值数量={copyData.Count}");
                }
            }
            else
            {
                // 使用Last()获取最后一个键（兼容尾数不为0的数据）
                var publisherKey = System.Linq.Enumerable.Last(publisherKeys);
                var subscriberKey = System.Linq.Enumerable.Last(subscriberKeys);

                if (!dataObject.TryGetQuestionAnswer(publisherKey, out var publisherAnswer))
                {
                    _logger.LogError($"发布问题的QuestionValue不存在: {publisherKey}");
                    return null;
                }
                // The subscriber must already have an answer entry; its value is not used, only
                // its presence.
                if (!dataObject.TryGetQuestionAnswer(subscriberKey, out _))
                {
                    _logger.LogError($"订阅问题的QuestionValue不存在: {subscriberKey}");
                    return null;
                }

                if (publisherAnswer is List<string> valueList)
                {
                    var copyData = new List<string>();
                    foreach (var value in valueList)
                    {
                        if (!string.IsNullOrEmpty(value) && parametersDict?.TryGetValue(value, out var paramValue) == true)
                        {
                            var paramValueStr = paramValue?.ToString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(paramValueStr))
                            {
                                copyData.Add(paramValueStr);
                            }
                        }
                    }
                    // The whole mapped list replaces the subscriber answer, in the order the
                    // options appear in the publisher answer.
                    changes.AnswerChanges.Add(subscriberKey, copyData);
                    _logger.LogDebug($"使用Last()匹配复制值: 发布者={publisherKey}, 订阅者={subscriberKey}, 值数量={copyData.Count}");
                }
                else
                {
                    _logger.LogWarning($"发布问题的答案不是List<string>类型: {publisherKey}");
                    return null;
                }
            }

            // In sub-card mode this can be an empty change set if every subscriber key was
            // skipped.
            return changes;
        }
    }
}
