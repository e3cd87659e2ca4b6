/*
 * Exports a card and everything nested under it as a downloadable JSON file in the browser.
 * ExportCardAsync loads the card tree from the database one level at a time. It turns each card
 * and question into nested dictionaries in their linked-list order and adds metadata and counts.
 * It then attaches the form-set link rules whose questions all lie inside the export, serializes
 * the result and hands the text to JavaScript interop for download. The recursive helpers all rely
 * on Inverseparent having been filled by the loader first; counting, question collection and
 * ordering only walk what was loaded.
 */
using System.Text.Json;
using Bio.Models;
using Microsoft.JSInterop;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace Bio.Core.Services;

/// <summary>
/// 卡片导出服务
/// </summary>
public class CardExportService
{
    private readonly ILogger<CardExportService> _logger;
    private readonly IJSRuntime _jsRuntime;
    /// <summary>
    /// Lower-cased property names dropped from every exported "properties" map by GetAllProperties:
    /// keys, parent and link pointers, timestamps and the owning form, project, ward, department
    /// and hospital fields.
    /// </summary>
    private readonly HashSet<string> _excludedProperties = 
    [
        "id", "form_id", "parent_id", "card_id", "pre_uid", "next_uid",
        "created_at", "updated_at", "form_name", "form_set_id", "form_set_name",
        "project_id", "project_name", "ward_id", "ward_name", 
        "department_id", "department_name", "hospital_id", "hospital_name", "card_id"
    ];

