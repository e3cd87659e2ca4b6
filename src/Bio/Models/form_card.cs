/*
 * A card belongs to one form and one form set and may nest under a parent card. It copies the
 * names of its form, set, project, ward, department and hospital next to their ids.
 */
namespace Bio.Models;

/// <summary>卡片；同一容器内的卡片与问题经 pre_uid/next_uid 组成一条双向链表</summary>
public partial class form_card
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;
    /// <summary>
    /// For a top-level card this is null. AnswerHandler treats the top-level cards of a form named
    /// by a multiple card's related_form_id as children of that card.
    /// </summary>
    public Guid? parent_id { get; set; }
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
    public string? type { get; set; }
    public bool is_hidden { get; set; }
    public string? parameter { get; set; }
    /// <summary>
    /// AnswerHandler groups multiple cards by this id. The first such card found for a form becomes
    /// the owner of that form's top-level cards.
    /// </summary>
    public Guid? related_form_id { get; set; }
    public Guid? pre_uid { get; set; }
    public Guid? next_uid { get; set; }
    public DateTime? created_at { get; set; }
    public DateTime? updated_at { get; set; }

    public virtual form_form form { get; set; } = null!;
    public virtual form_card? parent { get; set; }
    public virtual ICollection<form_card> Inverseparent { get; set; } = new List<form_card>();
    public virtual ICollection<form_question> form_question { get; set; } = new List<form_question>();
}
