namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// 批量访谈数据读取服务接口
    /// </summary>
    public interface IFormsetBatchReaderService
    {
        /// <summary>
        /// 批量读取导出所需的访谈数据
        /// </summary>
        /// <param name="formSetId">表单集ID</param>
        /// <param name="patientEventIds">访视ID列表</param>
        /// <param name="exportQuestionIds">需要导出的题目ID列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>按访视ID分组的导出数据</returns>
        Task<IReadOnlyDictionary<Guid, EventExportData>> ReadExportDataAsync(
            Guid formSetId,
            IReadOnlyCollection<Guid> patientEventIds,
            IReadOnlyCollection<Guid> exportQuestionIds,
            CancellationToken cancellationToken = default);
    }
}
