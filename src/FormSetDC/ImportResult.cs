using Bio.Models;
using System.Collections.Generic;

namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// 导入结果类
    /// </summary>
    public class ImportResult
    {
        /// <summary>
        /// 导入是否成功
        /// </summary>
        public bool Success { get; set; }
        
        /// <summary>
        /// 导入结果消息
        /// </summary>
        public string Message { get; set; } = string.Empty;
        
        /// <summary>
        /// 成功导入的卡片列表
        /// </summary>
        public List<form_card> ImportedCards { get; set; } = new List<form_card>();
        
        /// <summary>
        /// 成功导入的问题数量
        /// </summary>
        public int ImportedQuestionCount { get; set; }
        
        /// <summary>
        /// 成功导入的规则数量
        /// </summary>
        public int ImportedRulesCount { get; set; }
    }
}
