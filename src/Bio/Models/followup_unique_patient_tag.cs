/*
 * Tags stored against unique_patient_id with no relationship configured. The nullable fields keep
 * "unknown" apart from false or zero.
 */
namespace Bio.Models;

/// <summary>随访患者标签（吸烟、饮酒、身高体重与 BMI）</summary>
public partial class followup_unique_patient_tag
{
    public Guid id { get; set; }
    public Guid unique_patient_id { get; set; }
    public bool? smoking { get; set; }
    public bool? drinking { get; set; }
    public decimal? height_value { get; set; }
    public decimal? weight_value { get; set; }
    public decimal? bmi_value { get; set; }
    public string? bmi_result { get; set; }
    public DateTime? update_time { get; set; }
}
