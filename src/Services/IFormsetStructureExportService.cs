using Bio.Core.Models;

namespace Bio.Core.Services
{
    /// <summary>
    /// 表单集结构导出服务接口
    /// </summary>
    public interface IFormsetStructureExportService
    {
        /// <summary>
        /// 导出指定表单集的结构为 JSON 模板文件
        /// </summary>
        /// <param name="formsetId">表单集ID</param>
        /// <returns>包含完整结构的模板文件对象</returns>
        Task<FormsetStructureTemplateFile> ExportFormsetAsync(Guid formsetId);
    }
}
