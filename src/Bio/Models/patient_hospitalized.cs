/*
 * A hospital stay tied to a patient and one of their events by plain Guid columns, with optional
 * start and end dates.
 */
namespace Bio.Models;

/// <summary>住院信息</summary>
public partial class patient_hospitalized
{
    public Guid id { get; set; }
    public Guid patient_id { get; set; }
    public Guid patient_event_id { get; set; }
    public DateTime? hospitalized_start_date { get; set; }
    public DateTime? hospitalized_end_date { get; set; }
}
