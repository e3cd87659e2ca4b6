namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// 表单集性能指标
    /// </summary>
    public class FormsetPerformanceMetrics
    {
        /// <summary>
        /// 操作类型
        /// </summary>
        public PerformanceOperationType OperationType { get; set; }
        
        /// <summary>
        /// 总耗时（毫秒）
        /// </summary>
        public long TotalDurationMs { get; set; }
        
        /// <summary>
        /// 服务端耗时（毫秒）
        /// </summary>
        public long ServerDurationMs { get; set; }
        
        /// <summary>
        /// 客户端耗时（毫秒）
        /// </summary>
        public long ClientDurationMs { get; set; }
        
        /// <summary>
        /// 操作开始时间
        /// </summary>
        public DateTime StartTime { get; set; }
        
        /// <summary>
        /// 操作结束时间
        /// </summary>
        public DateTime EndTime { get; set; }
        
        /// <summary>
        /// 额外的性能数据
        /// </summary>
        public Dictionary<string, object> AdditionalMetrics { get; set; } = new();
        
        /// <summary>
        /// 是否成功完成
        /// </summary>
        public bool IsSuccess { get; set; } = true;
        
        /// <summary>
        /// 错误信息（如果有）
        /// </summary>
        public string? ErrorMessage { get; set; }
    }
    
    /// <summary>
    /// 性能操作类型
    /// </summary>
    public enum PerformanceOperationType
    {
        /// <summary>
        /// 数据对象创建
        /// </summary>
        DataObjectCreation,
        
        /// <summary>
        /// 规则执行
        /// </summary>
        RulesExecution,
        
        /// <summary>
        /// 完成度计算
        /// </summary>
        CompletionCalculation,
        
        /// <summary>
        /// 初始化
        /// </summary>
        Initialization,
    }
}
