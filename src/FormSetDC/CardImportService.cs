/*
 * Imports a card tree described in JSON into a form. ImportCardFromJsonAsync validates the JSON,
 * opens its own context and transaction, and passes the parsed root to ImportCardAsync, which
 * recurses through nested cards and calls ImportQuestionAsync for each question. The children of
 * one parent, whether cards or questions, form a doubly linked list through pre_uid and next_uid.
 * The add helpers find the current tail of that list and link each new item after it. While
 * questions are created, a shared dictionary records the new question made for each column
 * definition, and ImportRulesAsync later uses it to rewrite rule column ids into question ids. All
 * writes go through one transaction, so an exception outside the per-rule handler undoes the whole
 * import.
 */
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// 卡片导入服务 - 从JSON导入卡片到表单
    /// </summary>
    public class CardImportService
    {
        /// <summary>
        /// Receives parse errors, per-rule skip warnings and the summary of each import.
        /// </summary>
        private readonly ILogger<CardImportService> _logger;
        /// <summary>
        /// Supplies a fresh CubeDbContext for every import, so each import gets its own change
        /// tracker and transaction.
        /// </summary>
        private readonly IDbContextFactory<CubeDbContext> _contextFactory;

        /// <summary>
        /// 由导入过程根据目标卡片、表单和列定义赋值的问题属性，不从JSON中读取
        /// </summary>
        private static readonly HashSet<string> ImporterAssignedQuestionProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            "id",
            "card_id",
            "column_definition_id",
            "table_definition_id",
            "pre_uid",
            "next_uid",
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
            "hospital_name",
            "created_at",
            "updated_at"
        };

        /// <summary>
        /// Both dependencies come from the caller, normally dependency injection. The constructor
        /// does no work beyond storing them.
        /// </summary>
        public CardImportService(
            ILogger<CardImportService> logger,
            IDbContextFactory<CubeDbContext> contextFactory)
        {
            // Stored as given; no null check is made here.
            _logger = logger;
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// 从JSON字符串导入卡片到指定表单
        /// </summary>
        /// <param name="context">数据库上下文</param>
        /// <param name="form">目标表单</param>
        /// <param name="targetCardId">可选的目标卡片ID，如果提供则作为该卡片的子元素</param>
        /// <param name="jsonContent">JSON卡片内容</param>
        /// <returns>导入结果</returns>
        public async Task<ImportResult> ImportCardFromJsonAsync(CubeDbContext context, form_form form, Guid? targetCardId, string jsonContent)
        {
            // Starts with Success false and zero counts, and is filled in on exactly one of the
            // three exit paths: invalid JSON, missing target card, or the try/catch outcome.
            var result = new ImportResult();
            
            // 为整个导入操作创建一个专用的CubeDbContext实例
            await using var dbContext = await _contextFactory.CreateDbContextAsync();
            
            // 在专用的CubeDbContext实例上开始事务
            await using var transaction = await dbContext.Database.BeginTransactionAsync();
            
            // Every step from parsing to commit sits inside this block, so exceptions from the
            // recursive import, such as an unknown column definition or a missing "type" on an
            // item, reach the catch and roll back.
            try
            {
                // 解析JSON
                if (!TryParseAndValidateJson(jsonContent, out var jsonElement, out string errorMessage))
                {
                    // Returning here disposes the transaction without a commit. Nothing has been
                    // written yet anyway.
                    result.Success = false;
                    result.Message = errorMessage;
                    return result;
                }
                
                // 如果指定了目标卡片ID，检查该卡片是否存在
                form_card? targetCard = null;
                // A target card makes the imported root a child of that card. Without one, the
                // root is appended to the end of the form's top-level cards.
                if (targetCardId.HasValue)
                {
                    // The lookup uses the dedicated dbContext, not the context parameter, so the
                    // card is tracked by the same context that will link the new root after it.
                    targetCard = await dbContext.form_card.FindAsync(targetCardId.Value);
                    // An unknown id stops the import before any entity is created.
                    if (targetCard == null)
                    {
                        result.Success = false;
                        result.Message = "找不到指定的目标卡片";
                        return result;
                    }
                }
                
                // 获取表单中可用的所有列定义
                var columnDefinitionDict = await dbContext.column_definition
                    .Include(c => c.table)
                    .ToDictionaryAsync(c => c.id, c => c);
                
                // 存储列ID到新创建的问题ID的映射关系，用于后续规则导入
                var columnIdToNewQuestionIdMap = new Dictionary<Guid, Guid>();
                
                // 导入卡片
                var (rootCard, totalQuestionCount) = await ImportCardAsync(dbContext, form, targetCardId, jsonElement, columnDefinitionDict, columnIdToNewQuestionIdMap);
                
                // 在所有问题和卡片都创建并保存到数据库后，导入规则
                int importedRulesCount = 0;
                // Rules are optional. They are read only when "linked_rules" is an array and only
                // after the whole card tree exists, because the column-to-question map is complete
                // only then.
                if (jsonElement.TryGetProperty("linked_rules", out var rulesElement) && rulesElement.ValueKind == JsonValueKind.Array)
                {
                    // Rules are only added to the context here. The SaveChangesAsync below writes
                    // them.
                    importedRulesCount = await ImportRulesAsync(dbContext, form, rulesElement, columnIdToNewQuestionIdMap);
                }

                // Writes the pending rule rows and the root card when nothing else has saved it.
                // For example, a form-level root with an empty items array is only added by
                // AddCardToFormInternalAsync and first saved here.
                await dbContext.SaveChangesAsync();
                // The commit is the last database step. The rows saved earlier by
                // AddItemToCardInternalAsync become permanent only now.
                await transaction.CommitAsync();
                
                result.Success = true;
                // The message always reports one root card, since a single JSON root produces a
                // single root card. The nested cards are included in "its children".
                result.Message = $"成功导入卡片，共导入1个根卡片及其子项，{totalQuestionCount}个问题，以及{importedRulesCount}条规则";
                // Only the root card is listed; nested cards can be reached through their
                // parent_id links, not through this list.
                result.ImportedCards.Add(rootCard);
                result.ImportedQuestionCount = totalQuestionCount;
                result.ImportedRulesCount = importedRulesCount;
                
                // Uses the name chosen by ImportCardAsync, which may be the timestamp fallback.
                _logger.LogInformation("成功导入卡片: {CardName}，共导入 {QuestionCount} 个问题和 {RuleCount} 条规则", rootCard.name, totalQuestionCount, importedRulesCount);
            }
            catch (Exception ex)
            {
                // Undoes every SaveChangesAsync made during this import, including the per-item
                // saves done while linking cards and questions.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "导入卡片时发生异常");
                result.Success = false;
                // The exception text goes back to the caller verbatim, for example the "no column
                // definition" message from ImportQuestionAsync.
                result.Message = $"导入失败: {ex.Message}";
            }
            
            return result;
        }

        /// <summary>
        /// 解析并验证JSON字符串
        /// </summary>
        private bool TryParseAndValidateJson(string jsonContent, out JsonElement rootElement, out string errorMessage)
        {
            // The out values are set first so that every return path, including the catch, leaves
            // them defined.
            rootElement = default;
            errorMessage = string.Empty;

            // Only JsonException is caught here. GetString on a "type" or "version" value that is
            // not a JSON string throws InvalidOperationException, which passes through to the
            // caller's catch instead.
            try
            {
                // The document owns pooled memory and is disposed when this method returns.
                using var doc = JsonDocument.Parse(jsonContent);
                // Clone copies the root into an element that outlives the disposed document.
                // Without it, the element returned through the out parameter would refer to
                // released memory.
                rootElement = doc.RootElement.Clone();

                // 检查是否是有效的卡片格式
                if (!rootElement.TryGetProperty("type", out var typeElement) || typeElement.GetString() != "card")
                {
                    // The type check is case-sensitive: "Card" fails just like a missing type.
                    errorMessage = "JSON根元素必须是卡片类型";
                    return false;
                }

                // 检查是否包含必需的name字段
                if (!rootElement.TryGetProperty("name", out var nameElement))
                {
                    // Only the presence of "name" is checked, not its kind. ImportCardAsync later
                    // falls back to a generated name when the value reads as null.
                    errorMessage = "JSON根元素缺少name字段";
                    return false;
                }

                // 检查items数组是否存在
                if (!rootElement.TryGetProperty("items", out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
                {
                    // Requiring an array here lets ImportCardAsync enumerate the root's items
                    // without checking. Nested cards get no such check.
                    errorMessage = "JSON根元素必须包含items数组";
                    return false;
                }

                // 存在metadata时检查格式版本
                if (rootElement.TryGetProperty("metadata", out var metadata))
                {
                    // Metadata is optional, but when present its version must be exactly the
                    // string "2.0". "2" or the number 2.0 are rejected or throw.
                    if (!metadata.TryGetProperty("version", out var version) || version.GetString() != "2.0")
                    {
                        errorMessage = "不支持的JSON格式版本，当前支持的版本是2.0";
                        return false;
                    }
                }
                
                // Reaching here means type, name, items and any metadata version were all
                // accepted.
                return true;
            }
            catch (JsonException ex)
            {
                // The parser's own message is only logged; the caller gets a fixed message.
                _logger.LogError(ex, "解析JSON时出错");
                // Both the JSON parse error and the caller-facing message are produced here, so
                // one bad input yields one log entry and one result message.
                errorMessage = "JSON解析失败或格式不正确";
                // Returning false keeps rootElement at its default value, which the caller never
                // reads on this path.
                return false;
            }
        }

        /// <summary>
        /// 导入卡片及其子元素
        /// </summary>
        private async Task<(form_card rootCard, int questionCount)> ImportCardAsync(CubeDbContext context, form_form form, Guid? parentCardId, 
            JsonElement cardJson, Dictionary<Guid, column_definition> columnDefinitionDict, 
            Dictionary<Guid, Guid> columnIdToNewQuestionIdMap)
        {
            // Counts questions in this card and, by recursion, in every nested card. Nested cards
            // themselves are not counted.
            int questionCount = 0;
            
            // 检查是否是卡片类型
            if (!cardJson.TryGetProperty("type", out var typeElement) || typeElement.GetString() != "card")
            {
                // This check matters for nested items, which reach this method without passing
                // TryParseAndValidateJson.
                throw new Exception("JSON元素不是有效的卡片格式，缺少type字段或type不是'card'");
            }
            
            // 创建新卡片
            var propertiesElement = cardJson.TryGetProperty("properties", out var props) ? props : cardJson;
            
            // Name precedence is properties.name, then top-level name, then a local-time name such
            // as "导入卡片-20240131093000" (the digits are year, month, day, hour, minute, second).
            // When there is no "properties" object, the first two lookups read the same element.
            var cardName = (propertiesElement.TryGetProperty("name", out var cardNameElem) ? cardNameElem.GetString() : null) ??
                          (cardJson.TryGetProperty("name", out var rootNameElem) ? rootNameElem.GetString() : null) ??
                          $"导入卡片-{DateTime.Now:yyyyMMddHHmmss}";
            
            // Organisational fields are copied from the form, so every imported card carries the
            // form's set, project, ward, department and hospital.
            var newCard = new form_card
            {
                id = Guid.NewGuid(),
                name = cardName,
                parent_id = parentCardId, // 可能为null，表示根卡片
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

            // 设置卡片类型（无properties时顶层type是项类型"card"，不是卡片类型）
            if (cardJson.TryGetProperty("properties", out _) && propertiesElement.TryGetProperty("type", out var cardTypeElement))
            {
                // A JSON null type falls back to "default" just like an absent one.
                newCard.type = cardTypeElement.GetString() ?? "default";
            }
            else
            {
                // The top-level "type" is never used as the card type, because on an item it is
                // always "card".
                newCard.type = "default";
            }
            
            // 设置卡片可见性
            if (propertiesElement.TryGetProperty("is_hidden", out var isHiddenElement))
            {
                // GetBoolean throws for anything other than true or false, which aborts the
                // import.
                newCard.is_hidden = isHiddenElement.GetBoolean();
            }
            
            // 将卡片添加到父卡片或表单中
            if (parentCardId.HasValue)
            {
                // Nested cards and a root imported under a target card join the parent's mixed
                // list of cards and questions, and that call saves immediately.
                await AddItemToCardInternalAsync(context, parentCardId.Value, newCard);
            }
            else
            {
                // A form-level root is only added here, not saved. The first child save or the
                // final save writes it.
                await AddCardToFormInternalAsync(context, form.id, newCard);
            }

            // 处理卡片的子元素（可以是子卡片或问题）
            if (cardJson.TryGetProperty("items", out var itemsElement))
            {
                // Items are handled in array order, and each append goes to the current tail, so
                // the linked order matches the JSON order.
                foreach (var itemElement in itemsElement.EnumerateArray())
                {
                    // GetProperty throws KeyNotFoundException when an item has no "type", which
                    // aborts the whole import.
                    var itemType = itemElement.GetProperty("type").GetString();
                    
                    // Items whose type is empty, or neither "card" nor "question", are skipped
                    // without error.
                    if (!string.IsNullOrEmpty(itemType))
                    {
                        if (itemType == "card")
                        {
                            // 递归导入子卡片
                            var (_, childQuestionCount) = await ImportCardAsync(context, form, newCard.id, itemElement, columnDefinitionDict, columnIdToNewQuestionIdMap);
                            // Only the child's question count is used. The child card is already
                            // linked and tracked.
                            questionCount += childQuestionCount;
                        }
                        else if (itemType == "question")
                        {
                            // 导入问题
                            var importedQuestion = await ImportQuestionAsync(context, newCard, itemElement, columnDefinitionDict, columnIdToNewQuestionIdMap);
                            // ImportQuestionAsync returns the question or throws, so in practice
                            // each question item adds one.
                            if (importedQuestion != null)
                            {
                                questionCount++;
                            }
                        }
                    }
                }
            }
            
            // For the outermost call, this is the root card reported in ImportResult.
            return (newCard, questionCount);
        }

        /// <summary>
        /// 导入问题
        /// </summary>
        private async Task<form_question?> ImportQuestionAsync(CubeDbContext context, form_card card, JsonElement questionJson, 
            Dictionary<Guid, column_definition> columnDefinitionDict, Dictionary<Guid, Guid> columnIdToNewQuestionIdMap)
        {
            // 查找对应的列定义
            var propertiesElement = questionJson.GetProperty("properties");
            
            // Both "properties" and "column_definition_id" are required. GetProperty throws when
            // either is missing, and GetString throws when the id is not a string.
            var columnDefinitionIdStr = propertiesElement.GetProperty("column_definition_id").GetString();
            // An empty id string is rejected here. A non-empty but malformed one makes the Guid
            // constructor below throw FormatException.
            if (string.IsNullOrEmpty(columnDefinitionIdStr))
            {
                throw new Exception("JSON中缺少有效的column_definition_id");
            }
            
            // Any valid Guid string passes; whether it names a known definition is checked next.
            var columnDefinitionId = new Guid(columnDefinitionIdStr);
            
            // 查找对应的列定义
            if (!columnDefinitionDict.TryGetValue(columnDefinitionId, out var columnDef))
            {
                // The dictionary holds every column definition in the database, so this fails only
                // for ids not stored at all.
                throw new Exception($"找不到column_definition_id为{columnDefinitionId}的列定义");
            }
            
            // 创建问题项
            var question = new form_question
            {
                id = Guid.NewGuid(),
                card_id = card.id,
                display_name = columnDef.display_name, // 默认使用列定义的显示名称
                table_definition_id = columnDef.table_id,
                table_name = columnDef.table.unique_name, // 默认使用列定义的关联表的唯一名称
                column_definition_id = columnDef.id,
                column_name = columnDef.unique_name, // 默认使用列定义的唯一名称
                data_type = columnDef.data_type,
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

            // 记录列ID到问题ID的映射
            if (question.column_definition_id != Guid.Empty)
            {
                // One column maps to one question. If two imported questions use the same column,
                // the later one wins, and rules then link to it.
                columnIdToNewQuestionIdMap[question.column_definition_id] = question.id;
            }

            // 继承列定义的属性
            if (columnDef.option_set != null)
            {
                // Gives the question the column's option set by default. A JSON array for a
                // List<string> property with the same name replaces it in the loop below.
                question.select_sorted_option_subset = columnDef.option_set;
            }

            // 用JSON中的属性覆盖默认值
            foreach (var property in propertiesElement.EnumerateObject())
            {
                // Names are matched case-sensitively against public properties of form_question.
                // JSON names with no matching writable property are ignored.
                var propertyName = property.Name;
                var propertyValue = property.Value;

                // Skips ids, links, organisational fields and timestamps, so JSON cannot redirect
                // the question to another card, column or form.
                if (ImporterAssignedQuestionProperties.Contains(propertyName))
                    continue;

                // 使用反射获取属性
                var type = question.GetType();
                // Type.GetProperty(string) finds public instance or static properties by exact
                // name only.
                var propertyInfo = type.GetProperty(propertyName);
                
                // JSON null and object values match no branch below and leave the property
                // unchanged.
                if (propertyInfo != null && propertyInfo.CanWrite)
                {
                    // 根据类型设置属性值
                    if (propertyValue.ValueKind == JsonValueKind.String)
                    {
                        // A null JSON string is not a String kind, so strValue is null only
                        // through GetString's own contract.
                        var strValue = propertyValue.GetString();
                        // 检查是否为Guid类型
                        if (propertyInfo.PropertyType == typeof(Guid) || propertyInfo.PropertyType == typeof(Guid?))
                        {
                            // A Guid string that does not parse is ignored and the default stays.
                            if (Guid.TryParse(strValue, out Guid guidValue))
                            {
                                propertyInfo.SetValue(question, guidValue);
                            }
                        }
                        else
                        {
                            // The string is assigned to any non-Guid property as is. For a
                            // property that is not a string, SetValue throws and the import is
                            // rolled back.
                            propertyInfo.SetValue(question, strValue);
                        }
                    }
                    else if (propertyValue.ValueKind == JsonValueKind.Number)
                    {
                        // 检查目标类型，进行适当的转换
                        if (propertyInfo.PropertyType == typeof(int) || propertyInfo.PropertyType == typeof(int?))
                        {
                            // GetInt32 throws for fractional or out-of-range numbers such as 1.5
                            // or 3000000000.
                            propertyInfo.SetValue(question, propertyValue.GetInt32());
                        }
                        else if (propertyInfo.PropertyType == typeof(short) || propertyInfo.PropertyType == typeof(short?))
                        {
                            // The cast is unchecked, so 70000 becomes 4464 (70000 minus 65536)
                            // instead of failing.
                            propertyInfo.SetValue(question, (short)propertyValue.GetInt32());
                        }
                        else if (propertyInfo.PropertyType == typeof(double) || propertyInfo.PropertyType == typeof(double?))
                        {
                            // Numeric targets other than int, short, double and decimal, such as
                            // long or float, are left unchanged.
                            propertyInfo.SetValue(question, propertyValue.GetDouble());
                        }
                        else if (propertyInfo.PropertyType == typeof(decimal) || propertyInfo.PropertyType == typeof(decimal?))
                        {
                            propertyInfo.SetValue(question, propertyValue.GetDecimal());
                        }
                    }
                    else if (propertyValue.ValueKind == JsonValueKind.True || propertyValue.ValueKind == JsonValueKind.False)
                    {
                        // The target must be a bool or bool?; any other property type makes
                        // SetValue throw.
                        propertyInfo.SetValue(question, propertyValue.GetBoolean());
                    }
                    else if (propertyValue.ValueKind == JsonValueKind.Array)
                    {
                        // 处理数组类型，例如 select_sorted_option_subset
                        if (propertyInfo.PropertyType.IsGenericType && 
                            propertyInfo.PropertyType.GetGenericTypeDefinition() == typeof(List<>) &&
                            propertyInfo.PropertyType.GetGenericArguments()[0] == typeof(string))
                        {
                            // Only List<string> properties accept arrays. For example ["a", "", 3,
                            // "b"] becomes ["a", "b"] because empty strings and non-strings are
                            // dropped.
                            var stringList = new List<string>();
                            foreach (var arrayItem in propertyValue.EnumerateArray())
                            {
                                if (arrayItem.ValueKind == JsonValueKind.String)
                                {
                                    var itemValue = arrayItem.GetString();
                                    if (!string.IsNullOrEmpty(itemValue))
                                    {
                                        stringList.Add(itemValue);
                                    }
                                }
                            }
                            // The list replaces the property value entirely; it is not merged with
                            // the inherited option set.
                            propertyInfo.SetValue(question, stringList);
                        }
                    }
                }
            }

            // 将问题添加到卡片中
            await AddItemToCardInternalAsync(context, card.id, question);

            // Returned after it has been linked and saved, so the next sibling sees it as the
            // tail.
            return question;
        }

        /// <summary>
        /// 将卡片添加到表单的最底部
        /// </summary>
        private async Task AddCardToFormInternalAsync(CubeDbContext context, Guid formId, form_card card)
        {
            // The tail of the form's top-level list is the card with no parent and no next. If
            // several match, the first row the query returns is used.
            var lastCard = await context.form_card
                .Where(c => c.form_id == formId && c.parent_id == null && c.next_uid == null)
                .FirstOrDefaultAsync();
            
            if (lastCard != null)
            {
                // Links both ways: the new card points back to the old tail, and the old tail
                // points forward to it.
                card.pre_uid = lastCard.id;
                lastCard.next_uid = card.id;
                // Update marks the old tail modified so its new next_uid is written with the next
                // save.
                context.form_card.Update(lastCard);
            }
            
            // No save here. The caller's next SaveChangesAsync writes the new card and the old
            // tail together.
            context.form_card.Add(card);
        }

        /// <summary>
        /// 将卡片或问题添加到指定卡片的最底部
        /// </summary>
        private async Task AddItemToCardInternalAsync(CubeDbContext context, Guid parentCardId, object item)
        {
            // The tail is the newest child, whether card or question, because both kinds share one
            // sibling list.
            var lastItem = await FindLastItemInCardAsync(context, parentCardId);
            
            if (lastItem != null)
            {
                // Example: with child A already present, adding B sets B.pre_uid to A.id and
                // A.next_uid to B.id. For the first child, both links stay null.
                SetPreUid(item, GetItemId(lastItem));
                SetNextUid(context, lastItem, GetItemId(item));
            }
            
            // 设置父卡片ID
            if (item is form_card card)
            {
                // Overwrites any parent set by the caller, so the link always matches the card the
                // item was appended to.
                card.parent_id = parentCardId;
                context.form_card.Add(card);
            }
            else if (item is form_question question)
            {
                question.card_id = parentCardId;
                // Add is called after the links are set, so the new row is inserted with its
                // pre_uid already filled.
                context.form_question.Add(question);
            }

            // 在导入事务内保存，下一个子项才能查到它作为链表末尾
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Returns the child card or question of the given card that has no next_uid. When both
        /// tables have one, the later created_at wins, and on a tie the question is returned
        /// because the comparison is strict.
        /// </summary>
        private async Task<object?> FindLastItemInCardAsync(CubeDbContext context, Guid cardId)
        {
            // Ordering by created_at picks the newest when more than one child card has no
            // next_uid.
            var lastCard = await context.form_card
                .Where(c => c.parent_id == cardId && c.next_uid == null)
                .OrderByDescending(c => c.created_at)
                .FirstOrDefaultAsync();
                
            var lastQuestion = await context.form_question
                .Where(q => q.card_id == cardId && q.next_uid == null)
                .OrderByDescending(q => q.created_at)
                .FirstOrDefaultAsync();

            // Null means the card has no children, so the new item becomes the head of the list.
            if (lastCard == null && lastQuestion == null)
                return null;
                
            if (lastCard == null)
                return lastQuestion;
                
            if (lastQuestion == null)
                return lastCard;
                
            return lastCard.created_at > lastQuestion.created_at ? lastCard : lastQuestion;
        }

        /// <summary>
        /// Reads the id of a card or question. Other types throw ArgumentException, so only these
        /// two may enter the sibling list.
        /// </summary>
        private static Guid GetItemId(object item)
        {
            if (item is form_card card) return card.id;
            if (item is form_question question) return question.id;
            throw new ArgumentException("Unsupported item type");
        }

        /// <summary>
        /// Sets the back link without touching the change tracker, because the item is added to the
        /// context afterwards.
        /// </summary>
        private static void SetPreUid(object item, Guid? preUid)
        {
            if (item is form_card card)
            {
                card.pre_uid = preUid;
            }
            else if (item is form_question question)
            {
                question.pre_uid = preUid;
            }
        }

        /// <summary>
        /// Sets the forward link on an existing tail and calls Update so the change is saved. Items
        /// of other types are ignored.
        /// </summary>
        private static void SetNextUid(CubeDbContext context, object item, Guid? nextUid)
        {
            if (item is form_card card)
            {
                card.next_uid = nextUid;
                context.form_card.Update(card);
            }
            else if (item is form_question question)
            {
                question.next_uid = nextUid;
                context.form_question.Update(question);
            }
        }

        /// <summary>
        /// 导入规则
        /// </summary>
        private async Task<int> ImportRulesAsync(CubeDbContext context, form_form form, JsonElement rulesJson, Dictionary<Guid, Guid> columnIdToNewQuestionIdMap)
        {
            // Counts only rules actually added; skipped or failed rules are logged and left out.
            int importedRuleCount = 0;
            
            foreach (var ruleJson in rulesJson.EnumerateArray())
            {
                // The handler covers one rule at a time, so a malformed rule is skipped without
                // affecting the import.
                try
                {
                    // 解析发布和订阅的列ID
                    var publishColumnIds = new List<Guid>();
                    if (ruleJson.TryGetProperty("publish_column_ids", out var pubElement) && pubElement.ValueKind == JsonValueKind.Array)
                    {
                        // GetGuid throws for any entry that is not a Guid string, so the whole
                        // rule is skipped through the catch below.
                        publishColumnIds.AddRange(pubElement.EnumerateArray().Select(idElement => idElement.GetGuid()));
                    }

                    var subscribeColumnIds = new List<Guid>();
                    // A missing or non-array list is treated as empty, and an empty list needs no
                    // mapping.
                    if (ruleJson.TryGetProperty("subscribe_column_ids", out var subElement) && subElement.ValueKind == JsonValueKind.Array)
                    {
                        subscribeColumnIds.AddRange(subElement.EnumerateArray().Select(idElement => idElement.GetGuid()));
                    }

                    // 使用映射将旧的列ID转换为新卡片中的问题ID
                    var newPublishQuestionIds = publishColumnIds.Select(cid => columnIdToNewQuestionIdMap.GetValueOrDefault(cid)).Where(qid => qid != Guid.Empty).ToList();
                    var newSubscribeQuestionIds = subscribeColumnIds.Select(cid => columnIdToNewQuestionIdMap.GetValueOrDefault(cid)).Where(qid => qid != Guid.Empty).ToList();

                    // 如果有任何关联的列未能找到对应的问题，则跳过此规则导入，防止创建不完整的规则
                    if (newPublishQuestionIds.Count != publishColumnIds.Count || newSubscribeQuestionIds.Count != subscribeColumnIds.Count)
                    {
                        _logger.LogWarning(
                            "跳过规则导入，因为某些column ID无法映射到新的question ID。缺失的发布ID: {MissingPub}, 缺失的订阅ID: {MissingSub}",
                            string.Join(", ", publishColumnIds.Where(id => !columnIdToNewQuestionIdMap.ContainsKey(id))),
                            string.Join(", ", subscribeColumnIds.Where(id => !columnIdToNewQuestionIdMap.ContainsKey(id)))
                        );
                        // The skip only logs; it does not count as a failure, so ImportResult
                        // still reports success.
                        continue;
                    }
                    
                    // The rule is tied to the form's form set, not to the form or card.
                    var newRule = new form_linker_rule
                    {
                        id = Guid.NewGuid(),
                        formset_id = form.form_set_id,
                        rule_name = ruleJson.GetProperty("rule_name").GetString() ?? "Imported Rule",
                        action_function = ruleJson.GetProperty("action_function").GetString(),
                        priority = ruleJson.TryGetProperty("priority", out var priority) ? priority.GetInt32() : 0,
                        publish_obj_id = newPublishQuestionIds,
                        subscribe_obj_id = newSubscribeQuestionIds,
                        parameters = ruleJson.TryGetProperty("parameters", out var parameters) ? (parameters.ValueKind == JsonValueKind.String ? parameters.GetString() : parameters.GetRawText()) : null,
                        created_at = DateTime.Now,
                        updated_at = DateTime.Now
                    };

                    // Rules are only tracked here. The caller's SaveChangesAsync inserts them, and
                    // a failure there rolls back the cards and questions too.
                    await context.form_linker_rule.AddAsync(newRule);
                    importedRuleCount++;
                }
                catch (Exception ex)
                {
                    // The exception is logged with the rule left out, and the loop moves on to the
                    // next rule.
                    _logger.LogWarning(ex, "导入单条规则时失败，已跳过。");
                    // 继续导入其他规则
                }
            }
            
            // Nothing is logged when no rule was imported, including when the array was empty.
            if (importedRuleCount > 0)
            {
                _logger.LogInformation("成功导入 {RuleCount} 条规则。", importedRuleCount);
            }
            
            // This count is what the caller puts into ImportedRulesCount and the result message.
            return importedRuleCount;
        }
    }
}
