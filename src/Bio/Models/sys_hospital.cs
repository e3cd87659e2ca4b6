/*
 * A hospital, the top of the hospital, department and ward chain.
 */
namespace Bio.Models;

/// <summary>医院</summary>
public partial class sys_hospital
{
    public Guid id { get; set; }
    public string name { get; set; } = string.Empty;
}
