/*
 * Plain data carriers for the formset application layer. They cover who created and last updated a
 * sub-card, a consumable configuration with its attribute definitions, selectable property
 * options, and a consumable usage whose chosen values are stored as string pairs.
 */
using System.Text.Json;

namespace Bio.Core.FormSetDC;

public sealed record FormsetSubCardAuditInfo(
    Guid SubCardId,
    DateTime? CreatedAt,
    Guid? CreatedBy,
    string? CreatedByName,
    DateTime? UpdatedAt,
    Guid? UpdatedBy,
    string? UpdatedByName);

public class ConsumableConfigDto
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public List<ConsumableAttributeDefDto> AttributeDefs { get; set; } = new();
    public List<string> AttributeCodes { get; set; } = new();
    public List<string> AttributeNames { get; set; } = new();
    public List<string> AttributeInputTypes { get; set; } = new();
}

public class ConsumableAttributeDefDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The default is the same literal that MultipleKeyQuestionHelper.IsValidKeyQuestion requires
    /// of a key question's data_type.
    /// </summary>
    public string DataType { get; set; } = "选择";
    public string? ParentCode { get; set; }
    public bool IsRequired { get; set; }
    public string? VisibleWhenParentValue { get; set; }
    public string? Unit { get; set; }
    public string? RangeExpression { get; set; }
    public int SortOrder { get; set; }
}

public class PropertyOptionDto
{
    public Guid Id { get; set; }
    public string Value { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public class ConsumableUsageDto
{
    public Guid? Id { get; set; }
    public Guid? CardSubId { get; set; }
    public Guid ConsumableConfigId { get; set; }
    /// <summary>
    /// SortOrder fields here and in the other DTOs are plain integers. Nothing in these classes
    /// sorts by them or checks them for uniqueness.
    /// </summary>
    public int SortOrder { get; set; }
    public Dictionary<string, string> SelectedValues { get; set; } = new();
}
