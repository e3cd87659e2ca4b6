/*
 * Contract for looking up patient basic-info field definitions by fixed enum id, string key, or
 * Guid, and for reading a patient's field value for a visit. The key lookup takes a string because
 * keys can differ per tenant while the ids stay fixed. The GetValue overload that takes a
 * definition lets callers that already hold one skip the Guid lookup.
 */
using System.Text.Json;
using Bio.Core.FormSetDC;
using Bio.Models;

namespace Bio.Services;

/// <summary>
/// 患者基础信息字段映射服务接口
/// </summary>
public interface IPatientBasicInfoFieldService
{
    List<PatientBasicInfoFieldDefinition> GetAllFields();
    PatientBasicInfoFieldDefinition? GetFieldById(PatientBasicInfoFieldId id);
    PatientBasicInfoFieldDefinition? GetFieldByKey(string fieldKey);
    /// <summary>
    /// The dictionary is keyed by the same enum ids as GetFieldById.
    /// </summary>
    Dictionary<PatientBasicInfoFieldId, PatientBasicInfoFieldDefinition> GetFieldDictionary();
    PatientBasicInfoFieldDefinition? GetFieldByGuid(Guid fieldGuid);
    
    /// <summary>
    /// 根据字段Guid获取值（适用于虚拟计算字段如Age）
    /// </summary>
    /// <param name="patientId">患者ID</param>
    /// <param name="patientEventId">患者事件ID</param>
    /// <param name="fieldGuid">字段GUID</param>
    /// <returns>字段值，计算失败或字段不存在时返回null</returns>
    object? GetValue(Guid patientId, Guid patientEventId, Guid fieldGuid);
    
    /// <summary>
    /// 根据字段定义获取值（适用于虚拟计算字段如Age）
    /// 避免字段查找开销，提高性能
    /// </summary>
    /// <param name="patientId">患者ID</param>
    /// <param name="field">字段定义</param>
    /// <returns>字段值，计算失败或字段不存在时返回null</returns>
    object? GetValue(Guid patientId,Guid patientEventId, PatientBasicInfoFieldDefinition field);
}
