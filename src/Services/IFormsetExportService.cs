using Bio.Models;
using Guid = System.Guid;

namespace Bio.Core.Services
{
    /// <summary>
    /// 表单集数据导出服务接口
    /// </summary>
    public interface IFormsetExportService
    {
        /// <summary>
        /// 导出指定访视事件的表单集数据
        /// </summary>
        /// <param name="patientEventId">访视ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>导出结果，包含按表名分组的Json数据和总字符数</returns>
        Task<FormsetExportResult> ExportFormsetDataAsync(Guid patientEventId, CancellationToken cancellationToken = default);
    }
}
