using Bio.Models;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Bio.Core.Services
{
    /// <summary>
    /// 静态数据服务接口（全局加载）
    /// 负责加载和管理静态基础数据（License、Hospital、ProjectFormsetStruct等）
    /// </summary>
    public interface IStaticDataService
    {
        /// <summary>
        /// 共享数据容器
        /// </summary>
        ConcurrentDictionary<string, object> SharedData { get; }
        
        /// <summary>
        /// 授权列表（智能加载）
        /// </summary>
        IReadOnlyList<sys_license> LicenseList { get; }
        
        /// <summary>
        /// 医院列表（智能加载）
        /// </summary>
        IReadOnlyList<sys_hospital> HospitalList { get; }
        
        /// <summary>
        /// 表单集列表（预加载）
        /// </summary>
        IReadOnlyList<form_form_set> FormSetList { get; }
        
        /// <summary>
        /// 事件类型定义列表（预加载）
        /// </summary>
        IReadOnlyList<event_type_definition> EventTypesList { get; }
        
        /// <summary>
        /// 按FormSetId分组的联动规则缓存
        /// Key: FormSetId
        /// Value: 该FormSet下支持手动执行的联动规则列表（已按执行顺序升序排序）
        /// </summary>
        IReadOnlyDictionary<Guid, List<form_linker_rule>> LinkerRules { get; }
        
        /// <summary>
        /// 是否已预加载
        /// </summary>
        bool IsPreloaded { get; }
        
        /// <summary>
        /// 更新联动规则数据
        /// </summary>
        Task RefreshRuleAsync();
        
        /// <summary>
        /// 更新共享数据
        /// </summary>
        void UpdateData(string key, object value);
        
        /// <summary>
        /// 预加载所有静态数据
        /// </summary>
        Task PreloadAllDataAsync();
        
        /// <summary>
        /// 获取指定配置节的JSON节点
        /// </summary>
        /// <param name="sectionPath">配置节路径，例如：图标代码、装饰字符</param>
        /// <returns>配置节的JsonNode，如果不存在则返回null</returns>
        JsonNode GetConfigSection(string sectionPath);
        /// <summary>
        /// Returns one value as a string by key path, while GetConfigSection returns a whole
        /// section as a JsonNode; the string return type is not nullable.
        /// </summary>
        string GetConfigValue(string keyPath);
        /// <summary>
        /// 数据变更事件
        /// </summary>
        event Action? DataChanged;
    }
}