    public CardExportService(ILogger<CardExportService> logger, IJSRuntime jsRuntime)
    {
        _logger = logger;
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// 导出卡片
    /// </summary>
    /// <param name="context">数据库上下文</param>
    /// <param name="card">要导出的卡片</param>
    /// <returns>导出是否成功</returns>
    public async Task<bool> ExportCardAsync(CubeDbContext context, form_card card)
    {
        try
        {
            // Any exception from loading, serializing or both download calls lands in the outer
            // catch, which logs it and returns false instead of rethrowing.
            _logger.LogInformation($"开始导出卡片: {card.name}(ID: {card.id})");
            
            // 加载完整的卡片数据
            var fullCard = await LoadFullCardAsync(context, card.id);
            if (fullCard == null)
            {
                _logger.LogWarning($"找不到要导出的卡片: {card.id}");
                return false;
            }

            // 转换为可序列化的对象
            var exportObject = ConvertToExportObject(fullCard);

            // 添加元数据
            var metadata = new Dictionary<string, object>
            {
                { "export_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "exporter", "CubeSystem" },
                { "version", "2.0" }
            };
            // The export object is the root card's own dictionary, so metadata, linked_rules and
            // statistics sit as extra keys beside type, name, path and items.
            exportObject["metadata"] = metadata;
            
            // 添加卡片及其问题所包含的关联条件信息
            var exportedQuestionIds = new HashSet<Guid>();
            // Filled only for questions with a non-empty column_definition_id; rules are later
            // exported by column ids rather than question ids.
            var questionToColumnMap = new Dictionary<Guid, Guid>();
            
            // 收集当前卡片对象中包含的问题id列表
            CollectQuestionInfo(fullCard, exportedQuestionIds, questionToColumnMap);
            
            var linkedRulesToExport = new List<Dictionary<string, object>>();
            // With no questions in the tree no rule can qualify, so the rule query is skipped.
            if (exportedQuestionIds.Any())
            {
                // Fetches every rule of the card's form set; whether a rule belongs to this export
                // is decided in memory below.
                var questionLinkerRules = await context.form_linker_rule
                    .AsNoTracking()
                    .Where(r => r.formset_id == fullCard.form_set_id)
                    .ToListAsync();

                foreach (var rule in questionLinkerRules)
                {
                    var allQuestionIds = new List<Guid>();
                    if (rule.publish_obj_id != null)
                    {
                        allQuestionIds.AddRange(rule.publish_obj_id);
                    }
                    if (rule.subscribe_obj_id != null)
                    {
                        allQuestionIds.AddRange(rule.subscribe_obj_id);
                    }

                    // A rule listing no question ids at all is never exported.
                    if (allQuestionIds.Any())
                    {
                        // 只导出所有关联问题都包含在导出卡片中的关联规则
                        if (allQuestionIds.All(exportedQuestionIds.Contains))
                        {
                            // Question ids are swapped for column ids. A question without a column
                            // mapping yields Guid.Empty from GetValueOrDefault and is filtered
                            // out. For example, subscribe [q2, q3] with only q2 mapped becomes
                            // [c2].
                            var ruleExport = new Dictionary<string, object>
                            {
                                { "rule_name", rule.rule_name },
                                { "action_function", rule.action_function },
                                { "priority", rule.priority },
                                { "parameters", rule.parameters },
                                { "publish_column_ids", rule.publish_obj_id?.Select(qid => questionToColumnMap.GetValueOrDefault(qid)).Where(cid => cid != Guid.Empty).ToList() },
                                { "subscribe_column_ids", rule.subscribe_obj_id?.Select(qid => questionToColumnMap.GetValueOrDefault(qid)).Where(cid => cid != Guid.Empty).ToList() }
                            };
                            linkedRulesToExport.Add(ruleExport);
                        }
                    }
                }
            }

            // The linked_rules key is omitted entirely rather than written as an empty list.
            if (linkedRulesToExport.Any())
            {
                exportObject["linked_rules"] = linkedRulesToExport;
                _logger.LogInformation($"导出了 {linkedRulesToExport.Count} 条关联规则");
            }

            // 计算总卡片数和问题数
            var (cardCount, questionCount) = (0, 0);
            // Both counters start at zero and are accumulated across the recursion through ref.
            CountItems(fullCard, ref cardCount, ref questionCount);
            
            // 添加统计信息
            var statistics = new Dictionary<string, object>
            {
                { "total_cards", cardCount },
                { "total_questions", questionCount },
                { "total_rules", linkedRulesToExport.Count }
            };
            // total_rules counts only the rules that passed the containment filter above.
            exportObject["statistics"] = statistics;

            // 序列化为JSON
            var options = new JsonSerializerOptions 
            { 
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            var jsonContent = JsonSerializer.Serialize(exportObject, options);

            _logger.LogInformation($"已创建卡片导出内容，总大小: {jsonContent.Length} 字节，包含 {cardCount} 个卡片和 {questionCount} 个问题");

            // 创建下载文件名
            var cleanCardName = new string(fullCard.name.Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray());
            // Whitespace and punctuation are stripped from the card name. For example, "Vital
            // Signs (v2)" becomes "VitalSignsv2", followed by a local timestamp to the second.
            var defaultFileName = $"卡片_{cleanCardName}_{DateTime.Now:yyyyMMdd_HHmmss}.json";

            // 尝试调用文件下载API
            bool result;
            try
            {
                // 优先使用downloadWithPrompt方法
                _logger.LogInformation("尝试使用downloadWithPrompt方法导出文件...");
                // The JavaScript function's boolean result becomes this method's return value.
                result = await _jsRuntime.InvokeAsync<bool>("fileDownloadInterop.downloadWithPrompt", 
                    jsonContent, defaultFileName, "application/json");
            }
            catch (JSException ex)
            {
                // 如果方法不存在，退回到旧方法
                _logger.LogWarning("downloadWithPrompt方法不可用，回退到downloadFromContent: " + ex.Message);
                // Only a JSException triggers the fallback; if the fallback throws too, the outer
                // catch returns false.
                result = await _jsRuntime.InvokeAsync<bool>("fileDownloadInterop.downloadFromContent", 
                    jsonContent, defaultFileName, "application/json");
            }

            if (result)
            {
                _logger.LogInformation("卡片导出成功: " + fullCard.name);
            }
            else
            {
                // A false result from JavaScript is logged but not retried.
                _logger.LogWarning("文件下载可能未成功完成: " + fullCard.name);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"导出卡片失败: {card.id}");
            return false;
        }
    }

    /// <summary>
    /// 加载完整的卡片数据，包括所有子卡片和问题
    /// </summary>
    private async Task<form_card?> LoadFullCardAsync(CubeDbContext context, Guid cardId)
    {
        // 加载根卡片及其问题
        var card = await context.form_card
            .Include(c => c.form_question)
            .FirstOrDefaultAsync(c => c.id == cardId);

        // A missing root card makes the caller return false without touching JavaScript.
        if (card == null)
        {
            _logger.LogWarning($"找不到卡片: {cardId}");
            return null;
        }

        // 递归加载所有子卡片
        _logger.LogInformation($"开始递归加载卡片 {card.name} (ID: {card.id}) 的所有子卡片");
        // The root counts as depth 1, so children are queried down to depth 20. Cards reached at
        // depth 21 keep their navigation collection unqueried.
        await LoadChildCardsRecursivelyAsync(context, card, 1, 20); // 最大支持20层深度
        _logger.LogInformation($"完成加载卡片 {card.name} 的所有子卡片");

        return card;
    }

    /// <summary>
    /// 递归加载子卡片
    /// </summary>
    private async Task LoadChildCardsRecursivelyAsync(CubeDbContext context, form_card parentCard, int currentDepth, int maxDepth)
    {
        // Each call issues one query for the direct children of one card, so a tree of N cards
        // costs about N queries.
        if (parentCard == null)
            return;
        
        // 限制递归深度
        if (currentDepth > maxDepth)
        {
            _logger.LogWarning($"卡片 {parentCard.name} (ID: {parentCard.id}) 达到最大加载深度 {maxDepth}，停止递归加载");
            return;
        }

        // 加载当前卡片的所有子卡片
        var childCards = await context.form_card
            .Include(c => c.form_question)
            .Where(c => c.parent_id == parentCard.id)
            .ToListAsync();

        // 为当前深度的调试输出
        if (childCards.Count > 0)
        {
            _logger.LogInformation($"深度 {currentDepth}: 为卡片 {parentCard.name} 加载了 {childCards.Count} 个子卡片");
        }

        // 使用ICollection类型赋值
        parentCard.Inverseparent = childCards;

        // 递归加载每个子卡片的子卡片
        foreach (var childCard in childCards)
        {
            // Children are loaded one after another, not in parallel, since they share a single
            // DbContext.
            await LoadChildCardsRecursivelyAsync(context, childCard, currentDepth + 1, maxDepth);
        }
    }

    /// <summary>
    /// 将卡片转换为导出对象
    /// </summary>
    private Dictionary<string, object> ConvertToExportObject(form_card card)
    {
        // Starts with an empty path and depth 1 for the root.
        return ConvertToExportObjectInternal(card, new List<string>(), 1);
    }
    
    /// <summary>
    /// 将卡片转换为导出对象（内部实现）
    /// </summary>
    private Dictionary<string, object> ConvertToExportObjectInternal(form_card card, List<string> path, int depth)
    {
        var result = new Dictionary<string, object>();
        
        // 添加类型标识
        result["type"] = "card";
        // The name is also the last segment of the path built below.
        result["name"] = card.name;
        
        // 添加深度信息
        result["depth"] = depth;
        
        // 添加路径信息
        var currentPath = new List<string>(path);
        // The parent's list is copied so siblings don't append to one shared path. For example,
        // root "A" with child "B" gives path "A > B".
        currentPath.Add(card.name);
        result["path"] = string.Join(" > ", currentPath);

        // 添加卡片属性
        var properties = new Dictionary<string, object>();
        GetAllProperties(card, properties);
        // A card with no qualifying non-null property gets no "properties" key.
        if (properties.Count > 0)
        {
            result["properties"] = properties;
        }

        // 添加子项
        var items = GetOrderedItems(card);
        if (items.Count > 0)
        {
            var childItems = new List<Dictionary<string, object>>();
            foreach (var item in items)
            {
                if (item is form_card childCard)
                {
                    // Nested cards go one level deeper; questions keep the depth of the card that
                    // holds them.
                    childItems.Add(ConvertToExportObjectInternal(childCard, currentPath, depth + 1));
                }
                else if (item is form_question question)
                {
                    // Cards and questions stay interleaved in a single items list in their linked
                    // order.
                    childItems.Add(ConvertQuestionToExportObject(question, currentPath, depth));
                }
            }
            result["items"] = childItems;
        }

        return result;
    }

    /// <summary>
    /// 将问题转换为导出对象
    /// </summary>
    private Dictionary<string, object> ConvertQuestionToExportObject(form_question question)
    {
        // Wraps the overload below with an empty path and depth 1.
        return ConvertQuestionToExportObject(question, new List<string>(), 1);
    }
    
    /// <summary>
    /// 将问题转换为导出对象（内部实现）
    /// </summary>
    private Dictionary<string, object> ConvertQuestionToExportObject(form_question question, List<string> path, int depth)
    {
        var result = new Dictionary<string, object>();
        
        // 添加类型标识
        result["type"] = "question";
        // Questions are labelled and pathed by display_name, whereas cards use name.
        result["display_name"] = question.display_name;
        
        // 添加深度信息
        result["depth"] = depth;
        
        // 添加路径信息
        var currentPath = new List<string>(path);
        currentPath.Add(question.display_name);
        result["path"] = string.Join(" > ", currentPath);

        // 添加问题属性
        var properties = new Dictionary<string, object>();
        GetAllProperties(question, properties);
        if (properties.Count > 0)
        {
            result["properties"] = properties;
        }

        return result;
    }

    /// <summary>
    /// 获取有序的子项列表
    /// </summary>
    private List<object> GetOrderedItems(form_card container)
    {
        // Cards and questions of one container form a single chain. It starts at the item with
        // null pre_uid and follows next_uid across both kinds.
        var items = new List<object>();
        var currentItem = GetFirstItem(container);
        
        // An empty container, or one where every item has a pre_uid, yields an empty list.
        if (currentItem == null)
            return items;

        items.Add(currentItem);
        while (true)
        {
            // The walk stops at a null next_uid, or at one that matches no child card or question
            // in this container.
            currentItem = GetNextItem(container, currentItem);
            if (currentItem == null)
                break;

            items.Add(currentItem);
        }

        return items;
    }

    /// <summary>
    /// 获取容器中的第一个项目
    /// </summary>
    private object? GetFirstItem(form_card container)
    {
        // 查找第一个子卡片（有 pre_uid 为 null）
        var firstCard = container.Inverseparent
            .FirstOrDefault(c => c.pre_uid == null);
            
        // 查找第一个问题（有 pre_uid 为 null）
        var firstQuestion = container.form_question
            .FirstOrDefault(q => q.pre_uid == null);

        // 如果没有找到任何项目，返回 null
        if (firstCard == null && firstQuestion == null)
            return null;

        // 如果只有一个类型的项目存在，返回那个
        if (firstCard == null) return firstQuestion;
        // When both a card and a question claim the head position, the card wins and the question
        // is reachable only if the chain links to it.
        if (firstQuestion == null) return firstCard;

        // 如果两者都存在，优先返回卡片，因为卡片是容器，可能包含其他项
        return firstCard;
    }

    /// <summary>
    /// 获取当前项目的下一个项目
    /// </summary>
    private object? GetNextItem(form_card container, object currentItem)
    {
        // The lookup is identical for both kinds; only where next_uid is read from differs.
        if (currentItem is form_card currentCard)
        {
            if (currentCard.next_uid == null)
                return null;

            // 首先尝试在子卡片中找下一个
            var nextCard = container.Inverseparent.FirstOrDefault(c => c.id == currentCard.next_uid);
            if (nextCard != null)
                return nextCard;

            // 然后尝试在问题中找下一个
            return container.form_question.FirstOrDefault(q => q.id == currentCard.next_uid);
        }
        else if (currentItem is form_question question)
        {
            if (question.next_uid == null)
                return null;

            // 首先尝试在子卡片中找下一个
            var nextCard = container.Inverseparent.FirstOrDefault(c => c.id == question.next_uid);
            if (nextCard != null)
                return nextCard;

            // 然后尝试在问题中找下一个
            return container.form_question.FirstOrDefault(q => q.id == question.next_uid);
        }

        // Anything other than a card or question ends the walk.
        return null;
    }

    /// <summary>
    /// 获取对象的所有属性
    /// </summary>
    private void GetAllProperties(object obj, Dictionary<string, object> properties)
    {
        if (obj == null) return;

        // Only public instance properties are read, and each value is read through reflection.
        var propInfos = obj.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        foreach (var propInfo in propInfos)
        {
            // The lower-cased name is both the exclusion key and the output key.
            var propName = propInfo.Name.ToLower();
            if (_excludedProperties.Contains(propName)) continue;

            // 检查是否是简单类型或字符串类型的List
            bool isSimpleListType = propInfo.PropertyType.IsGenericType &&
                 propInfo.PropertyType.GetGenericTypeDefinition() == typeof(List<>) &&
                 propInfo.PropertyType.GetGenericArguments()[0] == typeof(string);

            // 检查是否是简单类型（值类型、字符串或非类类型，排除ICollection集合）
            bool isSimpleType = (!propInfo.PropertyType.IsClass || 
                                 propInfo.PropertyType == typeof(string) || 
                                 propInfo.PropertyType.IsValueType) && 
                                (!propInfo.PropertyType.IsGenericType || 
                                 propInfo.PropertyType.GetGenericTypeDefinition() != typeof(ICollection<>));

            // 只接受简单类型或字符串List属性
            if (isSimpleListType || isSimpleType)
            {
                var value = propInfo.GetValue(obj);
                // Null values are skipped, so an absent key and a null property look the same in
                // the output.
                if (value != null)
                {
                    properties[propName] = value;
                }
            }
        }
    }

    /// <summary>
    /// 统计卡片和问题的总数
    /// </summary>
    private void CountItems(form_card card, ref int cardCount, ref int questionCount)
    {
        // The root is counted as a card too. For example, a root with 2 questions and one child
        // with 3 questions gives 2 cards and 5 questions.
        if (card == null) return;

        // 统计当前卡片（包括根卡片）
        cardCount++;

        // 所有卡片都有问题，包括根卡片
        questionCount += card.form_question?.Count ?? 0;

        // 递归统计子卡片内容
        if (card.Inverseparent != null)
        {
            foreach (var childCard in card.Inverseparent)
            {
                // Only loaded children are visited, so counts match the exported items.
                CountItems(childCard, ref cardCount, ref questionCount);
            }
        }
    }
    
    /// <summary>
    /// 收集当前卡片及其子卡片中所有问题的ID及其列定义映射
    /// </summary>
    /// <param name="card">当前卡片</param>
    /// <param name="questionIds">问题ID集合</param>
    /// <param name="questionToColumnMap">问题ID到列定义ID的映射</param>
    private void CollectQuestionInfo(form_card card, HashSet<Guid> questionIds, Dictionary<Guid, Guid> questionToColumnMap)
    {
        // Walks the same loaded tree as CountItems, gathering every question id at every level.
        if (card == null) return;
        
        // 收集当前卡片的问题
        if (card.form_question != null)
        {
            foreach (var question in card.form_question)
            {
                // Every question id enters the set whether or not it has a column mapping.
                questionIds.Add(question.id);
                // 建立问题到列定义的映射
                if (question.column_definition_id != Guid.Empty)
                {
                    // An empty column_definition_id leaves the question unmapped, so it vanishes
                    // from a rule's column lists while still satisfying the containment test.
                    questionToColumnMap[question.id] = question.column_definition_id;
                }
            }
        }
        
        // 递归收集子卡片的问题
        if (card.Inverseparent != null)
        {
            foreach (var childCard in card.Inverseparent)
            {
                CollectQuestionInfo(childCard, questionIds, questionToColumnMap);
            }
        }
    }
}
