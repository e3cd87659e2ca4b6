/*
 * Contract for building a FormsetDatabox for one visit and form set, then reading and writing
 * answers in it by QuestionKey. It also manages sub-card instances of multi-instance cards and
 * reports completion percentages per form or per form set.
 */
using Bio.Models;
using System.Text.Json;

namespace Bio.Core.FormSetDC
{
    public interface IFormsetDataboxService
    {
        Task<FormsetDatabox> CreateDataObject(
            patient_event patientEvent, 
            form_form_set formSet, 
            Action<FormsetPerformanceMetrics>? performanceCallback = null);
        (Type answerType, object answerValue) GetQuestionAnswer(FormsetDatabox dataObject, QuestionKey questionKey);
        Task<bool> SetQuestionAnswer(FormsetDatabox dataObject, QuestionKey questionKey, object answer);
        List<Guid> GetSubCardIdList(FormsetDatabox dataObject, Guid cardId);
        /// <summary>
        /// 为指定的多实例卡片增加一个子卡片
        /// </summary>
        Task<Guid> AddSubCard(FormsetDatabox dataObject, Guid cardId);
        Task DeleteSubCard(FormsetDatabox dataObject, Guid cardId, Guid subCardId);
        decimal GetFormCompletedPercent(FormsetDatabox dataObject, Guid formId);
        decimal GetFormSetCompletedPercent(FormsetDatabox dataObject, Guid formSetId);
        /// <summary>
        /// Takes the form set again and an optional metrics callback, matching the signature of
        /// CreateDataObject.
        /// </summary>
        Task RefreshFormCompletedPercent(FormsetDatabox dataObject, form_form_set formSet, Action<FormsetPerformanceMetrics>? performanceCallback = null);
        /// <summary>
        /// Works from a visit id alone, without a databox.
        /// </summary>
        Task<bool> DeleteTargetDataByPatientEventIdAsync(Guid patientEventId);
    }
}
