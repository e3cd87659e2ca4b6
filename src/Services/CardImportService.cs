/*
 * Imports a card tree described in JSON into a form, inside one database transaction on a freshly
 * created context. ImportCardFromJsonAsync validates the JSON, checks the optional target card and
 * loads every column definition with its table. ImportCardAsync then walks the items array
 * recursively: it creates cards through the basic card service and hands question items to
 * ImportQuestionAsync. Each question records its column definition id against its new question id
 * in a map shared across the whole walk. ImportRulesAsync later uses that map to rewrite rule
 * column ids into question ids. The context is saved and the transaction committed only after all
 * of this; any exception rolls it back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Bio.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bio.Core.Services
{
    /// <summary>
    /// 用于导入Bio格式卡片的服务
    /// </summary>
    public class CardImportService
    {
        /// <summary>
        /// Each import builds its own context from _contextFactory, so the transaction below covers
        /// only what this service's context tracks.
        /// </summary>
        private readonly ILogger<CardImportService> _logger;
        private readonly IBasicCardService _basicCardService;
        private readonly IDbContextFactory<CubeDbContext> _contextFactory;

        // 由目标卡片和列定义决定的问题属性，不从JSON覆盖
        private static readonly HashSet<string> ContextBoundQuestionProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            "id",
            "card_id",
            "table_definition_id",
            "table_name",
            "column_definition_id",
            "column_name",
            "form_id",
            "form_name",
            "form_set_id",
            "form_set_name",
            "project_id",
            "project_name",
            "ward_id",
            "ward_name",
            "department_id",
            "department_name",
            "hospital_id",
            "hospital_name"
        };

        public CardImportService(
            ILogger<CardImportService> logger,
            IDbContextFactory<CubeDbContext> contextFactory,
            IBasicCardService basicCardService)
        {
            _logger = logger;
            _contextFactory = contextFactory;
            _basicCardService = basicCardService;
        }

        /// <summary>
        /// 从JSON内容导入卡片
        /// </summary>
        /// <param name="context">数据库上下文 (将被忽略, 内部会创建新的)</param>
        /// <param name="form">目标表单</param>
        /// <param name="targetCardId">可选的目标卡片ID（如果为null，则作为表单的根卡片导入；否则作为该卡片的子卡片导入）</param>
        /// <param name="jsonContent">JSON字符串详情</param>
        /// <returns>导入结果</returns>
        public async Task<ImportResult> ImportCardFromJsonAsync(
            CubeDbContext context,
            form_form form, 
            Guid? targetCardId,
            string jsonContent)
        {
            // Success stays false by default, so every early return below reports failure.
            var result = new ImportResult();
            using var dbContext = await _contextFactory.CreateDbContextAsync();

            // The transaction starts before validation; early returns dispose it uncommitted,
            // which rolls it back.
            using var transaction = await dbContext.Database.BeginTransactionAsync();
            try
            {
                // 清理JSON字符串
                if (!TryParseAndValidateJson(jsonContent, out var jsonElement, out var errorMessage))
                {
                    // Validation failed before any entity was created, so only the parser's
                    // message is returned.
                    result.Success = false;
                    result.Message = errorMessage;
                    return result;
                }

                // 验证目标卡片
                if (targetCardId.HasValue)
                {
                    // This only proves the card exists; ImportCardAsync looks it up again on the
                    // same context, where FindAsync returns the already tracked instance.
                    var targetCard = await dbContext.form_card.FindAsync(targetCardId.Value);
                    if (targetCard == null)
                    {
                        result.Success = false;
                        result.Message = "找不到指定的目标卡片";
                        return result;
                    }
                }

                // 获取列定义 - 显式加载table以避免DbContext禁用延迟加载导致的Null异常
                var columnDefinitionDict = await dbContext.column_definition
                    .Include(c => c.table)
                    .ToDictionaryAsync(c => c.id, c => c);

                // Shared by every recursive call and read by ImportRulesAsync. If two questions
                // use the same column definition, the later one overwrites the entry, so rules
                // bind to the last question created for that column.
                var columnIdToNewQuestionIdMap = new Dictionary<Guid, Guid>();

                // 导入卡片及其下级内容
                var (rootCard, totalQuestionCount) = await ImportCardAsync(dbContext, form, targetCardId, jsonElement, columnDefinitionDict, columnIdToNewQuestionIdMap);

                // Import linked rules if they exist
                int importedRulesCount = 0;
                // Rules are read only from the root element and imported after the whole tree, so
                // the column-to-question map is already complete when they are remapped.
                if (jsonElement.TryGetProperty("linked_rules", out var rulesJson) && rulesJson.ValueKind == JsonValueKind.Array)
                {
                    importedRulesCount = await ImportRulesAsync(dbContext, form, rulesJson, columnIdToNewQuestionIdMap);
                }

                // Cards, questions and rules are saved in one call, then committed together.
                await dbContext.SaveChangesAsync();
                await transaction.CommitAsync();

                result.Success = true;
                // Counts nested questions from all depths, but names one root card, because
                // ImportedCards holds only the root.
                result.Message = $"成功导入卡片，共导入1个根卡片及其子项，{totalQuestionCount}个问题，以及{importedRulesCount}条规则";
                result.ImportedCards = new List<form_card> { rootCard };
                result.ImportedQuestionCount = totalQuestionCount;
                result.ImportedRulesCount = importedRulesCount;

                _logger.LogInformation("成功导入卡片: {CardName}，共导入 {QuestionCount} 个问题和 {RuleCount} 条规则", rootCard.name, totalQuestionCount, importedRulesCount);
            }
            catch (Exception ex)
            {
                // Reached by any exception from the tree or rule import, such as a missing column
                // definition or a malformed GUID; the whole import is undone and the exception
                // text goes into the message.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "导入卡片时发生异常");
                result.Success = false;
                result.Message = "导入失败: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 解析并验证JSON内容
        /// </summary>
        private bool TryParseAndValidateJson(string jsonContent, out JsonElement rootElement, out string errorMessage)
        {
            // Gives both out values defaults so every return path leaves them assigned.
            rootElement = default;
            errorMessage = string.Empty;

            try
            {

                // Malformed JSON makes Parse throw a JsonException, which the catch below turns
                // into a false result.
                using (JsonDocument doc = JsonDocument.Parse(jsonContent))
                {
                    // Clone is needed because the document is disposed when this block ends; the
                    // cloned element stays valid for the caller.
                    rootElement = doc.RootElement.Clone();

                    // 验证卡片类型和格式
                    if (!rootElement.TryGetProperty("type", out var typeElement) || typeElement.GetString() != "card")
                    {
                        // GetString throws InvalidOperationException when "type" is not a string
                        // or null; that is not a JsonException, so it propagates to the caller's
                        // catch.
                        errorMessage = "JSON根元素必须是卡片类型";
                        return false;
                    }

                    if (!rootElement.TryGetProperty("name", out _))
                    {
                        // Only the presence of "name" is checked, not its kind or value.
                        errorMessage = "JSON根元素缺少name字段";
                        return false;
                    }

                    if (!rootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                    {
                        // The root must carry an items array, which lets ImportCardAsync enumerate
                        // it without another check.
                        errorMessage = "JSON根元素必须包含items数组";
                        return false;
                    }

                    // 检查版本兼容性
                    if (rootElement.TryGetProperty("metadata", out var metadata) &&
                        (!metadata.TryGetProperty("version", out var version) ||
                        version.GetString() != "2.0"))
                    {
                        // Metadata is optional, but when present its version must be exactly the
                        // string "2.0": {"version":"2.0"} passes, while {"version":"1.0"} or
                        // metadata with no version fails.
                        errorMessage = "不支持的JSON格式版本，当前支持的版本是2.0";
                        return false;
                    }

                    return true;
                }
            }
            catch (JsonException ex)
            {
                // Only parse errors land here; validation failures return earlier with their own
                // messages.
                _logger.LogError(ex, "解析JSON时出错");
                errorMessage = "JSON解析失败或格式不正确";
                return false;
            }
        }

        /// <summary>
        /// 导入卡片及其子卡片和问题
        /// </summary>
        private async Task<(form_card card, int questionCount)> ImportCardAsync(
            CubeDbContext context,
            form_form form,
            Guid? parentCardId,
            JsonElement cardJson,
            Dictionary<Guid, column_definition> columnDefinitionDict,
            Dictionary<Guid, Guid> columnIdToNewQuestionIdMap)
        {
            // Totals questions in this card and in all descendant cards, through the recursive
            // results added below.
            int questionCount = 0;

            // 获取卡片基本属性
            if (!cardJson.TryGetProperty("type", out var typeElement) || typeElement.GetString() != "card")
            {
                // Every card element, root or nested, must carry type "card"; throwing here aborts
                // and rolls back the whole import.
                throw new Exception("JSON元素不是有效的卡片格式，缺少type字段或type不是'card'");
            }

            // 获取属性
            JsonElement? propertiesElement = null;

            // 检查是否有properties字段（旧版格式）
            if (cardJson.TryGetProperty("properties", out var props))
            {
                // In the older layout, card attributes sit under "properties"; otherwise they are
                // read from the card element itself.
                propertiesElement = props;
            }
            else
            {
                // 新格式直接在cardJson中包含属性
                propertiesElement = cardJson;
            }

            // The name comes from properties.name, then the element's own name, then a timestamped
            // default. For {"type":"card","properties":{},"name":"A"} the result is "A".
            var cardName = (propertiesElement.Value.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null)
                ?? (cardJson.TryGetProperty("name", out var topLevelName) ? topLevelName.GetString() : null)
                ?? $"导入卡片-{DateTime.Now:yyyyMMddHHmmss}";

            // 创建卡片对象
            var card = new form_card
            {
                id = Guid.NewGuid(),
                name = cardName,
                parent_id = parentCardId,
                form_id = form.id,
                form_name = form.name,
                form_set_id = form.form_set_id,
                form_set_name = form.form_set_name,
                project_id = form.project_id,
                project_name = form.project_name,
                ward_id = form.ward_id,
                ward_name = form.ward_name,
                department_id = form.department_id,
                department_name = form.department_name,
                hospital_id = form.hospital_id,
                hospital_name = form.hospital_name,
                created_at = DateTime.Now,
                updated_at = DateTime.Now
            };

            // 处理卡片类型（无properties时顶层type是项类型"card"，不是卡片类型）
            if (cardJson.TryGetProperty("properties", out _) && propertiesElement.Value.TryGetProperty("type", out var cardType))
            {
                // A JSON null type falls back to "default".
                card.type = cardType.GetString() ?? "default";
            }
            else
            {
                // Without a properties object, the only "type" present is the item kind "card", so
                // it is not used as the card type.
                card.type = "default";
            }

            // 处理卡片是否隐藏
            if (propertiesElement.Value.TryGetProperty("is_hidden", out var isHidden))
            {
                // GetBoolean throws unless the value is true or false, which aborts the import.
                card.is_hidden = isHidden.GetBoolean();
            }

            // 设置父子关系和位置
            if (parentCardId.HasValue)
            {
                // For the root of an import this is the target card checked earlier; for nested
                // cards it is the card just created and added above.
                var parentCard = await context.form_card.FindAsync(parentCardId.Value);
                if (parentCard == null)
                {
                    throw new InvalidOperationException($"找不到父卡片: {parentCardId.Value}");
                }

                card.parent_id = parentCard.id;
                // The parent is attached through the basic card service instead of being added to
                // the context directly.
                await _basicCardService.AddCardToCardAsync(parentCard, card);
            }
            else
            {
                // 如果是根卡片，设置为表单的直接子卡片
                await _basicCardService.AddCardToFormAsync(form, card);
            }

            // 处理items (子卡片和问题)
            if (cardJson.TryGetProperty("items", out var items))
            {
                // Items are handled in array order, so children and questions are attached in that
                // order; item types other than "card" and "question" are skipped.
                foreach (var item in items.EnumerateArray())
                {
                    // GetProperty throws when an item has no "type", which aborts the whole import
                    // instead of skipping the item.
                    var itemType = item.GetProperty("type").GetString();
                    if (string.IsNullOrEmpty(itemType))
                    {
                        continue;
                    }

                    if (itemType == "card")
                    {
                        // 递归导入子卡片 (类似 table_views 的封装)
                        var (childCard, childQuestionCount) = await ImportCardAsync(context, form, card.id, item, columnDefinitionDict, columnIdToNewQuestionIdMap);
                        // The child's total already includes its own descendants, so adding it
                        // once keeps counts correct at any depth.
                        questionCount += childQuestionCount;
                    }
                    else if (itemType == "question")
                    {
                        // 导入问题 (类似 columns 的封装)
                        var question = await ImportQuestionAsync(card, item, columnDefinitionDict, columnIdToNewQuestionIdMap);
                        if (question != null)
                        {
                            // Only questions are counted here; cards add nothing themselves.
                            questionCount++;
                        }
                    }
                }
            }

            // The caller receives the card with its nested question total.
            return (card, questionCount);
        }

        /// <summary>
        /// 导入问题
        /// </summary>
        private async Task<form_question?> ImportQuestionAsync(form_card card, JsonElement questionJson, Dictionary<Guid, column_definition> columnDefinitionDict, Dictionary<Guid, Guid> columnIdToNewQuestionIdMap)
        {
            // Unlike cards, a question must have a properties object; GetProperty throws
            // otherwise.
            var propertiesElement = questionJson.GetProperty("properties");
            var columnDefIdString = propertiesElement.GetProperty("column_definition_id").GetString();
            if (string.IsNullOrEmpty(columnDefIdString))
            {
                throw new Exception("JSON中缺少有效的column_definition_id");
            }
            // The Guid constructor throws FormatException on text that is not a GUID, which rolls
            // back the import.
            var columnDefinitionId = new Guid(columnDefIdString);

            // 获取列定义
            if (!columnDefinitionDict.TryGetValue(columnDefinitionId, out var columnDefinition))
            {
                // Column definitions come from the preloaded dictionary, so an id absent from the
                // database aborts the import.
                throw new Exception($"找不到column_definition_id为{columnDefinitionId}的列定义");
            }

            // Name, table, column and data type come from the column definition; form, project and
            // hospital placement are copied from the card, which copied them from the form.
            var question = new form_question
            {
                id = Guid.NewGuid(),
                card_id = card.id,
                display_name = columnDefinition.display_name,
                table_definition_id = columnDefinition.table_id,
                table_name = columnDefinition.table.unique_name,
                column_definition_id = columnDefinition.id,
                column_name = columnDefinition.unique_name,
                data_type = columnDefinition.data_type,
                is_tip_label = false,
                form_id = card.form_id,
                form_name = card.form_name,
                form_set_id = card.form_set_id,
                form_set_name = card.form_set_name,
                project_id = card.project_id,
                project_name = card.project_name,
                ward_id = card.ward_id,
                ward_name = card.ward_name,
                department_id = card.department_id,
                department_name = card.department_name,
                hospital_id = card.hospital_id,
                hospital_name = card.hospital_name,
                created_at = DateTime.Now,
                updated_at = DateTime.Now
            };

            // 记录列定义ID到问题ID的映射，用于后续规则导入
            if (question.column_definition_id != Guid.Empty)
            {
                // This entry is what lets ImportRulesAsync translate exported column ids into the
                // new question ids.
                columnIdToNewQuestionIdMap[question.column_definition_id] = question.id;
            }

            // 如果有选项集
            if (columnDefinition.option_set != null)
            {
                // The definition's option set is the default; a matching JSON array property below
                // can replace it.
                question.select_sorted_option_subset = columnDefinition.option_set;
            }

            // 应用JSON中的属性覆盖默认值
            foreach (var property in propertiesElement.EnumerateObject())
            {
                // Identity and placement fields such as "id", "card_id" or "form_id" are ignored
                // in the JSON, so the values set above always win.
                if (ContextBoundQuestionProperties.Contains(property.Name))
                    continue;

                // 使用反射查找匹配的属性
                var propertyInfo = question.GetType().GetProperty(property.Name);
                // Type.GetProperty is case-sensitive, so a JSON name must match the property name
                // exactly; unmatched or read-only names are ignored.
                if (propertyInfo != null && propertyInfo.CanWrite)
                {
                    // 尝试设置属性值
                    if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        var stringValue = property.Value.GetString();

                        // 根据属性类型进行转换
                        if (propertyInfo.PropertyType == typeof(Guid) || propertyInfo.PropertyType == typeof(Guid?))
                        {
                            // A string that does not parse as a GUID leaves the property as it
                            // was.
                            if (Guid.TryParse(stringValue, out var guidValue))
                                propertyInfo.SetValue(question, guidValue);
                        }
                        else
                        {
                            // Any other property receives the raw string; if its type is not
                            // string, SetValue throws and the import rolls back.
                            propertyInfo.SetValue(question, stringValue);
                        }
                    }
                    else if (property.Value.ValueKind == JsonValueKind.Number)
                    {
                        if (propertyInfo.PropertyType == typeof(int) || propertyInfo.PropertyType == typeof(int?))
                        {
                            // GetInt32 throws for non-integral or out-of-range numbers.
                            propertyInfo.SetValue(question, property.Value.GetInt32());
                        }
                        else if (propertyInfo.PropertyType == typeof(short) || propertyInfo.PropertyType == typeof(short?))
                        {
                            // The cast wraps rather than failing: 70000 becomes 70000 − 65536 =
                            // 4464.
                            propertyInfo.SetValue(question, (short)property.Value.GetInt32());
                        }
                        else if (propertyInfo.PropertyType == typeof(double) || propertyInfo.PropertyType == typeof(double?))
                        {
                            // Numbers aimed at other property types, such as long or float, are
                            // ignored.
                            propertyInfo.SetValue(question, property.Value.GetDouble());
                        }
                        else if (propertyInfo.PropertyType == typeof(decimal) || propertyInfo.PropertyType == typeof(decimal?))
                        {
                            propertyInfo.SetValue(question, property.Value.GetDecimal());
                        }
                    }
                    else if (property.Value.ValueKind == JsonValueKind.True || property.Value.ValueKind == JsonValueKind.False)
                    {
                        // SetValue throws when the target property is not a bool.
                        propertyInfo.SetValue(question, property.Value.GetBoolean());
                    }
                    else if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        // 特别处理多选项集（List<string>类型）
                        if (propertyInfo.PropertyType.IsGenericType &&
                            propertyInfo.PropertyType.GetGenericTypeDefinition() == typeof(List<>) &&
                            propertyInfo.PropertyType.GetGenericArguments()[0] == typeof(string))
                        {
                            // Only string elements are kept, and empty strings are dropped:
                            // ["a","",3,"b"] becomes ["a","b"]. Arrays for other property types,
                            // and null or object values, are ignored.
                            var stringList = new List<string>();
                            foreach (var element in property.Value.EnumerateArray())
                            {
                                if (element.ValueKind == JsonValueKind.String)
                                {
                                    var value = element.GetString();
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        stringList.Add(value);
                                    }
                                }
                            }
                            propertyInfo.SetValue(question, stringList);
                        }
                    }
                }
            }

            // 添加到卡片
            await _basicCardService.AddQuestionToCardAsync(card, question);

            // The question has already been attached to the card through the basic card service.
            return question;
        }

        /// <summary>
        /// 导入链接规则
        /// </summary>
        private async Task<int> ImportRulesAsync(CubeDbContext context, form_form form, JsonElement rulesJson, Dictionary<Guid, Guid> columnIdToNewQuestionIdMap)
        {
            // Counts only rules that were remapped and added to the context.
            int importedRuleCount = 0;

            // Each rule has its own try block, so one bad rule is logged and skipped without
            // rolling back the cards and questions.
            foreach (var ruleJson in rulesJson.EnumerateArray())
            {
                try
                {
                    // --- Remap Column IDs to Question IDs ---

                    // Publish
                    var publishColumnIds = new List<Guid>();
                    if (ruleJson.TryGetProperty("publish_column_ids", out var pubIdsElement) && pubIdsElement.ValueKind == JsonValueKind.Array)
                    {
                        // GetGuid throws on a non-GUID element, which skips this rule through the
                        // catch below.
                        publishColumnIds.AddRange(pubIdsElement.EnumerateArray().Select(idElement => idElement.GetGuid()));
                    }

                    // Subscribe
                    var subscribeColumnIds = new List<Guid>();
                    if (ruleJson.TryGetProperty("subscribe_column_ids", out var subIdsElement) && subIdsElement.ValueKind == JsonValueKind.Array)
                    {
                        subscribeColumnIds.AddRange(subIdsElement.EnumerateArray().Select(idElement => idElement.GetGuid()));
                    }
                    
                    // GetValueOrDefault yields Guid.Empty for unmapped columns, and the filter
                    // drops those. The shorter list then reveals them: publish [A,B] with only A
                    // imported gives 1 against 2.
                    var newPublishQuestionIds = publishColumnIds
                        .Select(cid => columnIdToNewQuestionIdMap.GetValueOrDefault(cid))
                        .Where(qid => qid != Guid.Empty)
                        .ToList();

                    var newSubscribeQuestionIds = subscribeColumnIds
                        .Select(cid => columnIdToNewQuestionIdMap.GetValueOrDefault(cid))
                        .Where(qid => qid != Guid.Empty)
                        .ToList();

                    // Skip importing rule if not all column IDs could be mapped to new question IDs
                    if (newPublishQuestionIds.Count != publishColumnIds.Count || newSubscribeQuestionIds.Count != subscribeColumnIds.Count)
                    {
                        // Log the problematic IDs for debugging
                        var missingPubIds = publishColumnIds.Where(id => !columnIdToNewQuestionIdMap.ContainsKey(id));
                        var missingSubIds = subscribeColumnIds.Where(id => !columnIdToNewQuestionIdMap.ContainsKey(id));
                        // Lists exactly the column ids that have no imported question.
                        _logger.LogWarning(
                            "跳过规则导入，因为某些column ID无法映射到新的question ID。缺失的发布ID: {MissingPub}, 缺失的订阅ID: {MissingSub}",
                            string.Join(", ", missingPubIds),
                            string.Join(", ", missingSubIds));
                        // A partially mappable rule is skipped entirely rather than imported with
                        // missing links.
                        continue;
                    }

                    // --- Create New Rule ---
                    var rule = new form_linker_rule
                    {
                        id = Guid.NewGuid(),
                        formset_id = form.form_set_id,
                        rule_name = ruleJson.GetProperty("rule_name").GetString() ?? "Imported Rule",
                        action_function = ruleJson.GetProperty("action_function").GetString(),
                        priority = ruleJson.TryGetProperty("priority", out var priorityEl) ? priorityEl.GetInt32() : 0,
                        publish_obj_id = newPublishQuestionIds,
                        subscribe_obj_id = newSubscribeQuestionIds,
                        parameters = ruleJson.TryGetProperty("parameters", out var paramsEl) ? (paramsEl.ValueKind == JsonValueKind.String ? paramsEl.GetString() : paramsEl.GetRawText()) : null,
                        created_at = DateTime.Now,
                        updated_at = DateTime.Now
                    };

                    // A missing "rule_name" or "action_function" makes GetProperty throw and skips
                    // the rule. A null name becomes "Imported Rule", priority defaults to 0, and
                    // string parameters are kept as-is while other kinds are stored as raw JSON
                    // text. AddAsync only tracks the rule; the caller's SaveChangesAsync writes
                    // it.
                    await context.form_linker_rule.AddAsync(rule);
                    // Counted only after the rule is tracked, so skipped rules never raise the
                    // total.
                    importedRuleCount++;
                }
                catch (Exception ex)
                {
                    // Logged as a warning because a failed rule does not fail the import.
                    _logger.LogWarning(ex, "导入单条规则时失败，已跳过。");
                }
            }

            // Nothing is logged when no rules were imported.
            if (importedRuleCount > 0)
            {
                _logger.LogInformation("成功导入 {RuleCount} 条规则。", importedRuleCount);
            }

            // The caller reports this count in the result.
            return importedRuleCount;
        }
    }
    
    /// <summary>
    /// 卡片导入结果
    /// </summary>
    public class ImportResult
    {
        /// <summary>
        /// False after validation failures, a missing target card or any exception, with Message
        /// explaining why.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Holds only the root card of the import, not its descendants.
        /// </summary>
        public List<form_card> ImportedCards { get; set; } = new List<form_card>();
        /// <summary>
        /// Includes questions in nested cards at every depth.
        /// </summary>
        public int ImportedQuestionCount { get; set; }
        /// <summary>
        /// Excludes rules skipped for unmapped columns or errors.
        /// </summary>
        public int ImportedRulesCount { get; set; }
    }
}
