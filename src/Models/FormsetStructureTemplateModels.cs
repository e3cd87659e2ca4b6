/*
 * Defines the JSON shapes of a form set structure template for System.Text.Json. A root file holds
 * metadata, the form set tree and the dependencies it needs. Forms hold items that are cards or
 * questions, told apart by a "type" discriminator, and cards nest items to any depth. Entity
 * fields travel as property-name dictionaries rather than typed members.
 */
using System.Text.Json.Serialization;

namespace Bio.Core.Models
{
    /// <summary>表单集结构模板文件（导出与导入的根对象）。</summary>
    public class FormsetStructureTemplateFile
    {
        /// <summary>
        /// All three sections are nullable, so a file missing one deserializes with null there.
        /// </summary>
        public TemplateMetadata? Metadata { get; set; }
        public FormsetTemplate? Formset { get; set; }
        public FormsetDependencies? Dependencies { get; set; }
    }

    /// <summary>模板元数据；导入只接受 FileType 为 "FormsetPackage" 的文件。</summary>
    public class TemplateMetadata
    {
        /// <summary>
        /// String members default to empty rather than null when absent from the JSON.
        /// </summary>
        public string FileType { get; set; } = string.Empty;
        public string FileVersion { get; set; } = string.Empty;
        public DateTime ExportTime { get; set; }
        public string Exporter { get; set; } = string.Empty;
        public TemplateSourceInfo? Source { get; set; }
    }

    /// <summary>模板来源；导入时沿用 FormsetId 作为目标表单集的 ID。</summary>
    public class TemplateSourceInfo
    {
        public Guid FormsetId { get; set; }
        public string FormsetName { get; set; } = string.Empty;
    }

    /// <summary>表单集：属性（按实体属性名）、表单与联动规则。</summary>
    public class FormsetTemplate
    {
        /// <summary>
        /// Values typed as object come back from System.Text.Json as JsonElement, not the original
        /// CLR types, so readers must convert them.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; } = new();
        public List<FormTemplate> Forms { get; set; } = new();
        public List<RuleTemplate> Rules { get; set; } = new();
    }

    /// <summary>表单及其根卡片。</summary>
    public class FormTemplate
    {
        public Guid Id { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new();
        public List<ItemTemplate> Items { get; set; } = new();
    }

    /// <summary>卡片或问题；JSON 中的 "type" 标明是哪一种，读回时仍是 CardTemplate 或 QuestionTemplate。</summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(CardTemplate), "card")]
    [JsonDerivedType(typeof(QuestionTemplate), "question")]
    public abstract class ItemTemplate
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Shared by cards and questions; this object-typed dictionary also deserializes as
        /// JsonElement values.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; } = new();
    }

    /// <summary>卡片及其下的问题和子卡片。</summary>
    public class CardTemplate : ItemTemplate
    {
        /// <summary>
        /// Items may again be cards, so the tree has no fixed depth.
        /// </summary>
        public List<ItemTemplate> Items { get; set; } = new();
    }

    /// <summary>问题。</summary>
    public class QuestionTemplate : ItemTemplate
    {
    }

    /// <summary>联动规则；规则 ID 在 Properties 中。</summary>
    public class RuleTemplate
    {
        /// <summary>
        /// Carries only properties; a rule has no typed Id member.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; } = new();
    }

    /// <summary>表单集依赖的医院、科室、病区和项目，导入时缺少的先插入。</summary>
    public class FormsetDependencies
    {
        /// <summary>
        /// Each slot is nullable; an absent dependency deserializes as null.
        /// </summary>
        public HospitalData? Hospital { get; set; }
        public DepartmentData? Department { get; set; }
        public WardData? Ward { get; set; }
        public ProjectData? Project { get; set; }
    }

    /// <summary>医院（与 RegionData 相同的 id + properties 结构）。</summary>
    public class HospitalData : RegionData { }

    /// <summary>科室。</summary>
    public class DepartmentData : RegionData { }

    /// <summary>病区。</summary>
    public class WardData : RegionData { }

    /// <summary>项目。</summary>
    public class ProjectData : RegionData { }

    /// <summary>模板验证与导入的结果：错误表示失败，其余消息（包括完成消息）记为警告。</summary>
    public class ImportValidationResult
    {
        /// <summary>
        /// Get-only lists created once, so messages accumulate over the object's lifetime.
        /// </summary>
        public List<string> Errors { get; } = new();
        public List<string> Warnings { get; } = new();

        public void AddError(string message) => Errors.Add(message);
        public void AddWarning(string message) => Warnings.Add(message);
    }
}
