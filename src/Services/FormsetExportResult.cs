namespace Bio.Core.Services
{
    /// <summary>
    /// 表单集数据导出结果
    /// </summary>
    public class FormsetExportResult
    {
        /// <summary>
        /// 按表名分组的Json数据：表名 → 该访视在此表中各行的Json数组
        /// </summary>
        public Dictionary<string, string> TableJsonData { get; set; } = new();

        /// <summary>
        /// 全部Json数据的总字符数
        /// </summary>
        public long TotalCharacterCount { get; set; }
    }
}
