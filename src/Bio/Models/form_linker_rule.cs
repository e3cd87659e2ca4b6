/*
 * A rule inside a form set that links published objects to subscribed objects.
 */
namespace Bio.Models;

/// <summary>联动规则</summary>
public partial class form_linker_rule
{
    public Guid id { get; set; }
    public Guid formset_id { get; set; }
    public string? rule_name { get; set; }
    public string? action_function { get; set; }
    public int? priority { get; set; }
    /// <summary>
    /// Order matters for scoring: the i-th id feeds question{i} and the i-th scoring rule, and only
    /// subscribe_obj_id[0] receives the result.
    /// </summary>
    public List<Guid>? publish_obj_id { get; set; }
    public List<Guid>? subscribe_obj_id { get; set; }
    public string? subscribe_obj_calss { get; set; }
    public string? parameters { get; set; }
    public DateTime? created_at { get; set; }
    public DateTime? updated_at { get; set; }
}
