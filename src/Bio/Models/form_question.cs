/*
 * A question on a card, bound to one column of a table_definition, with names copied from its
 * form, set, project and organisational levels.
 */
namespace Bio.Models;

/// <summary>问题，对应 target 宽表中的一列</summary>
public partial class form_question
{
    public Guid id { get; set; }
    public Guid card_id { get; set; }
    public string display_name { get; set; } = string.Empty;
    /// <summary>
    /// table_definition_id and column_definition_id are plain Guids; CubeDbContext configures no
    /// relationship to the metadata tables.
    /// </summary>
    public Guid table_definition_id { get; set; }
    public string table_name { get; set; } = string.Empty;
    public Guid column_definition_id { get; set; }
    public string? column_name { get; set; }
    /// <summary>
    /// ScoreScriptHandler compares this with "选择", "数值" and "文本" to decide how it unwraps publisher
    /// answers and converts results.
    /// </summary>
    public string? data_type { get; set; }
    public bool is_tip_label { get; set; }
    public List<string>? select_sorted_option_subset { get; set; }
    /// <summary>
    /// If this is false and data_type is "选择", ScoreScriptHandler passes a stored one-item answer
    /// list on as a plain string.
    /// </summary>
    public bool select_is_multiple_choice { get; set; }
    public string? image_hotspot_url { get; set; }
    public string? image_hotspots { get; set; }
    /// <summary>
    /// AnswerHandler orders a card's questions by sort_index when it collects them.
    /// </summary>
    public int? sort_index { get; set; }
    public Guid form_id { get; set; }
    public string? form_name { get; set; }
    public Guid form_set_id { get; set; }
    public string? form_set_name { get; set; }
    public Guid? project_id { get; set; }
    public string? project_name { get; set; }
    public Guid? ward_id { get; set; }
    public string? ward_name { get; set; }
    public Guid? department_id { get; set; }
    public string? department_name { get; set; }
    public Guid? hospital_id { get; set; }
    public string? hospital_name { get; set; }
    public Guid? pre_uid { get; set; }
    public Guid? next_uid { get; set; }
    public DateTime? created_at { get; set; }
    public DateTime? updated_at { get; set; }

    public virtual form_card? card { get; set; }
}
