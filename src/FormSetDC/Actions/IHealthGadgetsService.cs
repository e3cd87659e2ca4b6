namespace Bio.Core.FormSetDC.Actions
{
    /// <summary>
    /// 健康小工具服务接口
    /// </summary>
    public interface IHealthGadgetsService
    {
        /// <summary>
        /// 为患者添加唯一标签
        /// </summary>
        /// <param name="patientId">患者ID</param>
        /// <param name="belongsField">所属字段</param>
        /// <param name="answer">答案</param>
        /// <returns>是否添加成功</returns>
        Task<bool> AddUniquePatientTag(string patientId, string belongsField, object answer);
    }
}
