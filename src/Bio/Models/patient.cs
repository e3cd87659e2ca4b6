/*
 * A patient record with identity, demographic and contact fields; every field except the key is
 * optional.
 */
namespace Bio.Models;

/// <summary>患者</summary>
public partial class patient
{
    public Guid id { get; set; }
    /// <summary>
    /// unique_id is separate from id. followup_unique_patient_tag stores a unique_patient_id, but
    /// no relationship between the two is configured.
    /// </summary>
    public Guid? unique_id { get; set; }
    public string? name { get; set; }
    public string? gender { get; set; }
    public string? medical_record_number { get; set; }
    /// <summary>
    /// age and birthday are stored independently; nothing in this entity derives one from the
    /// other.
    /// </summary>
    public int? age { get; set; }
    public string? sid_number { get; set; }
    public DateTime? birthday { get; set; }
    public string? marital_status { get; set; }
    public string? sid_type { get; set; }
    public string? nation { get; set; }
    public string? native_place { get; set; }
    public string? education { get; set; }
    public string? occupation { get; set; }
    public string? email { get; set; }
    public string? phone_type { get; set; }
    public string? phone_number { get; set; }
    public string? weixin_id { get; set; }
    public string? weixin_phone_number { get; set; }
    public string? contact_phone { get; set; }
}
