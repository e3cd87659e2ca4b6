namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// 批量筛选器过滤服务接口
    /// </summary>
    public interface IFormsetEventFilterService
    {
        /// <summary>
        /// 查询满足筛选条件的访视ID列表
        /// </summary>
        /// <param name="formSetId">表单集ID</param>
        /// <param name="filters">筛选条件列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>满足条件的访视ID列表</returns>
        Task<IReadOnlyList<Guid>> QueryPatientEventIdsAsync(
            Guid formSetId,
            IReadOnlyCollection<FormsetBatchFilter> filters,
            CancellationToken cancellationToken = default);
    }
}
