/*
 * A patient's event, optionally bound to a form set, with no relationships configured.
 */
namespace Bio.Models;

/// <summary>患者事件（一次就诊/随访），其答案存于 target 宽表</summary>
public partial class patient_event
{
    public Guid id { get; set; }
    public Guid patient_id { get; set; }
    public Guid? form_set_id { get; set; }
}
