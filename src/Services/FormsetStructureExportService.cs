/*
 * Exports one formset as a self-contained template file. It loads the formset, its rules, its
 * forms, those forms' cards and those cards' questions. It turns each entity into a name-to-value
 * property dictionary by reflection. It then rebuilds the form → card → question tree from the
 * flat lists, with nested cards placed under their parents. Separate lookups of the formset's
 * hospital, department, ward and project fill the dependencies section. The metadata records the
 * export time and the source formset.
 */
using System.Reflection;
using Bio.Core.Models;
using Bio.Core.Services;
using Bio.Models;
using Microsoft.EntityFrameworkCore;

namespace Bio.Core.Services;

/// <summary>
/// 表单结构导出服务
/// </summary>
public class FormsetStructureExportService : IFormsetStructureExportService
{
    private readonly CubeDbContext _context;

    public FormsetStructureExportService(CubeDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Each query runs only after the previous one has returned, because the card query needs the
    /// form ids and the question query needs the card ids. The grouping dictionaries are built
    /// once, so mapping a form never queries the database again.
    /// </summary>
    public async Task<FormsetStructureTemplateFile> ExportFormsetAsync(Guid formsetId)
    {
        // 1. 查询核心 formset
        var formsetEntity = await _context.form_form_set
            .AsNoTracking()
            .Include(fs => fs.project).ThenInclude(p => p.ward).ThenInclude(w => w.department).ThenInclude(d => d.hospital)
            .FirstOrDefaultAsync(fs => fs.id == formsetId);

        // Callers get null for an unknown id despite the non-nullable return type, so they must
        // check for it.
        if (formsetEntity == null) return null!;

        // 2. 查询所有相关实体
        var rules = await _context.form_linker_rule
            .AsNoTracking()
            .Where(r => r.formset_id == formsetId)
            .ToListAsync();

        // The sort_index ordering is the only explicit ordering here, so forms keep their
        // configured order in the output. The order of cards, questions and rules comes from the
        // database.
        var forms = await _context.form_form
            .AsNoTracking()
            .Where(f => f.form_set_id == formsetId)
            .OrderBy(f => f.sort_index)
            .ToListAsync();

        var formIds = forms.Select(f => f.id).ToList();
        // When the formset has no forms, formIds is empty and the card query, and then the
        // question query, return nothing.
        var allCards = await _context.form_card
            .AsNoTracking()
            .Where(c => formIds.Contains(c.form_id))
            .ToListAsync();

        var cardIds = allCards.Select(c => c.id).ToList();
        var allQuestions = await _context.form_question
            .AsNoTracking()
            .Where(q => cardIds.Contains(q.card_id))
            .ToListAsync();

        // 3. 将子实体按父ID分组，以便快速查找
        var questionsByCardId = allQuestions.GroupBy(q => q.card_id)
                                            .ToDictionary(g => g.Key, g => g.ToList());

        // A form with no cards has no key here; MapForm uses GetValueOrDefault to treat it as
        // having an empty list.
        var cardsByFormId = allCards.GroupBy(c => c.form_id)
                                    .ToDictionary(g => g.Key, g => g.ToList());

        // --- 构建完整的 Properties 字典 ---
        // 动态地从主实体和其关联实体中复制所有相关属性。
        var formsetProperties = CreatePropertiesFromEntity(formsetEntity);

        // 复制关联名称用于UI显示（这些名称用于显示，不是预定义字段）
        var projectEntity = formsetEntity.project;
        // These names are added after reflection and replace any entries with the same keys. The
        // reflection step drops navigation objects such as project because they are classes, so
        // without these lines their names would be lost.
        if (projectEntity != null)
        {
            formsetProperties["project_name"] = projectEntity.name;
        }
        var wardEntity = projectEntity?.ward;
        if (wardEntity != null)
        {
            formsetProperties["ward_name"] = wardEntity.name;
        }
        var departmentEntity = wardEntity?.department;
        if (departmentEntity != null)
        {
            formsetProperties["department_name"] = departmentEntity.name;
        }
        var hospitalEntity = departmentEntity?.hospital;
        if (hospitalEntity != null)
        {
            formsetProperties["hospital_name"] = hospitalEntity.name;
        }

        // --- 组装逻辑 ---
        var templateData = new FormsetTemplate
        {
            Properties = formsetProperties,
            Forms = forms.Select(f => MapForm(f, cardsByFormId, questionsByCardId)).ToList(),
            Rules = rules.Select(MapRule).ToList()
        };

        // Dependencies are looked up by the formset's own hospital_id, department_id, ward_id and
        // project_id. They do not come from the project → ward → department → hospital chain
        // loaded above.
        var dependencies = await BuildDependenciesAsync(formsetEntity);

        return new FormsetStructureTemplateFile
        {
            Metadata = new TemplateMetadata
            {
                FileType = "FormsetPackage",
                FileVersion = "1.0",
                ExportTime = DateTime.Now,
                Exporter = "Cube",
                Source = new TemplateSourceInfo
                {
                    FormsetId = formsetEntity.id,
                    FormsetName = formsetEntity.name
                }
            },
            Formset = templateData,
            Dependencies = dependencies,
        };
    }

    private async Task<FormsetDependencies> BuildDependenciesAsync(form_form_set formsetEntity)
    {
        // An id that matches no row gives a null section in the result rather than an error.
        var hospital = await _context.sys_hospital.AsNoTracking().FirstOrDefaultAsync(h => h.id == formsetEntity.hospital_id);
        var department = await _context.sys_department.AsNoTracking().FirstOrDefaultAsync(d => d.id == formsetEntity.department_id);
        var ward = await _context.sys_ward.AsNoTracking().FirstOrDefaultAsync(w => w.id == formsetEntity.ward_id);
        var project = await _context.form_project.AsNoTracking().FirstOrDefaultAsync(p => p.id == formsetEntity.project_id);

        return new FormsetDependencies
        {
            Hospital = hospital == null ? null : new HospitalData { Id = hospital.id, Properties = CreatePropertiesFromEntity(hospital) },
            Department = department == null ? null : new DepartmentData { Id = department.id, Properties = CreatePropertiesFromEntity(department) },
            Ward = ward == null ? null : new WardData { Id = ward.id, Properties = CreatePropertiesFromEntity(ward) },
            Project = project == null ? null : new ProjectData { Id = project.id, Properties = CreatePropertiesFromEntity(project) },
        };
    }


    /// <summary>
    /// Builds a DTO for every card first, then links each child into its parent's Items. Linking
    /// therefore works whatever order parents and children arrive in.
    /// </summary>
    private FormTemplate MapForm(form_form formEntity, Dictionary<Guid, List<form_card>> cardsByFormId, Dictionary<Guid, List<form_question>> questionsByCardId)
    {
        var cardEntities = cardsByFormId.GetValueOrDefault(formEntity.id, []);

        var cardDtoMap = cardEntities.ToDictionary(c => c.id, c => MapCardOnly(c, questionsByCardId));

        foreach (var cardEntity in cardEntities)
        {
            if (cardEntity.parent_id.HasValue && cardDtoMap.TryGetValue(cardEntity.parent_id.Value, out var parentDto))
            {
                // A child is appended after its parent's questions, so a card's Items list its
                // questions first and then its nested cards.
                parentDto.Items.Add(cardDtoMap[cardEntity.id]);
            }
        }

        // Only cards without a parent_id become roots. A card whose parent_id names a card outside
        // this form is neither nested nor a root, so it is left out of the form.
        var rootCardItems = cardEntities.Where(c => !c.parent_id.HasValue).Select(c => cardDtoMap[c.id]).Cast<ItemTemplate>().ToList();

        var formProperties = CreatePropertiesFromEntity(formEntity);
        // The id moves to the typed Id field, so it is removed from the dictionary to avoid
        // storing it twice. Cards and questions do the same, while rule and formset properties
        // keep their id.
        formProperties.Remove("id");

        return new FormTemplate
        {
            Id = formEntity.id,
            Properties = formProperties,
            Items = rootCardItems
        };
    }

    private CardTemplate MapCardOnly(form_card cardEntity, Dictionary<Guid, List<form_question>> questionsByCardId)
    {
        // A card with no questions gets an empty Items list, which MapForm may later fill with
        // child cards.
        var questionEntities = questionsByCardId.GetValueOrDefault(cardEntity.id, []);
        var cardProperties = CreatePropertiesFromEntity(cardEntity);
        cardProperties.Remove("id");

        return new CardTemplate
        {
            Id = cardEntity.id,
            Properties = cardProperties,
            Items = questionEntities.Select(MapQuestion).Cast<ItemTemplate>().ToList()
        };
    }

    // 其他 Map 方法
    private QuestionTemplate MapQuestion(form_question questionEntity)
    {
        var questionProperties = CreatePropertiesFromEntity(questionEntity);
        questionProperties.Remove("id");

        return new QuestionTemplate
        {
            Id = questionEntity.id,
            Properties = questionProperties
        };
    }

    /// <summary>
    /// Rules carry no separate Id field, so their id stays inside Properties.
    /// </summary>
    private RuleTemplate MapRule(form_linker_rule ruleEntity)
    {
        var ruleProperties = CreatePropertiesFromEntity(ruleEntity);

        return new RuleTemplate
        {
            Properties = ruleProperties
        };
    }

    // --- 辅助方法：通用属性复制 ---
    private Dictionary<string, object> CreatePropertiesFromEntity(object? entity)
    {
        // Null input gives an empty dictionary. This is how missing dependency entities could be
        // passed safely.
        if (entity == null) return [];

        var properties = new Dictionary<string, object>();
        var propertyInfos = entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var prop in propertyInfos)
        {
            // Indexers are skipped because GetValue without index arguments would fail on them.
            if (prop.CanRead && prop.GetIndexParameters().Length == 0)
            {
                var propertyType = prop.PropertyType;

                // 特殊处理：List<Guid> - 永远返回实际列表，避免 PostgreSQL 类型转换问题
                if (propertyType == typeof(List<Guid>))
                {
                    // Example: a null List<Guid> property is written as an empty list, while a
                    // filled list is stored as the same instance.
                    var value = prop.GetValue(entity);
                    // 如果是 null 或空列表，返回一个空的 List<Guid>（避免 PostgreSQL text[] 类型推断）
                    properties[prop.Name] = value ?? new List<Guid>();
                }
                // 特殊处理：List<string> - 永远返回实际列表
                else if (propertyType == typeof(List<string>))
                {
                    var value = prop.GetValue(entity);
                    properties[prop.Name] = value ?? new List<string>();
                }
                // 排除复杂对象和集合（导航属性）
                else if (propertyType.IsClass && propertyType != typeof(string))
                {
                    // This branch drops navigation objects and arrays, because arrays are classes.
                    // A Guid? or int? property is a struct and is not dropped here; it reaches the
                    // final branch and may be stored as null.
                    continue;
                }
                else if (propertyType.IsInterface && propertyType != typeof(string))
                {
                    // Interface-typed properties, such as ICollection navigations, are dropped.
                    continue;
                }
                else if (typeof(System.Collections.IEnumerable).IsAssignableFrom(propertyType) && propertyType != typeof(string))
                {
                    // 其他集合类型（非 List<Guid> 或 List<string>）不存储
                    continue;
                }
                else
                {
                    // 其余属性直接添加
                    var value = prop.GetValue(entity);
                    // Strings and value types end up here, and a null string is stored as a null
                    // value rather than omitted.
                    properties[prop.Name] = value;
                }
            }
        }
        return properties;
    }
}
