using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Bio.Core.Services;
/// <summary>
/// 卡片列表完整性问题
/// </summary>
public class CardListIntegrityIssue
{
    /// <summary>
    /// 问题类型
    /// </summary>
    public string IssueType { get; set; }
    /// <summary>
    /// 问题描述
    /// </summary>
    public string Description { get; set; }
    /// <summary>
    /// 容器ID
    /// </summary>
    public Guid ContainerId { get; set; }
    /// <summary>
    /// 容器名称
    /// </summary>
    public string ContainerName { get; set; }
    /// <summary>
    /// 表单ID
    /// </summary>
    public Guid FormId { get; set; }
    /// <summary>
    /// 受影响的项目
    /// </summary>
    public List<ContainerItemViewModel> AffectedItems { get; set; }
    /// <summary>
    /// 是否已修复
    /// </summary>
    public bool IsFixed { get; set; }
}

/// <summary>
/// 容器项目视图模型
/// </summary>
public class ContainerItemViewModel
{
    /// <summary>
    /// 项目ID
    /// </summary>
    public Guid id { get; set; }
    /// <summary>
    /// 项目名称
    /// </summary>
    public string name { get; set; }
    /// <summary>
    /// 项目类型
    /// </summary>
    public string item_type { get; set; }
    /// <summary>
    /// 上一个项目ID
    /// </summary>
    public Guid? pre_uid { get; set; }
    /// <summary>
    /// 下一个项目ID
    /// </summary>
    public Guid? next_uid { get; set; }
}
