/*
 * Bundles lists of forms, cards and questions for passing together, each starting empty.
 */
using Bio.Models;

namespace Bio.Core.Services;

/// <summary>
/// 表单结构数据容器
/// </summary>
internal class FormStructureData
{
    public List<form_form> Forms { get; set; } = new();
    public List<form_card> Cards { get; set; } = new();
    public List<form_question> Questions { get; set; } = new();
}
