/*
 * Validates a formset structure template and imports it into the database through EF Core.
 * ValidateImportFileAsync checks the metadata, the file type, the formset section and the source
 * id, then looks up the formset row without writing anything. ImportAsync does the work inside one
 * transaction. It adds any missing hospital, department, ward and project rows, adds the formset
 * row if it is absent, and saves. It then deletes the formset's rules, questions, cards and forms
 * with raw SQL, clears the change tracker, and adds the new forms, cards, questions and rules from
 * the template. All template properties are copied onto entities by reflection, and every progress
 * or skip message is recorded as a warning on the returned result.
 */
using Bio.Core.Models;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Bio.Core.Services
{
    public class FormsetStructureImportService : IFormsetStructureImportService
    {
        /// <summary>
        /// The one context used by every method, so the raw SQL deletes and both SaveChanges calls
        /// all run inside the transaction that ImportAsync opens on it.
        /// </summary>
        private readonly CubeDbContext _context;

        public FormsetStructureImportService(CubeDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Only reads the database and never writes to it. Problems are collected rather than
        /// thrown, so one call can report several errors at once, and a missing formset row is only
        /// a warning.
        /// </summary>
        public async Task<ImportValidationResult> ValidateImportFileAsync(FormsetStructureTemplateFile template)
        {
            var result = new ImportValidationResult();

            if (template == null)
            {
                result.AddError("模板文件不能为空。");
                return result;
            }

            // 1. 验证元数据
            if (template.Metadata == null)
            {
                result.AddError("元数据不能为空。");
            }
            else if (template.Metadata.FileType != "FormsetPackage")
            {
                // The comparison is exact and case-sensitive, so "formsetpackage" is rejected.
                result.AddError($"不支持的文件类型: {template.Metadata.FileType}。只支持 'FormsetPackage'。");
            }

            // 2. 验证核心数据
            if (template.Formset == null)
            {
                result.AddError("表单集数据不能为空。");
            }

            // 3. 验证元数据中的源ID
            if (template.Metadata?.Source?.FormsetId == null || template.Metadata.Source.FormsetId == Guid.Empty)
            {
                result.AddError("模板源信息中的 FormsetId 无效。");
                // Errors already added for the metadata or formset checks stay in the result
                // returned here.
                return result; // 如果ID无效，无需进行数据库查询
            }

            // 4. 验证与当前环境的兼容性 (检查 form_form_set 记录是否存在)
            var formsetId = template.Metadata.Source.FormsetId;
            var formsetExists = await _context.form_form_set.AnyAsync(fs => fs.id == formsetId);

            if (!formsetExists)
            {
                // Warns without failing, because ImportAsync creates the formset row when it is
                // absent.
                result.AddWarning($"ID为 {formsetId} 的表单集在数据库中不存在，导入时将创建。");
            }

            return result;
        }

        /// <summary>
        /// Properties are applied first, and then id and form_set_id are overwritten. A template
        /// property can therefore never change the key or the owning formset.
        /// </summary>
        private static form_form MapFormTemplateToEntity(FormTemplate template, Guid formsetId)
        {
            var entity = new form_form();
            MapPropertiesToEntity(template.Properties, entity);
            entity.id = template.Id;
            entity.form_set_id = formsetId;
            return entity;
        }

        /// <summary>
        /// parentId is null for a top-level card. As with forms, the ids passed in replace any
        /// same-named keys in the template properties.
        /// </summary>
        private static form_card MapCardTemplateToEntity(CardTemplate template, Guid formsetId, Guid formId, Guid? parentId)
        {
            var entity = new form_card();
            MapPropertiesToEntity(template.Properties, entity);
            entity.id = template.Id;
            entity.form_set_id = formsetId;
            entity.form_id = formId;
            entity.parent_id = parentId;
            return entity;
        }

        /// <summary>
        /// card_id is the id of the enclosing card entity, which the caller supplies.
        /// </summary>
        private static form_question MapQuestionTemplateToEntity(QuestionTemplate template, Guid formsetId, Guid cardId)
        {
            var entity = new form_question();
            MapPropertiesToEntity(template.Properties, entity);
            entity.id = template.Id;
            entity.form_set_id = formsetId;
            entity.card_id = cardId;
            return entity;
        }

        /// <summary>
        /// Here formset_id and the two id lists are set before the properties are mapped. A
        /// matching key in the properties replaces them, and the lists stay empty when no such key
        /// is present. The template's own id is not applied; any id comes only from the properties.
        /// </summary>
        private static form_linker_rule MapRuleTemplateToEntity(RuleTemplate template, Guid formsetId)
        {
            var entity = new form_linker_rule
            {
                formset_id = formsetId,
                publish_obj_id = new List<Guid>(),
                subscribe_obj_id = new List<Guid>()
            };
            MapPropertiesToEntity(template.Properties, entity);
            return entity;
        }

        // --- 辅助方法 ---

        private static bool TryGetBool(object value)
        {
            // Returns true only for a JsonElement whose kind is True. A boxed bool true, a JSON
            // string "true" or any other value all give false.
            if (value is JsonElement jsonElement)
            {
                return jsonElement.ValueKind == JsonValueKind.True;
            }
            return false;
        }

        private static bool TryGetInt(object value, out int result)
        {
            // Succeeds only for a JsonElement holding a whole number within Int32 range. For
            // example, 42 gives true, while 3.5 or 3000000000 give false with result 0.
            if (value is JsonElement jsonElement)
            {
                if (jsonElement.TryGetInt32(out result))
                {
                    return true;
                }
            }
            result = 0;
            return false;
        }

        /// <summary>
        /// Unlike validation, this stops at the first failed precondition and also requires the
        /// Dependencies section. Any exception inside the transaction is turned into an error
        /// message after a rollback, so callers learn of failure through the result rather than an
        /// exception.
        /// </summary>
        public async Task<ImportValidationResult> ImportAsync(FormsetStructureTemplateFile template)
        {
            var result = new ImportValidationResult();

            if (template == null)
            {
                result.AddError("模板文件不能为空。");
                return result;
            }

            if (template.Metadata?.Source?.FormsetId == null || template.Metadata.Source.FormsetId == Guid.Empty)
            {
                result.AddError("模板源信息中的 FormsetId 无效。");
                return result;
            }

            // ValidateImportFileAsync does not check this section, so a template can pass
            // validation and still be rejected here.
            if (template.Dependencies == null)
            {
                result.AddError("模板文件中缺少依赖实体数据。");
                return result;
            }

            var formsetId = template.Metadata.Source.FormsetId;

            // 开启数据库事务
            await using var transaction = await _context.Database.BeginTransactionAsync();
            // The steps must run in this order: dependencies and the formset row are saved first.
            // Raw SQL cleanup then runs directly against the database. The tracker is cleared so
            // that no entity from the earlier steps is still tracked when the new rows are added.
            // Finally, the new structure is saved in one SaveChanges. If Formset is null and the
            // formset row already exists, the old structure is deleted and nothing replaces it.
            try
            {
                // 0. 导入依赖实体（确保引用主键存在）
                await ImportDependencyEntitiesAsync(template.Dependencies, result);

                // 1. 导入表单集主实体
                await ImportFormsetEntityAsync(template.Formset, formsetId, result);
                // Persists the dependency and formset rows inside the transaction before the
                // tracker is cleared, so clearing it afterwards does not drop them.
                await _context.SaveChangesAsync();

                // 2. 清理现有数据
                await CleanExistingFormDataAsync(formsetId, result);

                // 2.5 分离之前清理时误被追踪的实体
                _context.ChangeTracker.Clear();

                // 3. 导入表单结构数据
                await ImportFormDataAsync(template.Formset, formsetId, result);

                // 4. 提交事务
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                // Success is reported through the same warning list as the progress messages.
                result.AddWarning("表单集导入完成。");
            }
            catch (Exception ex)
            {
                // Undoes every insert and delete made so far, including rows saved by the first
                // SaveChanges.
                await transaction.RollbackAsync();
                result.AddError($"导入表单集失败: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// 导入依赖实体，已存在的记录跳过。
        /// </summary>
        private async Task ImportDependencyEntitiesAsync(FormsetDependencies dependencies, ImportValidationResult result)
        {
            // 按依赖顺序（先基础，后复杂）导入实体

            // 1. 导入医院
            if (dependencies.Hospital != null)
            {
                // Existence is checked by id only. An existing row is left untouched even if the
                // template's properties differ. New entities are only added to the context here
                // and are written by the SaveChanges in ImportAsync.
                var exists = await _context.sys_hospital.AnyAsync(h => h.id == dependencies.Hospital.Id);
                if (!exists)
                {
                    var entity = new sys_hospital();
                    MapPropertiesToEntity(dependencies.Hospital.Properties, entity);
                    entity.id = dependencies.Hospital.Id;
                    _context.sys_hospital.Add(entity);
                    result.AddWarning($"已插入医院记录: {entity.name} (ID: {entity.id})");
                }
                else
                {
                    // The indexer throws if the "name" key is absent, and that ends the whole
                    // import through ImportAsync's catch.
                    result.AddWarning($"医院记录已存在: {dependencies.Hospital.Properties["name"]} (ID: {dependencies.Hospital.Id})，跳过插入。");
                }
            }

            // 2. 导入科室
            if (dependencies.Department != null)
            {
                var exists = await _context.sys_department.AnyAsync(d => d.id == dependencies.Department.Id);
                if (!exists)
                {
                    var entity = new sys_department();
                    MapPropertiesToEntity(dependencies.Department.Properties, entity);
                    entity.id = dependencies.Department.Id;
                    _context.sys_department.Add(entity);
                    result.AddWarning($"已插入科室记录: {entity.name} (ID: {entity.id})");
                }
                else
                {
                    result.AddWarning($"科室记录已存在: {dependencies.Department.Properties["name"]} (ID: {dependencies.Department.Id})，跳过插入。");
                }
            }

            // 3. 导入病区
            if (dependencies.Ward != null)
            {
                var exists = await _context.sys_ward.AnyAsync(w => w.id == dependencies.Ward.Id);
                if (!exists)
                {
                    var entity = new sys_ward();
                    MapPropertiesToEntity(dependencies.Ward.Properties, entity);
                    entity.id = dependencies.Ward.Id;
                    _context.sys_ward.Add(entity);
                    result.AddWarning($"已插入病区记录: {entity.name} (ID: {entity.id})");
                }
                else
                {
                    result.AddWarning($"病区记录已存在: {dependencies.Ward.Properties["name"]} (ID: {dependencies.Ward.Id})，跳过插入。");
                }
            }

            // 4. 导入项目
            if (dependencies.Project != null)
            {
                var exists = await _context.form_project.AnyAsync(p => p.id == dependencies.Project.Id);
                if (!exists)
                {
                    var entity = new form_project();
                    MapPropertiesToEntity(dependencies.Project.Properties, entity);
                    entity.id = dependencies.Project.Id;
                    _context.form_project.Add(entity);
                    result.AddWarning($"已插入项目记录: {entity.name} (ID: {entity.id})");
                }
                else
                {
                    result.AddWarning($"项目记录已存在: {dependencies.Project.Properties["name"]} (ID: {dependencies.Project.Id})，跳过插入。");
                }
            }
        }

        /// <summary>
        /// 将源字典中的属性映射到目标实体。
        /// </summary>
        private static void MapPropertiesToEntity(Dictionary<string, object> properties, object entity)
        {
            // A null dictionary or entity leaves the entity unchanged.
            if (properties == null || entity == null)
            {
                return;
            }

            var entityType = entity.GetType();

            foreach (var prop in properties)
            {
                // 查找目标实体上的对应属性
                var propertyInfo = entityType.GetProperty(prop.Key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);

                if (propertyInfo != null && propertyInfo.CanWrite)
                {
                    try
                    {
                        var value = prop.Value;
                        // A JSON null arrives as a JsonElement, not as a C# null, so it is not
                        // skipped here. It goes through the type switch below instead.
                        if (value == null) continue; // 忽略空值，让实体使用默认值

                        // 处理 List<Guid> 类型
                        if (propertyInfo.PropertyType == typeof(List<Guid>) && value is JsonElement jsonElementForList
                            && jsonElementForList.ValueKind == JsonValueKind.Array)
                        {
                            // A JSON array such as ["a1b2…"] is deserialized from its raw text
                            // into a real list. Convert.ChangeType below then returns the list
                            // unchanged, because its type already matches.
                            value = JsonSerializer.Deserialize<List<Guid>>(jsonElementForList.GetRawText());
                        }
                        else if (propertyInfo.PropertyType == typeof(List<string>) && value is JsonElement jsonElementForStringList
                            && jsonElementForStringList.ValueKind == JsonValueKind.Array)
                        {
                            value = JsonSerializer.Deserialize<List<string>>(jsonElementForStringList.GetRawText());
                        }
                        // 处理 JsonElement 类型
                        else if (value is JsonElement jsonElement)
                        {
                            // JsonElement 的值需要根据目标属性类型来获取
                            switch (propertyInfo.PropertyType)
                            {
                                case Type t when t == typeof(Guid) || t == typeof(Guid?):
                                    // An unparsable string gives Guid.Empty instead of leaving the
                                    // property alone. A non-string JSON value throws, and the
                                    // catch below then skips the property.
                                    value = jsonElement.TryGetGuid(out var guidValue) ? guidValue : default(Guid);
                                    break;
                                case Type t when t == typeof(DateTime) || t == typeof(DateTime?):
                                    // An unparsable date gives DateTime.MinValue.
                                    value = jsonElement.TryGetDateTime(out var dtValue) ? dtValue : default(DateTime);
                                    break;
                                case Type t when t == typeof(string):
                                    // A JSON null yields null here and is then skipped, so the
                                    // property keeps its default. A JSON number throws and is
                                    // skipped.
                                    value = jsonElement.GetString();
                                    break;
                                case Type t when t == typeof(int) || t == typeof(int?):
                                    // A number that does not fit, such as 2.5, is stored as 0
                                    // rather than skipped.
                                    value = jsonElement.TryGetInt32(out var intValue) ? intValue : 0;
                                    break;
                                case Type t when t == typeof(short) || t == typeof(short?):
                                    value = jsonElement.TryGetInt16(out var shortValue) ? shortValue : (short)0;
                                    break;
                                case Type t when t == typeof(bool) || t == typeof(bool?):
                                    // Throws for anything but JSON true or false, which leaves the
                                    // property unset.
                                    value = jsonElement.GetBoolean();
                                    break;
                                default:
                                    // 对于其他类型，尝试通用转换
                                    var stringValue = jsonElement.ToString();
                                    // An empty text value leaves the property at its default.
                                    if(string.IsNullOrEmpty(stringValue)) continue;
                                    // Converts using the invariant culture, so "12.5" becomes 12.5
                                    // for a decimal property whatever the server's locale.
                                    value = Convert.ChangeType(stringValue, Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
                                    break;
                            }
                        }

                        if (value != null)
                        {
                            // 进行安全的类型转换
                            var underlyingType = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;
                            // The target is the underlying type, so a Nullable property such as
                            // int? receives a plain int. Values that were not JsonElement, such as
                            // a boxed long going into an int property, are converted only at this
                            // point.
                            var convertedValue = Convert.ChangeType(value, underlyingType);
                            propertyInfo.SetValue(entity, convertedValue, null);
                        }
                    }
                    catch (Exception)
                    {
                        // 跳过无法设置的属性，不让整个导入失败
                    }
                }
            }
        }

        /// <summary>
        /// 导入表单集主实体，如果已存在则跳过。
        /// </summary>
        private async Task ImportFormsetEntityAsync(FormsetTemplate formsetTemplate, Guid formsetId, ImportValidationResult result)
        {
            // An existing formset row is kept as it is. Its columns are not updated from the
            // template.
            var formsetExists = await _context.form_form_set.AnyAsync(fs => fs.id == formsetId);
            if (!formsetExists)
            {
                var formsetEntity = CreateFormsetEntity(formsetTemplate, formsetId);
                _context.form_form_set.Add(formsetEntity);
                result.AddWarning($"已插入表单集记录: {formsetEntity.name} (ID: {formsetId})");
            }
            else
            {
                // When the row exists, CreateFormsetEntity is never called, so a null formset
                // template does not fail at this step.
                result.AddWarning($"表单集记录已存在: (ID: {formsetId})");
            }
        }

        /// <summary>
        /// 清理指定表单集下所有已存在的表单数据。
        /// </summary>
        private async Task CleanExistingFormDataAsync(Guid formsetId, ImportValidationResult result)
        {
            // Each {0} is sent as a database parameter. The deletes take effect immediately,
            // bypassing the change tracker, but remain inside the open transaction. Rules go
            // first, then questions, cards and forms, so every child table is emptied before the
            // table it refers to.
            var deletedRules = await _context.Database.ExecuteSqlRawAsync("DELETE FROM \"form\".\"form_linker_rule\" WHERE formset_id = {0}", formsetId);
            result.AddWarning($"已删除 {deletedRules} 条规则记录");

            var deletedQuestions = await _context.Database.ExecuteSqlRawAsync("DELETE FROM \"form\".\"form_question\" WHERE form_set_id = {0}", formsetId);
            result.AddWarning($"已删除 {deletedQuestions} 条问题记录");

            var deletedCards = await _context.Database.ExecuteSqlRawAsync("DELETE FROM \"form\".\"form_card\" WHERE form_set_id = {0}", formsetId);
            result.AddWarning($"已删除 {deletedCards} 条卡片记录");

            var deletedForms = await _context.Database.ExecuteSqlRawAsync("DELETE FROM \"form\".\"form_form\" WHERE form_set_id = {0}", formsetId);
            result.AddWarning($"已删除 {deletedForms} 条表单记录");
        }

        /// <summary>
        /// 将表单集模板下的具体表单、卡片、问题和规则数据批量导入数据库。
        /// </summary>
        private async Task ImportFormDataAsync(FormsetTemplate formsetTemplate, Guid formsetId, ImportValidationResult result)
        {
            // Returns quietly, and because cleanup has already run, the formset is left with no
            // forms.
            if (formsetTemplate == null)
            {
                return;
            }

            // 3.1 批量插入表单
            var formEntities = new Dictionary<Guid, form_form>();
            // A repeated form Id makes Dictionary.Add throw, which rolls back the whole import. A
            // null Forms or Rules list also throws and is handled the same way.
            foreach (var formTemplate in formsetTemplate.Forms)
            {
                var formEntity = MapFormTemplateToEntity(formTemplate, formsetId);
                _context.form_form.Add(formEntity);
                formEntities.Add(formEntity.id, formEntity);
            }
            result.AddWarning($"已插入 {formEntities.Count} 条表单记录");

            // 3.2 分层批量插入卡片和问题
            int cardCount = 0;
            int questionCount = 0;
            foreach (var formTemplate in formsetTemplate.Forms)
            {
                // Always found, since every form in the list was added to the dictionary in the
                // loop above.
                if (formEntities.TryGetValue(formTemplate.Id, out var formEntity))
                {
                    var (c, q) = await ImportFormItemsRecursiveAsync(formTemplate.Items, formEntity, null);
                    cardCount += c;
                    questionCount += q;
                }
            }
            result.AddWarning($"已插入 {cardCount} 条卡片记录");
            result.AddWarning($"已插入 {questionCount} 条问题记录");

            // 3.3 批量插入规则
            int ruleCount = 0;
            foreach (var ruleTemplate in formsetTemplate.Rules)
            {
                // Rules are added without reference to forms or cards. Their links come only from
                // the lists in their own properties.
                var ruleEntity = MapRuleTemplateToEntity(ruleTemplate, formsetId);
                _context.form_linker_rule.Add(ruleEntity);
                ruleCount++;
            }
            result.AddWarning($"已插入 {ruleCount} 条规则记录");
        }

        /// <summary>
        /// 递归地导入表单项（卡片和问题）。
        /// </summary>
        private async Task<(int cardCount, int questionCount)> ImportFormItemsRecursiveAsync(
            List<ItemTemplate> items, form_form formEntity, form_card? parentCardEntity)
        {
            // Walks the items depth-first and returns card and question totals that include all
            // nested levels. For example, Card A holding Question q1 and Card B, with B holding
            // Question q2, returns (2, 2). A gets parent_id null, B gets parent_id A, q1 gets
            // card_id A and q2 gets card_id B.
            int cardCount = 0;
            int questionCount = 0;

            foreach (var item in items)
            {
                if (item is CardTemplate cardTemplate)
                {
                    // The card is built from the form entity's form_set_id and id, so nested cards
                    // share the owning form's keys.
                    var cardEntity = MapCardTemplateToEntity(cardTemplate, formEntity.form_set_id, formEntity.id, parentCardEntity?.id);
                    _context.form_card.Add(cardEntity);
                    cardCount++;

                    // 递归处理子项
                    if (cardTemplate.Items.Count > 0)
                    {
                        var (childCardCount, childQuestionCount) = await ImportFormItemsRecursiveAsync(cardTemplate.Items, formEntity, cardEntity);
                        cardCount += childCardCount;
                        questionCount += childQuestionCount;
                    }
                }
                else if (item is QuestionTemplate questionTemplate)
                {
                    // A question placed directly at form level has no card to belong to. The
                    // exception rolls back the entire import. Items that are neither cards nor
                    // questions are passed over without a message.
                    if (parentCardEntity == null)
                    {
                        throw new InvalidOperationException($"问题 (ID: {questionTemplate.Id}) 必须属于一张卡片，但未找到其父卡片。");
                    }
                    var questionEntity = MapQuestionTemplateToEntity(questionTemplate, formEntity.form_set_id, parentCardEntity.id);
                    _context.form_question.Add(questionEntity);
                    questionCount++;
                }
            }
            return (cardCount, questionCount);
        }

        /// <summary>
        /// 根据模板创建表单集实体
        /// </summary>
        private form_form_set CreateFormsetEntity(FormsetTemplate formsetTemplate, Guid formsetId)
        {
            // Reached only when the formset row is missing. A null template or property bag then
            // fails the import through ImportAsync's catch.
            if (formsetTemplate?.Properties == null)
                throw new ArgumentException("表单集模板或属性不能为空");

            // Both timestamps use local time.
            var entity = new form_form_set
            {
                id = formsetId,
                created_at = DateTime.Now,
                updated_at = DateTime.Now
            };

            // Only the keys read below are used; any other property in the template is ignored.
            // Text fields use ToString, so a JsonElement string gives its text and a JSON null
            // gives an empty string.
            var props = formsetTemplate.Properties;

            // 基本属性
            if (props.TryGetValue("name", out var name))
                entity.name = name?.ToString() ?? string.Empty;

            if (props.TryGetValue("description", out var description))
                entity.description = description?.ToString();

            if (props.TryGetValue("type", out var type))
                entity.type = type?.ToString();


            // 项目相关
            if (props.TryGetValue("project_id", out var projectId) &&
                projectId is JsonElement projIdElement && projIdElement.TryGetGuid(out var projGuid))
                entity.project_id = projGuid;

            // Each id is set only when the value is a JsonElement holding a parsable Guid string.
            // Otherwise the id keeps the entity's default, while its name may still be set.
            if (props.TryGetValue("project_name", out var projectName))
                entity.project_name = projectName?.ToString() ?? string.Empty;

            // 病区相关
            if (props.TryGetValue("ward_id", out var wardId) &&
                wardId is JsonElement wardIdElement && wardIdElement.TryGetGuid(out var wardGuid))
                entity.ward_id = wardGuid;

            if (props.TryGetValue("ward_name", out var wardName))
                entity.ward_name = wardName?.ToString() ?? string.Empty;

            // 科室相关
            if (props.TryGetValue("department_id", out var deptId) &&
                deptId is JsonElement deptIdElement && deptIdElement.TryGetGuid(out var deptGuid))
                entity.department_id = deptGuid;

            if (props.TryGetValue("department_name", out var deptName))
                entity.department_name = deptName?.ToString() ?? string.Empty;

            // 医院相关
            if (props.TryGetValue("hospital_id", out var hospId) &&
                hospId is JsonElement hospIdElement && hospIdElement.TryGetGuid(out var hospGuid))
                entity.hospital_id = hospGuid;

            if (props.TryGetValue("hospital_name", out var hospName))
                entity.hospital_name = hospName?.ToString() ?? string.Empty;

            // The entity is returned untracked; the caller adds it to the context.
            return entity;
        }
    }
}
