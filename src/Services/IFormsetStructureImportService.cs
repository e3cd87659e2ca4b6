using Bio.Core.Models;

namespace Bio.Core.Services
{
    /// <summary>
    /// 表单集结构导入服务接口
    /// </summary>
    public interface IFormsetStructureImportService
    {
        /// <summary>
        /// 验证导入文件的结构和前后矛盾性，识别ID冲突但不修改文件
        /// </summary>
        /// <param name="template">模板文件对象</param>
        /// <returns>验证结果，包含冲突信息</returns>
        Task<ImportValidationResult> ValidateImportFileAsync(FormsetStructureTemplateFile template);

        /// <summary>
        /// 验证并导入模板，将数据写入目标租户
        /// </summary>
        /// <param name="template">模板文件对象</param>
        /// <returns>导入验证结果</returns>
        Task<ImportValidationResult> ImportAsync(FormsetStructureTemplateFile template);
    }
}
