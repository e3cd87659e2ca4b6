namespace Bio.Models
{
    /// <summary>
    /// 患者基本信息和住院信息字段定义
    /// </summary>
    public class PatientBasicInfoFieldDefinition
    {
        /// <summary>
        /// 字段定义的Guid主键
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// 字段标识（如：name, gender）
        /// </summary>
        public string FieldKey { get; set; } = string.Empty;

        /// <summary>
        /// 字段显示名称
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// 数据类型描述
        /// </summary>
        public string DataType { get; set; } = string.Empty;

        /// <summary>
        /// 数据库模式名称
        /// </summary>
        public string SchemaName { get; set; } = string.Empty;

        /// <summary>
        /// 对应数据库表名
        /// </summary>
        public string TableName { get; set; } = string.Empty;

        /// <summary>
        /// 对应数据库列名
        /// </summary>
        public string ColumnName { get; set; } = string.Empty;

        /// <summary>
        /// 字段选项集合（用于选择类型）
        /// </summary>
        public List<string>? OptionSet { get; set; }

        /// <summary>
        /// 是否有效
        /// </summary>
        public bool IsValid { get; set; } = true;
    }
}
