/*
 * An entity with only a Guid key in this model.
 */
namespace Bio.Models;

/// <summary>事件类型</summary>
public partial class event_type_definition
{
    public Guid id { get; set; }
}
