/*
 * A license entity with only a Guid key in this model.
 */
namespace Bio.Models;

/// <summary>授权</summary>
public partial class sys_license
{
    public Guid id { get; set; }
}
