/*
 * The root of the form structure. A set owns forms, cards, questions and linker rules through the
 * collections below, each mapped by a required foreign key, and optionally points to a project.
 */
namespace Bio.Models;

/// <summary>表单集</summary>
public partial class form_form_set
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;
    public string? description { get; set; }
    public string? type { get; set; }
    /// <summary>
    /// Only project_id has a navigation configured; the ward, department and hospital ids are plain
    /// columns with their names copied beside them.
    /// </summary>
    public Guid? project_id { get; set; }
    public string? project_name { get; set; }
    public Guid? ward_id { get; set; }
    public string? ward_name { get; set; }
    public Guid? department_id { get; set; }
    public string? department_name { get; set; }
    public Guid? hospital_id { get; set; }
    public string? hospital_name { get; set; }
    public DateTime? created_at { get; set; }
    public DateTime? updated_at { get; set; }

    public virtual form_project? project { get; set; }
    public virtual ICollection<form_form> form_form { get; set; } = new List<form_form>();
    public virtual ICollection<form_card> form_card { get; set; } = new List<form_card>();
    public virtual ICollection<form_question> form_question { get; set; } = new List<form_question>();
    public virtual ICollection<form_linker_rule> form_linker_rule { get; set; } = new List<form_linker_rule>();
}
