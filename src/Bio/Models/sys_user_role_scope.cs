/*
 * Grants a user one role over a data scope. The hospital is required, the narrower levels are
 * optional, and an optional validity window applies.
 */
namespace Bio.Models;

/// <summary>用户在一段有效期内的角色与数据范围</summary>
public partial class sys_user_role_scope
{
    public Guid id { get; set; }
    /// <summary>
    /// user_id is a plain Guid; no relationship to sys_user is configured.
    /// </summary>
    public Guid user_id { get; set; }
    public Guid role_id { get; set; }
    public Guid hospital_id { get; set; }
    public string? hospital_name { get; set; }
    public Guid? department_id { get; set; }
    public string? department_name { get; set; }
    public Guid? ward_id { get; set; }
    public string? ward_name { get; set; }
    public Guid? form_project_id { get; set; }
    public string? form_project_name { get; set; }
    public Guid? form_formset_id { get; set; }
    public string? form_formset_name { get; set; }
    public Guid? form_form_id { get; set; }
    public string? form_form_name { get; set; }
    /// <summary>
    /// These two map to timestamp with time zone, so Npgsql expects UTC DateTime values when
    /// writing them, unlike the other DateTime columns.
    /// </summary>
    public DateTime? valid_from { get; set; }
    public DateTime? valid_until { get; set; }
    public DateTime? created_at { get; set; }

    public virtual sys_role? role { get; set; }
}
