using Bio.Models;

namespace Bio.Core.FormSetDC;

/// <summary>
/// 联动规则执行器接口
/// </summary>
public interface IFormsetLinkerRuleExecutor
{
    /// <summary>
    /// 执行单个联动规则
    /// </summary>
    /// <param name="dataObject">数据盒子</param>
    /// <param name="linkerRule">联动规则</param>
    /// <returns>数据变化</returns>
    Task<DataboxChanges> ExecuteRuleAsync(FormsetDatabox dataObject, form_linker_rule linkerRule);
}
