/*
 * A form inside a form set, carrying copied names of its set, project, ward, department and
 * hospital next to their ids.
 */
namespace Bio.Models;

/// <summary>表单</summary>
public partial class form_form
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;
    public string? group_name { get; set; }
    public int? sort_index { get; set; }
    /// <summary>
    /// This is a required foreign key to form_form_set, so deleting the set removes its forms by EF
    /// Core's default cascade.
    /// </summary>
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
    public DateTime? created_at { get; set; }
    public DateTime? updated_at { get; set; }

    public virtual ICollection<form_card> form_card { get; set; } = new List<form_card>();
}
