/*
 * Evaluates display/hide linker rules against a form databox and returns the visibility changes
 * they imply, using only lookups on the databox. Each public rule method checks the rule's
 * publisher and subscriber id lists and its parameters text, then reads publisher answers. An
 * answer comes from the basic-info field service for ids that service recognizes, and otherwise
 * from the databox through question keys. Answers are normalized into sets of trimmed strings and
 * matched against condition values. Results go into a fresh DataboxChanges: question visibility by
 * QuestionKey, card visibility by card Guid, or visible option lists per question. When both sides
 * have sub-card keys, matching pairs rows by SubCardId; otherwise the publisher's last question
 * key is read, and a null return means the rule was rejected or could not be evaluated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bio.Models;
using Bio.Services;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC.Actions
{
    /// <summary>
    /// Holds no per-call state besides its two injected services, so one instance can evaluate any
    /// number of rules; every result object is created inside the call that returns it.
    /// </summary>
    public class DisplayHiddenHandler
    {
        private readonly ILogger<DisplayHiddenHandler> _logger;
        /// <summary>
        /// In DH_1N and DH_N1 this service decides where a publisher answer comes from: a non-null
        /// GetFieldByGuid result routes the read through GetValue by patient and event instead of
        /// the databox. A recognized subscriber is left without any change. Option does not consult
        /// it.
        /// </summary>
        private readonly IPatientBasicInfoFieldService _basicInfoService;

        public DisplayHiddenHandler(ILogger<DisplayHiddenHandler> logger, IPatientBasicInfoFieldService basicInfoService)
        {
            _logger = logger;
            _basicInfoService = basicInfoService;
        }

        /// <summary>
        /// 处理 DisplayHidden.DH_11 规则
        /// (1 对 1 的显示或隐藏，即只有一个订阅者的 DH_1N)
        /// </summary>
        public DataboxChanges? DH_11(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
        {
            _logger.LogInformation("DisplayHidden: {ruleId}", linkerRule.id);
            // Delegates unchanged, so the one-subscriber shape is not checked here; a rule with
            // several subscribers is evaluated exactly as DH_1N would evaluate it.
            return DH_1N(dataObject, linkerRule);
        }

        /// <summary>
        /// 处理 DisplayHidden.DH_1N 规则
        /// (1 对 N 的显示或隐藏)
        /// 发布者只有一个，订阅者可以有多个，每个订阅者对应一个条件
        /// </summary>
        public DataboxChanges? DH_1N(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
        {
            _logger.LogInformation("开始执行 DisplayHidden1N 规则: {ruleId} - {ruleName}", linkerRule.id, linkerRule.rule_name);

            // The whole rule is driven by one publisher answer, so anything other than exactly one
            // publisher id rejects the rule with null instead of guessing which one to read.
            if (linkerRule.publish_obj_id == null || linkerRule.publish_obj_id.Count != 1)
            {
                _logger.LogInformation("规则 {ruleId}: publish_obj_id 必须包含且仅包含一个ID，实际数量: {count}", linkerRule.id, linkerRule.publish_obj_id?.Count ?? 0);
                return null;
            }
            Guid publisherId = linkerRule.publish_obj_id[0];

            if (linkerRule.subscribe_obj_id == null || linkerRule.subscribe_obj_id.Count < 1)
            {
                _logger.LogInformation("规则 {ruleId}: subscribe_obj_id 必须至少包含一个ID，实际数量: {count}", linkerRule.id, linkerRule.subscribe_obj_id?.Count ?? 0);
                return null;
            }

            if (string.IsNullOrEmpty(linkerRule.parameters))
            {
                _logger.LogInformation("规则 {ruleId}: parameters 不能为空。", linkerRule.id);
                return null;
            }

            // parameters holds one comma-separated segment per subscriber, paired by position. For
            // example "A###B,C" with two subscribers gives subscriber 0 the alternatives A or B
            // and subscriber 1 the single value C. A condition value therefore cannot itself
            // contain a comma.
            string[] paramSets = linkerRule.parameters.Split(',');
            // A count mismatch would leave some subscriber without a condition or some condition
            // without a subscriber, so the rule is rejected as a whole.
            if (paramSets.Length != linkerRule.subscribe_obj_id.Count)
            {
                _logger.LogInformation("规则 {ruleId}: parameters 数组长度 ({paramSetsLength}) 必须与 subscribe_obj_id 数组长度 ({subscribeIdLength}) 匹配。",
                    linkerRule.id, paramSets.Length, linkerRule.subscribe_obj_id.Count);
                return null;
            }

            // 获取发布者答案
            object? publisherAnswer = null;
            // A basic-info field is read by patient and event ids rather than from form answers. A
            // null result from GetValue still falls through to the databox lookup below.
            if (_basicInfoService.GetFieldByGuid(publisherId) != null)
            {
                publisherAnswer = _basicInfoService.GetValue(dataObject.PatientID, dataObject.PatientEventID, publisherId);
            }

            if (publisherAnswer == null)
            {
                var publisherQuestionKeys = dataObject.GetQuestionKeysForQuestionId(publisherId);
                if (publisherQuestionKeys == null || !publisherQuestionKeys.Any())
                {
                    _logger.LogInformation("规则 {ruleId}: 无法找到发布者问题ID '{publisherId}' 对应的 QuestionKey。", linkerRule.id, publisherId);
                    return null;
                }
                // When the publisher question occurs under several keys, such as repeated sub-card
                // rows, only the last key is read for the shared answer; the sub-card branch below
                // reads each row separately.
                var publisherQuestionKey = publisherQuestionKeys.Last();

                // A missing answer is treated like a null answer, which yields an empty set below,
                // so every subscriber ends up hidden rather than the rule aborting.
                if (!dataObject.TryGetQuestionAnswer(publisherQuestionKey, out publisherAnswer))
                {
                    _logger.LogInformation("规则 {ruleId}: 无法在 dataObject 中找到发布者问题 '{publisherQuestionKey}' 的答案。", linkerRule.id, publisherQuestionKey);
                    publisherAnswer = null;
                }
            }

            HashSet<string> answerSet;
            // A string answer is split on commas and each part trimmed, so "1, 2" becomes
            // {"1","2"}. An empty string yields an empty set.
            if (publisherAnswer is string answerString)
            {
                _logger.LogDebug("规则 {ruleId}: 发布者答案 类型为 string: '{answerString}'", linkerRule.id, answerString);
                answerSet = string.IsNullOrEmpty(answerString)
                            ? new HashSet<string>()
                            : new HashSet<string>(answerString.Split(',').Select(s => s.Trim()));
            }
            else if (publisherAnswer is List<string> answerList)
            {
                _logger.LogDebug("规则 {ruleId}: 发布者答案 类型为 List<string>，包含 {listCount} 个元素。", linkerRule.id, answerList.Count);
                // List answers drop null or empty entries before trimming, so blank selections
                // never count as matches.
                answerSet = new HashSet<string>(answerList.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()));
            }
            else if (publisherAnswer == null)
            {
                _logger.LogDebug("规则 {ruleId}: 发布者答案 为 null。", linkerRule.id);
                answerSet = new HashSet<string>();
            }
            else
            {
                // Any other answer type aborts the whole rule with null, so no subscriber gets a
                // change from it.
                _logger.LogInformation("规则 {ruleId}: 发布者答案类型不受支持，实际类型: {type}。期望 string 或 List<string>。",
                    linkerRule.id, publisherAnswer.GetType().Name);
                return null;
            }

            _logger.LogDebug("规则 {ruleId}: 发布者答案 处理后的值为: [{answers}]", linkerRule.id, string.Join(",", answerSet));

            var changes = new DataboxChanges();

            // 遍历 subscribe_obj_id 和 paramSets
            for (int i = 0; i < linkerRule.subscribe_obj_id.Count; i++)
            {
                Guid subscribeId = linkerRule.subscribe_obj_id[i];
                // The subscriber class is a single rule-level value, so all subscribers of one
                // rule are handled as the same kind, either all questions or all cards.
                string subscribeType = linkerRule.subscribe_obj_calss;
                string singleCondition = paramSets[i].Trim();

                // basicinfo字段不做任何处理
                if (_basicInfoService.GetFieldByGuid(subscribeId) != null)
                {
                    _logger.LogInformation("规则 {ruleId}: 订阅者ID '{subscribeId}' 为 basicinfo 字段，跳过处理。", linkerRule.id, subscribeId);
                    continue;
                }
                // Within one subscriber's segment, "###" separates alternatives and the subscriber
                // is shown if any of them is in the answer set. For example "1###2" against the
                // answer "2,3" matches on 2. A blank segment gives no conditions, Any is false,
                // and the subscriber is hidden.
                var conditionValues = singleCondition.Split(new[] { "###" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).ToList();

                bool shouldShowSubscriber = conditionValues.Any(condition => answerSet.Contains(condition));

                _logger.LogDebug("规则 {ruleId}: 检查订阅者 '{subscribeId}' (类型: {subscribeType})，参数条件: [{conditionValues}]，当前答案: [{answerSet}]，匹配结果: {shouldShowSubscriber}",
                    linkerRule.id, subscribeId, subscribeType, string.Join(",", conditionValues), string.Join(",", answerSet), shouldShowSubscriber);

                // The out argument replaces this default whenever the visibility lookup is called,
                // so the true default only holds when the publisher has no question keys, as with
                // a basic-info publisher. The same lookup is repeated for each subscriber because
                // it sits inside the loop.
                bool publisherVisibleForChanges = true; // 默认为可见，以防找不到发布者
                var publisherQuestionKeysList = dataObject.GetQuestionKeysForQuestionId(publisherId);
                if (publisherQuestionKeysList != null && publisherQuestionKeysList.Any())
                {
                    dataObject.TryGetQuestionVisibility(publisherQuestionKeysList.Last(), out publisherVisibleForChanges);
                }

                if (subscribeType == "form_question")
                {
                    var subscribeQuestionKeys = dataObject.GetQuestionKeysForQuestionId(subscribeId);
                    if (subscribeQuestionKeys == null || !subscribeQuestionKeys.Any())
                    {
                        _logger.LogInformation("规则 {ruleId}: 无法找到订阅者问题ID '{subscribeId}' (类型: {subscribeType}) 对应的 QuestionKey。跳过此订阅者。", linkerRule.id, subscribeId, subscribeType);
                        continue;
                    }

                    var publisherQuestionKeysLocal = dataObject.GetQuestionKeysForQuestionId(publisherId);
                    // Row-by-row matching needs three things: the publisher has sub-card keys, the
                    // subscriber has sub-card keys, and the publisher is not a basic-info field.
                    // Otherwise every subscriber key shares the single answer read above.
                    bool isPublisherSubCard = publisherQuestionKeysLocal != null && publisherQuestionKeysLocal.Any(k => k.SubCardId.HasValue);
                    bool isSubscriberSubCard = subscribeQuestionKeys.Any(k => k.SubCardId.HasValue) &&
                                               _basicInfoService.GetFieldByGuid(publisherId) == null && // 排除发布者是 basicinfo 字段的情况
                                               isPublisherSubCard;

                    if (isSubscriberSubCard)
                    {
                        if (publisherQuestionKeysLocal == null || !publisherQuestionKeysLocal.Any())
                        {
                            _logger.LogInformation("规则 {ruleId}: 无法找到发布者问题ID '{publisherId}' 对应的 QuestionKey。", linkerRule.id, publisherId);
                        }
                        else
                        {
                            foreach (var subKey in subscribeQuestionKeys)
                            {
                                // FirstOrDefault returns default(QuestionKey) when no publisher
                                // key has the same SubCardId, and the comparison below uses that
                                // to detect a missing pairing.
                                QuestionKey publisherKeyForSubCard = publisherQuestionKeysLocal.FirstOrDefault(pk => pk.SubCardId == subKey.SubCardId);
                                if (publisherKeyForSubCard.Equals(default(QuestionKey)))
                                {
                                    _logger.LogWarning("规则 {ruleId}: 找不到与订阅者SubCardId {subCardId} 匹配的发布者。", linkerRule.id, subKey.SubCardId);
                                    // A subscriber row with no publisher row in the same sub-card
                                    // gets no entry, so its visibility is not changed by this
                                    // rule.
                                    continue;
                                }

                                object? publisherAnswerForRow = null;
                                if (!dataObject.TryGetQuestionAnswer(publisherKeyForSubCard, out publisherAnswerForRow))
                                {
                                    _logger.LogDebug("规则 {ruleId}: 无法获取发布者问题 '{publisherKey}' 的答案。", linkerRule.id, publisherKeyForSubCard);
                                    publisherAnswerForRow = null;
                                }

                                HashSet<string> rowAnswerSet;
                                // Normalized the same way as the shared answer above, except that
                                // an unsupported type only skips this row instead of rejecting the
                                // whole rule.
                                if (publisherAnswerForRow is string rowAnswerString)
                                {
                                    rowAnswerSet = string.IsNullOrEmpty(rowAnswerString)
                                                ? new HashSet<string>()
                                                : new HashSet<string>(rowAnswerString.Split(',').Select(s => s.Trim()));
                                }
                                else if (publisherAnswerForRow is List<string> rowAnswerList)
                                {
                                    rowAnswerSet = new HashSet<string>(rowAnswerList.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()));
                                }
                                else if (publisherAnswerForRow == null)
                                {
                                    rowAnswerSet = new HashSet<string>();
                                }
                                else
                                {
                                    _logger.LogInformation("规则 {ruleId}: 发布者答案类型不受支持，实际类型: {type}。跳过此行。",
                                        linkerRule.id, publisherAnswerForRow.GetType().Name);
                                    continue;
                                }

                                bool shouldShowForThisRow = conditionValues.Any(condition => rowAnswerSet.Contains(condition));
                                // Uses the visibility of this row's own publisher, so hiding the
                                // publisher in one sub-card hides only the paired subscriber row.
                                dataObject.TryGetQuestionVisibility(publisherKeyForSubCard, out bool publisherVisibleForRow);

                                bool finalRowVisibility = shouldShowForThisRow && publisherVisibleForRow;
                                // The dictionary indexer overwrites earlier entries, so if the
                                // same subscriber key is reached twice, for example through a
                                // repeated subscriber id, the later result wins.
                                changes.QuestionVisibilityChanges[subKey] = finalRowVisibility;
                                _logger.LogDebug("规则 {ruleId}: 记录问题可见性变更: Key={subKey}, CalculatedVisibility={shouldShowForThisRow}, PublisherVisible={publisherVisibleForRow}, FinalVisibility={finalRowVisibility}",
                                    linkerRule.id, subKey, shouldShowForThisRow, publisherVisibleForRow, finalRowVisibility);
                            }
                        }
                    }
                    else
                    {
                        // Outside sub-card mode every key of the subscriber question gets the same
                        // value computed from the one shared answer.
                        foreach (var subscribeQuestionKey in subscribeQuestionKeys)
                        {
                            // A subscriber is shown only when its condition matched and the
                            // publisher itself is visible, so hiding a publisher also hides what
                            // depends on it.
                            bool finalVisibility = shouldShowSubscriber && publisherVisibleForChanges;
                            changes.QuestionVisibilityChanges[subscribeQuestionKey] = finalVisibility;
                            _logger.LogDebug("规则 {ruleId}: 记录问题可见性变更: Key={subscribeQuestionKey}, CalculatedVisibility={shouldShowSubscriber}, PublisherVisible={publisherVisibleForChanges}, FinalVisibility={finalVisibility}",
                                linkerRule.id, subscribeQuestionKey, shouldShowSubscriber, publisherVisibleForChanges, finalVisibility);
                        }
                    }
                }
                else if (subscribeType == "form_card")
                {
                    // Card subscribers are not looked up in the databox; the subscriber id is
                    // recorded directly as the card id.
                    Guid subscribeCardId = subscribeId;
                    bool finalCardVisibility = shouldShowSubscriber && publisherVisibleForChanges;
                    changes.CardVisibilityChanges[subscribeCardId] = finalCardVisibility;
                    _logger.LogDebug("规则 {ruleId}: 记录卡片可见性变更: CardId={subscribeCardId}, CalculatedVisibility={shouldShowSubscriber}, PublisherVisible={publisherVisibleForChanges}, FinalVisibility={finalCardVisibility}",
                        linkerRule.id, subscribeCardId, shouldShowSubscriber, publisherVisibleForChanges, finalCardVisibility);
                }
                else
                {
                    // An unknown subscriber class is only logged and the loop moves on, so the
                    // remaining subscribers are still processed; DH_N1 instead returns null in
                    // this case.
                    _logger.LogInformation("规则 {ruleId}: 不支持的 subscribeType '{subscribeType}' 用于订阅者ID '{subscribeId}'。", linkerRule.id, subscribeType, subscribeId);
                }
            }

            _logger.LogInformation("完成执行 DisplayHidden1N 规则: {ruleId}。计算了 {questionChanges} 个Question可见性条目和 {cardChanges} 个Card可见性条目。",
                linkerRule.id, changes.QuestionVisibilityChanges.Count, changes.CardVisibilityChanges.Count);
            // The result can be empty but non-null when every subscriber was skipped, which
            // callers see differently from the null of a rejected rule.
            return changes;
        }

        /// <summary>
        /// 处理 DisplayHidden.DH_N1 规则
        /// (N 对 1 的显示或隐藏)
        /// 发布者可以有多个，订阅者只有一个
        /// </summary>
        public DataboxChanges? DH_N1(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
        {
            _logger.LogInformation("开始执行 DisplayHiddenN1 规则: {ruleId} - {ruleName}", linkerRule.id, linkerRule.rule_name);

            if (linkerRule.publish_obj_id == null || linkerRule.publish_obj_id.Count < 1)
            {
                _logger.LogInformation("规则 {ruleId}: publish_obj_id 必须至少包含一个ID，实际数量: {count}", linkerRule.id, linkerRule.publish_obj_id?.Count ?? 0);
                return null;
            }

            // Exactly one subscriber is combined from several publishers, so its id is taken by
            // index 0 after this check.
            if (linkerRule.subscribe_obj_id == null || linkerRule.subscribe_obj_id.Count != 1)
            {
                _logger.LogInformation("规则 {ruleId}: subscribe_obj_id 必须包含且仅包含一个ID，实际数量: {count}", linkerRule.id, linkerRule.subscribe_obj_id?.Count ?? 0);
                return null;
            }
            Guid subscribeId = linkerRule.subscribe_obj_id[0];

            // Unlike DH_1N, which skips only that subscriber, a basic-info subscriber here rejects
            // the whole rule.
            if (_basicInfoService.GetFieldByGuid(subscribeId) != null)
            {
                _logger.LogInformation("规则 {ruleId}: 订阅者ID '{subscribeId}' 为 basicinfo 字段，跳过处理。", linkerRule.id, subscribeId);
                return null;
            }

            if (string.IsNullOrEmpty(linkerRule.parameters))
            {
                _logger.LogInformation("规则 {ruleId}: parameters 不能为空。", linkerRule.id);
                return null;
            }

            char splitChar = ',';
            bool isAndLogic = false;
            // Any '&' switches the rule to AND logic and makes '&' the only separator; otherwise
            // segments are split on commas and combined with OR. For "1###2&3" with two
            // publishers, publisher 0 must answer 1 or 2 and publisher 1 must answer 3. In "a,b&c"
            // the comma stays inside the first segment.
            if (linkerRule.parameters.Contains('&'))
            {
                splitChar = '&';
                isAndLogic = true;
            }

            string[] paramSets = linkerRule.parameters.Split(splitChar);
            // Each publisher pairs with the segment at its own index, so the counts must agree or
            // the rule is rejected.
            if (paramSets.Length != linkerRule.publish_obj_id.Count)
            {
                _logger.LogInformation("规则 {ruleId}: parameters 数组长度 ({paramSetsLength}) 必须与 publish_obj_id 数组长度 ({publisherIdLength}) 匹配。",
                    linkerRule.id, paramSets.Length, linkerRule.publish_obj_id.Count);
                return null;
            }

            var changes = new DataboxChanges();
            string subscribeType = linkerRule.subscribe_obj_calss;

            // Keys are only fetched for question subscribers; for a card subscriber this stays
            // null and the card branch below uses the id directly.
            IReadOnlyCollection<QuestionKey>? subscribeQuestionKeys = null;
            if (subscribeType == "form_question")
            {
                subscribeQuestionKeys = dataObject.GetQuestionKeysForQuestionId(subscribeId);
                if (subscribeQuestionKeys == null || !subscribeQuestionKeys.Any())
                {
                    _logger.LogInformation("规则 {ruleId}: 无法找到订阅者问题ID '{subscribeId}' (类型: {subscribeType}) 对应的 QuestionKey。",
                        linkerRule.id, subscribeId, subscribeType);
                    return null;
                }
            }

            bool isSubscriberSubCard = false;
            if (subscribeType == "form_question" && subscribeQuestionKeys != null)
            {
                // Sub-card mode starts as soon as one publisher that is not a basic-info field has
                // sub-card keys; other publishers may still be plain questions or basic-info
                // fields.
                if (subscribeQuestionKeys.Any(k => k.SubCardId.HasValue))
                {
                    foreach (var publisherGuid in linkerRule.publish_obj_id)
                    {
                        if (_basicInfoService.GetFieldByGuid(publisherGuid) == null)
                        {
                            var publisherQuestionKeys = dataObject.GetQuestionKeysForQuestionId(publisherGuid);
                            if (publisherQuestionKeys != null && publisherQuestionKeys.Any(k => k.SubCardId.HasValue))
                            {
                                isSubscriberSubCard = true;
                                break;
                            }
                        }
                    }
                }
            }

            // True only when the subscriber has sub-card keys and at least one non-basicinfo
            // publisher does too.
            if (isSubscriberSubCard && subscribeQuestionKeys != null)
            {
                // Each subscriber row gets its own evaluation, with every publisher resolved to
                // the key in the same sub-card.
                foreach (QuestionKey subKey in subscribeQuestionKeys)
                {
                    // AND starts true and only drops on a miss; OR starts false and only becomes
                    // true on a match. The matched counter lets the AND check below catch
                    // publishers that were skipped.
                    bool canShow = isAndLogic;
                    // Becomes true when at least one evaluated publisher is visible; if every
                    // publisher is skipped it stays false and the subscriber is hidden.
                    bool overallPublisherVisible = false;
                    int matchedConditions = 0;

                    for (int i = 0; i < linkerRule.publish_obj_id.Count; i++)
                    {
                        Guid publisherId = linkerRule.publish_obj_id[i];
                        string singleCondition = paramSets[i].Trim();
                        // Basic-info publishers keep this default, so they always count as visible
                        // once they are evaluated.
                        bool currentPublisherVisible = true;

                        object? publisherAnswer = null;
                        if (_basicInfoService.GetFieldByGuid(publisherId) != null)
                        {
                            publisherAnswer = _basicInfoService.GetValue(dataObject.PatientID, dataObject.PatientEventID, publisherId);
                        }
                        else
                        {
                            var publisherQuestionKeys = dataObject.GetQuestionKeysForQuestionId(publisherId);
                            if (publisherQuestionKeys == null || !publisherQuestionKeys.Any())
                            {
                                _logger.LogInformation("规则 {ruleId}: 无法找到发布者问题ID '{publisherId}' 对应的 QuestionKey。跳过此发布者。",
                                    linkerRule.id, publisherId);
                                // A skipped publisher never increments the match count, so under
                                // AND the subscriber ends up hidden; under OR the publisher is
                                // simply ignored.
                                continue;
                            }

                            QuestionKey publisherKeyForSubCard = publisherQuestionKeys.FirstOrDefault(pk => pk.SubCardId == subKey.SubCardId);
                            if (publisherKeyForSubCard.Equals(default(QuestionKey)))
                            {
                                _logger.LogWarning("规则 {ruleId}: 找不到与订阅者SubCardId {subCardId} 匹配的发布者。",
                                    linkerRule.id, subKey.SubCardId);
                                // A plain, non-sub-card publisher has no key with this row's
                                // SubCardId and is skipped here for this row.
                                continue;
                            }

                            // The visibility is read before the answer lookup but only counted
                            // below, after the answer has been found.
                            dataObject.TryGetQuestionVisibility(publisherKeyForSubCard, out currentPublisherVisible);

                            if (!dataObject.TryGetQuestionAnswer(publisherKeyForSubCard, out publisherAnswer))
                            {
                                _logger.LogDebug("规则 {ruleId}: 无法在 dataObject 中找到发布者问题 '{publisherKey}' 的答案。",
                                    linkerRule.id, publisherKeyForSubCard);
                                continue;
                            }
                        }

                        // Visibility is recorded before the answer type is checked, so a publisher
                        // whose answer turns out to be null or unsupported still counts as a
                        // visible publisher.
                        if (currentPublisherVisible)
                        {
                            overallPublisherVisible = true;
                        }

                        HashSet<string> answerSet;
                        if (publisherAnswer is string answerString)
                        {
                            _logger.LogDebug("规则 {ruleId}: 发布者答案 类型为 string: '{answerString}'", linkerRule.id, answerString);
                            answerSet = string.IsNullOrEmpty(answerString)
                                        ? new HashSet<string>()
                                        : new HashSet<string>(answerString.Split(',').Select(s => s.Trim()));
                        }
                        else if (publisherAnswer is List<string> answerList)
                        {
                            _logger.LogDebug("规则 {ruleId}: 发布者答案 类型为 List<string>，包含 {listCount} 个元素。", linkerRule.id, answerList.Count);
                            answerSet = new HashSet<string>(answerList.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()));
                        }
                        else if (publisherAnswer == null)
                        {
                            _logger.LogDebug("规则 {ruleId}: 发布者答案 为 null。", linkerRule.id);
                            // A null answer skips the publisher without a miss being recorded;
                            // under AND the count check below still hides the subscriber.
                            continue;
                        }
                        else
                        {
                            _logger.LogInformation("规则 {ruleId}: 发布者答案类型不受支持，实际类型: {type}。期望 string 或 List<string>。",
                                linkerRule.id, publisherAnswer.GetType().Name);
                            continue;
                        }

                        // The same "###" alternatives as in DH_1N: this publisher matches if any
                        // of its listed values is in its answer set.
                        var conditionValues = singleCondition.Split(new[] { "###" }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim()).ToList();

                        bool shouldShowBasedOnThisCondition = conditionValues.Any(condition => answerSet.Contains(condition));

                        _logger.LogDebug("规则 {ruleId}: 检查发布者 '{publisherId}' (SubCardId: {subId})，参数条件: [{conditionValues}]，当前答案: [{answerSet}]，匹配结果: {shouldShowBasedOnThisCondition}",
                            linkerRule.id, publisherId, subKey.SubCardId, string.Join(",", conditionValues), string.Join(",", answerSet), shouldShowBasedOnThisCondition);

                        // Under OR the first match decides, so later publishers are not read and
                        // cannot affect the visible flag for this row.
                        if (shouldShowBasedOnThisCondition)
                        {
                            matchedConditions++;
                            if (!isAndLogic)
                            {
                                canShow = true;
                                break;
                            }
                        }
                        else
                        {
                            if (isAndLogic) canShow = false;
                        }
                    }

                    if (isAndLogic)
                    {
                        // Every publisher must have matched. For example, with three publishers
                        // where one was skipped, the count of 2 is less than 3 and the subscriber
                        // is hidden.
                        if (matchedConditions < linkerRule.publish_obj_id.Count)
                            canShow = false;
                    }

                    // A matched condition still hides the subscriber if no evaluated publisher was
                    // visible, for example when every answering publisher is itself hidden.
                    bool finalVisibility = canShow && overallPublisherVisible;
                    changes.QuestionVisibilityChanges[subKey] = finalVisibility;
                    _logger.LogDebug("规则 {ruleId}: 记录问题可见性变更: Key={subKey}, Matched={canShow}, AnyPublisherVisible={overallPublisherVisible}, FinalVisibility={finalVisibility}",
                        linkerRule.id, subKey, canShow, overallPublisherVisible, finalVisibility);
                }
            }
            else
            {
                // Same evaluation as the sub-card branch, done once for the whole subscriber and
                // using each publisher's last question key.
                bool canShow = isAndLogic;
                bool anyPublisherVisible = false;
                int matchedConditions = 0;

                for (int i = 0; i < linkerRule.publish_obj_id.Count; i++)
                {
                    Guid publisherId = linkerRule.publish_obj_id[i];
                    string singleCondition = paramSets[i].Trim();
                    bool currentPublisherVisible = true;
                    object? publisherAnswer = null;

                    if (_basicInfoService.GetFieldByGuid(publisherId) != null)
                    {
                        publisherAnswer = _basicInfoService.GetValue(dataObject.PatientID, dataObject.PatientEventID, publisherId);
                    }
                    else
                    {
                        var publisherQuestionKeys = dataObject.GetQuestionKeysForQuestionId(publisherId);
                        if (publisherQuestionKeys == null || !publisherQuestionKeys.Any())
                        {
                            _logger.LogInformation("规则 {ruleId}: 无法找到发布者问题ID '{publisherId}' 对应的 QuestionKey。跳过此发布者。",
                                linkerRule.id, publisherId);
                            continue;
                        }
                        // Only the last key is read, so a publisher that repeats across rows
                        // contributes a single answer here.
                        QuestionKey publisherKey = publisherQuestionKeys.Last();
                        dataObject.TryGetQuestionVisibility(publisherKey, out currentPublisherVisible);

                        if (!dataObject.TryGetQuestionAnswer(publisherKey, out publisherAnswer))
                        {
                            _logger.LogDebug("规则 {ruleId}: 无法在 dataObject 中找到发布者问题 '{publisherKey}' 的答案。",
                                linkerRule.id, publisherKey);
                            continue;
                        }
                    }

                    // As in the sub-card branch, visibility counts once the answer is found, even
                    // if that answer is null or of an unsupported type.
                    if (currentPublisherVisible)
                    {
                        anyPublisherVisible = true;
                    }

                    HashSet<string> answerSet;
                    if (publisherAnswer is string answerString)
                    {
                        _logger.LogDebug("规则 {ruleId}: 发布者答案 类型为 string: '{answerString}'", linkerRule.id, answerString);
                        answerSet = string.IsNullOrEmpty(answerString)
                                    ? new HashSet<string>()
                                    : new HashSet<string>(answerString.Split(',').Select(s => s.Trim()));
                    }
                    else if (publisherAnswer is List<string> answerList)
                    {
                        _logger.LogDebug("规则 {ruleId}: 发布者答案 类型为 List<string>，包含 {listCount} 个元素。", linkerRule.id, answerList.Count);
                        answerSet = new HashSet<string>(answerList.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()));
                    }
                    else if (publisherAnswer == null)
                    {
                        _logger.LogDebug("规则 {ruleId}: 发布者答案 为 null。", linkerRule.id);
                        continue;
                    }
                    else
                    {
                        _logger.LogInformation("规则 {ruleId}: 发布者答案类型不受支持，实际类型: {type}。期望 string 或 List<string>。",
                            linkerRule.id, publisherAnswer.GetType().Name);
                        continue;
                    }

                    var conditionValues = singleCondition.Split(new[] { "###" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim()).ToList();

                    bool shouldShowBasedOnThisCondition = conditionValues.Any(condition => answerSet.Contains(condition));

                    _logger.LogDebug("规则 {ruleId}: 检查发布者 '{publisherId}'，参数条件: [{conditionValues}]，当前答案: [{answerSet}]，匹配结果: {shouldShowBasedOnThisCondition}",
                        linkerRule.id, publisherId, string.Join(",", conditionValues), string.Join(",", answerSet), shouldShowBasedOnThisCondition);

                    if (shouldShowBasedOnThisCondition)
                    {
                        matchedConditions++;
                        if (!isAndLogic)
                        {
                            canShow = true;
                            break;
                        }
                    }
                    else
                    {
                        if (isAndLogic) canShow = false;
                    }
                }

                // Publishers skipped above for a missing key, a missing answer or a null answer
                // leave the count short, so AND hides the subscriber.
                if (isAndLogic)
                {
                    if (matchedConditions < linkerRule.publish_obj_id.Count)
                        canShow = false;
                }

                // One value is computed and then applied to the subscriber, whichever kind it is.
                bool finalVisibility = canShow && anyPublisherVisible;
                if (subscribeType == "form_question" && subscribeQuestionKeys != null)
                {
                    // Every key of the subscriber question gets the same value.
                    foreach (var subscribeKey in subscribeQuestionKeys)
                    {
                        changes.QuestionVisibilityChanges[subscribeKey] = finalVisibility;
                        _logger.LogDebug("规则 {ruleId}: 记录问题可见性变更: Key={subscribeKey}, Matched={canShow}, AnyPublisherVisible={anyPublisherVisible}, FinalVisibility={finalVisibility}",
                            linkerRule.id, subscribeKey, canShow, anyPublisherVisible, finalVisibility);
                    }
                }
                else if (subscribeType == "form_card")
                {
                    // A card subscriber id is recorded directly as the card id.
                    Guid subscribeCardId = subscribeId;
                    changes.CardVisibilityChanges[subscribeCardId] = finalVisibility;
                    _logger.LogDebug("规则 {ruleId}: 记录卡片可见性变更: CardId={subscribeCardId}, Matched={canShow}, AnyPublisherVisible={anyPublisherVisible}, FinalVisibility={finalVisibility}",
                        linkerRule.id, subscribeCardId, canShow, anyPublisherVisible, finalVisibility);
                }
                else
                {
                    // An unknown subscriber class discards the computed result and returns null
                    // for the whole rule.
                    _logger.LogInformation("规则 {ruleId}: 不支持的 subscribeType '{subscribeType}' 用于订阅者ID '{subscribeId}'。", linkerRule.id, subscribeType, subscribeId);
                    return null;
                }
            }

            _logger.LogInformation("完成执行 DisplayHiddenN1 规则: {ruleId}。", linkerRule.id);
            return changes;
        }

        /// <summary>
        /// 处理 DisplayHidden.Option 规则
        /// (根据答案控制选项可见性)
        /// </summary>
        public DataboxChanges Option(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule)
        {
            // Returns option lists rather than show/hide flags: each subscriber key maps to the
            // option values that should remain visible.
            _logger.LogInformation("开始执行 DisplayHidden.Option 规则: {ruleId} - {ruleName}", linkerRule.id, linkerRule.rule_name);

            if (linkerRule.publish_obj_id == null || linkerRule.publish_obj_id.Count != 1)
            {
                // Only one publisher and one subscriber are supported, and both ids are read by
                // index 0 after these checks.
                _logger.LogInformation("规则 {ruleId}: publish_obj_id 必须包含且仅包含一个ID，实际数量: {count}", linkerRule.id, linkerRule.publish_obj_id?.Count ?? 0);
                return null;
            }
            Guid publisherId = linkerRule.publish_obj_id[0];

            if (linkerRule.subscribe_obj_id == null || linkerRule.subscribe_obj_id.Count != 1)
            {
                _logger.LogInformation("规则 {ruleId}: subscribe_obj_id 必须包含且仅包含一个ID，实际数量: {count}", linkerRule.id, linkerRule.subscribe_obj_id?.Count ?? 0);
                return null;
            }
            Guid subscribeId = linkerRule.subscribe_obj_id[0];

            if (string.IsNullOrEmpty(linkerRule.parameters))
            {
                _logger.LogInformation("规则 {ruleId}: parameters 不能为空。", linkerRule.id);
                return null;
            }

            // 解析 parameters JSON 配置
            Dictionary<string, List<string>> optionMapping;
            try
            {
                // parameters is a JSON object from an answer value to the options it allows. For
                // example, {"A":["x","y"],"B":["y","z"]} with answers A and B gives x, y, z once
                // duplicates are removed. The JSON literal null deserializes to null and is
                // rejected below.
                optionMapping = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<string>>>(linkerRule.parameters);
                if (optionMapping == null)
                {
                    _logger.LogInformation("规则 {ruleId}: 无法解析 parameters JSON 配置。", linkerRule.id);
                    return null;
                }
            }
            catch (System.Text.Json.JsonException ex)
            {
                // Only JSON format errors are caught; the rule then returns null rather than
                // falling back to showing all options.
                _logger.LogError(ex, "规则 {ruleId}: 解析 parameters JSON 配置时发生错误: {errorMessage}", linkerRule.id, ex.Message);
                return null;
            }

            // 获取订阅者问题的QuestionKey
            var subscribeQuestionKeys = dataObject.GetQuestionKeysForQuestionId(subscribeId);
            if (subscribeQuestionKeys == null || !subscribeQuestionKeys.Any())
            {
                // Without subscriber keys there is nothing to attach option lists to, so the rule
                // stops before reading the publisher.
                _logger.LogInformation("规则 {ruleId}: 无法找到订阅者问题ID '{subscribeId}' 对应的 QuestionKey。", linkerRule.id, subscribeId);
                return null;
            }

            // 检查订阅者是否为SubCard内部字段
            var publisherQuestionKeys = dataObject.GetQuestionKeysForQuestionId(publisherId);
            // Publisher answers here come only from the databox; the basic-info service plays no
            // part in this rule.
            bool isPublisherSubCardForOption = publisherQuestionKeys != null && publisherQuestionKeys.Any(k => k.SubCardId.HasValue);
            // Row mode needs sub-card keys on both the subscriber and the publisher; otherwise the
            // publisher's last key is used for every subscriber key.
            bool isSubscriberSubCard = subscribeQuestionKeys.Any(k => k.SubCardId.HasValue) && isPublisherSubCardForOption;

            // 如果订阅者是SubCard内部字段，发布者也必须是SubCard内部字段，按SubCardId匹配
            if (isSubscriberSubCard)
            {
                var changes = new DataboxChanges();

                if (publisherQuestionKeys == null || !publisherQuestionKeys.Any())
                {
                    _logger.LogInformation("规则 {ruleId}: 无法找到发布者问题ID '{publisherId}' 对应的 QuestionKey。",
                        linkerRule.id, publisherId);
                    return null;
                }

                // 为每个SubCard ID设置对应的选项可见性
                foreach (var subscribeKey in subscribeQuestionKeys)
                {
                    // 根据SubCardId找到对应的发布者
                    var publisherKeyForSubCard = publisherQuestionKeys.FirstOrDefault(pk => pk.SubCardId == subscribeKey.SubCardId);

                    // Unlike the visibility rules, which skip an unpaired row, a row with no
                    // publisher in its sub-card gets every option.
                    if (publisherKeyForSubCard.Equals(default(QuestionKey)))
                    {
                        _logger.LogWarning("规则 {ruleId}: 找不到与订阅者SubCardId {subCardId} 匹配的发布者。",
                            linkerRule.id, subscribeKey.SubCardId);
                        // 如果找不到匹配的发布者，显示所有选项
                        var allOptions = optionMapping.Values.SelectMany(options => options).Distinct().ToList();
                        // All options means the union of every list in the mapping, deduplicated.
                        changes.OptionVisibilityChanges[subscribeKey] = allOptions;
                        continue;
                    }

                    if (!dataObject.TryGetQuestionAnswer(publisherKeyForSubCard, out var publisherAnswer))
                    {
                        _logger.LogInformation("规则 {ruleId}: 无法在 dataObject 中找到发布者问题 '{publisherKey}' 的答案。",
                            linkerRule.id, publisherKeyForSubCard);
                        // 如果没有答案，显示所有选项
                        var allOptions = optionMapping.Values.SelectMany(options => options).Distinct().ToList();
                        changes.OptionVisibilityChanges[subscribeKey] = allOptions;
                        continue;
                    }

                    // 解析发布者答案（可能是单个值或多选）
                    HashSet<string> publisherAnswerSet = new HashSet<string>();
                    // A string answer is not split on commas here, unlike in the visibility rules:
                    // the whole trimmed string is one lookup key. An empty or null answer falls to
                    // the else branch and shows all options.
                    if (publisherAnswer is string singleAnswerForSubCard && !string.IsNullOrEmpty(singleAnswerForSubCard))
                    {
                        publisherAnswerSet.Add(singleAnswerForSubCard.Trim());
                    }
                    else if (publisherAnswer is List<string> multiAnswerList)
                    {
                        publisherAnswerSet = new HashSet<string>(
                            multiAnswerList.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()));
                    }
                    else
                    {
                        _logger.LogInformation("规则 {ruleId}: 发布者问题 '{publisherKey}' 的答案类型不受支持，实际类型: {type}。期望 string 或 List<string>。",
                            linkerRule.id, publisherKeyForSubCard, publisherAnswer?.GetType().Name ?? "null");
                        // 如果类型不受支持，为该SubCard显示所有选项
                        var allOptions = optionMapping.Values.SelectMany(options => options).Distinct().ToList();
                        changes.OptionVisibilityChanges[subscribeKey] = allOptions;
                        continue;
                    }

                    // 根据发布者答案确定订阅者应该显示的选项
                    var visibleOptionsForSubCard = new List<string>();
                    foreach (var answerValue in publisherAnswerSet)
                    {
                        // Answer values with no entry in the mapping add nothing, and the lists of
                        // all matched values are merged.
                        if (optionMapping.TryGetValue(answerValue, out var options))
                        {
                            visibleOptionsForSubCard.AddRange(options);
                            _logger.LogDebug("规则 {ruleId}: 发布者答案 '{answerValue}' 匹配到选项: [{optionsList}]",
                                linkerRule.id, answerValue, string.Join(",", options));
                        }
                    }

                    // 去重
                    visibleOptionsForSubCard = visibleOptionsForSubCard.Distinct().ToList();

                    // 如果没有匹配到任何选项，显示所有选项
                    if (!visibleOptionsForSubCard.Any())
                    {
                        // If none of the answers has a mapping entry, the row falls back to all
                        // options rather than being left with none.
                        _logger.LogInformation("规则 {ruleId}: 发布者答案 [{answerList}] 未找到匹配的选项配置，显示所有选项。",
                            linkerRule.id, string.Join(",", publisherAnswerSet));
                        visibleOptionsForSubCard = optionMapping.Values.SelectMany(options => options).Distinct().ToList();
                    }

                    // Each row is written on its own, so rows in different sub-cards can offer
                    // different options.
                    changes.OptionVisibilityChanges[subscribeKey] = visibleOptionsForSubCard;
                    _logger.LogDebug("规则 {ruleId}: 按SubCardId匹配设置选项可见性: Key={subscribeKey}, VisibleOptions=[{visibleOptions}]",
                        linkerRule.id, subscribeKey, string.Join(",", visibleOptionsForSubCard));
                }

                _logger.LogInformation("完成执行 DisplayHidden.Option 规则: {ruleId}。按SubCardId匹配处理了 {count} 个选项配置。",
                    linkerRule.id, changes.OptionVisibilityChanges.Count);
                return changes;
            }

            // 如果订阅者不是SubCard内部字段，则正常处理（使用发布者的最后一个问题）
            if (publisherQuestionKeys == null || !publisherQuestionKeys.Any())
            {
                _logger.LogInformation("规则 {ruleId}: 无法找到发布者问题ID '{publisherId}' 对应的 QuestionKey。",
                    linkerRule.id, publisherId);
                return null;
            }
            // Outside row mode only the publisher's last key is read, and its result is applied to
            // every subscriber key.
            QuestionKey publisherQuestionKey = publisherQuestionKeys.Last();

            // 获取发布者问题的答案
            if (!dataObject.TryGetQuestionAnswer(publisherQuestionKey, out var answer))
            {
                // A missing answer shows every option instead of rejecting the rule.
                _logger.LogInformation("规则 {ruleId}: 无法在 dataObject 中找到发布者问题 '{publisherKey}' 的答案。",
                    linkerRule.id, publisherQuestionKey);
                // 如果没有答案，显示所有选项
                return CreateShowAllOptionsResult(dataObject, linkerRule, subscribeId, optionMapping);
            }

            // 解析发布者答案（可能是单个值或多选）
            HashSet<string> answerSet = new HashSet<string>();
            // As in row mode, a non-empty string is one trimmed key and is not split on commas.
            if (answer is string singleAnswer && !string.IsNullOrEmpty(singleAnswer))
            {
                answerSet.Add(singleAnswer.Trim());
            }
            else if (answer is List<string> multiAnswerList)
            {
                answerSet = new HashSet<string>(
                    multiAnswerList.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()));
            }
            else
            {
                _logger.LogInformation("规则 {ruleId}: 发布者问题 '{publisherKey}' 的答案类型不受支持，实际类型: {type}。期望 string 或 List<string>。",
                    linkerRule.id, publisherQuestionKey, answer?.GetType().Name ?? "null");
                // Null, empty or unsupported answers all fall back to showing every option.
                return CreateShowAllOptionsResult(dataObject, linkerRule, subscribeId, optionMapping);
            }

            // 根据发布者答案确定订阅者应该显示的选项
            var visibleOptions = new List<string>();
            foreach (var answerValue in answerSet)
            {
                // Answers with no mapping entry contribute nothing; matched lists are merged and
                // deduplicated below.
                if (optionMapping.TryGetValue(answerValue, out var options))
                {
                    visibleOptions.AddRange(options);
                    _logger.LogDebug("规则 {ruleId}: 发布者答案 '{answerValue}' 匹配到选项: [{optionsList}]",
                        linkerRule.id, answerValue, string.Join(",", options));
                }
            }

            // 去重
            visibleOptions = visibleOptions.Distinct().ToList();

            // 如果没有匹配到任何选项，显示所有选项
            if (!visibleOptions.Any())
            {
                _logger.LogInformation("规则 {ruleId}: 发布者答案 [{answerList}] 未找到匹配的选项配置，显示所有选项。",
                    linkerRule.id, string.Join(",", answerSet));
                // If none of the answers maps to options, all options are shown rather than none.
                return CreateShowAllOptionsResult(dataObject, linkerRule, subscribeId, optionMapping);
            }

            // The answer set is passed along only to build the log message for each key.
            return CreateOptionConfigResult(dataObject, linkerRule, subscribeId, visibleOptions, answerSet);
        }

        /// <summary>
        /// 创建显示所有选项的结果
        /// </summary>
        private DataboxChanges CreateShowAllOptionsResult(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule,
            Guid subscribeId, Dictionary<string, List<string>> optionMapping)
        {
            // Flattens every mapped list into one deduplicated list, the same union used by the
            // row-mode fallbacks.
            var allOptions = optionMapping.Values.SelectMany(options => options).Distinct().ToList();
            _logger.LogInformation("规则 {ruleId}: 显示所有选项，共 {optionCount} 个选项。", linkerRule.id, allOptions.Count);
            // An empty answer set makes CreateOptionConfigResult log its "no restriction" message.
            return CreateOptionConfigResult(dataObject, linkerRule, subscribeId, allOptions, new HashSet<string>());
        }

        /// <summary>
        /// 创建选项配置结果
        /// </summary>
        private DataboxChanges CreateOptionConfigResult(IReadonlyFormsetDatabox dataObject, form_linker_rule linkerRule,
            Guid subscribeId, List<string> visibleOptions, HashSet<string> publisherAnswers)
        {
            // Subscriber keys are fetched again here, so this helper does not depend on the lookup
            // its caller already made.
            var subscribeQuestionKeys = dataObject.GetQuestionKeysForQuestionId(subscribeId);
            if (subscribeQuestionKeys == null || !subscribeQuestionKeys.Any())
            {
                _logger.LogInformation("规则 {ruleId}: 无法找到订阅者问题ID '{subscribeId}' 对应的 QuestionKey。",
                    linkerRule.id, subscribeId);
                return null;
            }
            var changes = new DataboxChanges();

            // 处理所有匹配的订阅者问题
            foreach (var subscribeQuestionKey in subscribeQuestionKeys)
            {
                // The same list instance is stored under every subscriber key, so changing it
                // through one entry changes it for all of them.
                changes.OptionVisibilityChanges[subscribeQuestionKey] = visibleOptions;

                string message;
                // The message only affects logging; the stored options are the same whichever
                // branch is taken.
                if (publisherAnswers.Any())
                {
                    message = "发布者选择了 '" + string.Join(",", publisherAnswers) + "'，订阅者显示指定选项";
                }
                else
                {
                    message = "未找到限制，显示所有选项";
                }

                _logger.LogDebug("规则 {ruleId}: 记录问题选项可见性变更: Key={subscribeQuestionKey}, VisibleOptions=[{visibleOptions}], Message={message}",
                    linkerRule.id, subscribeQuestionKey, string.Join(",", visibleOptions), message);
            }

            _logger.LogInformation("完成执行 DisplayHidden.Option 规则: {ruleId}。可见选项数量: {count}。",
                linkerRule.id, visibleOptions.Count);
            return changes;
        }
    }
}
