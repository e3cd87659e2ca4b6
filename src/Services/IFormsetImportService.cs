using Bio.Models;

namespace Bio.Core.Services
{
    /// <summary>
    /// 表单集数据导入服务接口
    /// </summary>
    public interface IFormsetImportService : IAsyncDisposable
    {
        /// <summary>
        /// 初始化导入服务，加载并缓存 mapping 数据
        /// 必须在调用任何导入方法之前调用
        /// </summary>
        /// <param name="formSetId">表单集ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task InitializeImportAsync(Guid formSetId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 导入添加子卡
        /// </summary>
        /// <param name="patientEventId">访视ID</param>
        /// <param name="patientId">患者ID</param>
        /// <param name="cardId">卡片ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>新添加的子卡ID</returns>
        Task<Guid> AddSubCardImportAsync(Guid patientEventId, Guid patientId, Guid cardId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 导入添加子卡（指定ID）
        /// </summary>
        /// <param name="patientEventId">患者访视ID</param>
        /// <param name="patientId">患者ID</param>
        /// <param name="cardId">主卡ID</param>
        /// <param name="subCardId">指定的子卡ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>新添加的子卡ID</returns>
        Task<Guid> AddSubCardWithIdImportAsync(Guid patientEventId, Guid patientId, Guid cardId, Guid subCardId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 导入设置题目值
        /// </summary>
        /// <param name="patientEventId">访视ID</param>
        /// <param name="patientId">患者ID</param>
        /// <param name="questionId">题目ID</param>
        /// <param name="value">值</param>
        /// <param name="subCardId">子卡ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task SetQuestionValueImportAsync(Guid patientEventId, Guid patientId, Guid questionId, object? value, Guid? subCardId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// 批量提交积攒的数据
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        Task CommitBatchAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 丢弃积攒的数据
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        Task DiscardImportAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 导入删除指定主卡下的所有子卡
        /// </summary>
        /// <param name="patientEventId">患者访视ID</param>
        /// <param name="cardId">主卡ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        Task DeleteAllSubCardsImportAsync(Guid patientEventId, Guid cardId, CancellationToken cancellationToken = default);
    }
}
