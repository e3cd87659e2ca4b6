namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// 批量筛选条件运算符
    /// </summary>
    public enum FormsetBatchFilterOperator
    {
        /// <summary>
        /// 等于
        /// </summary>
        Equal = 0,

        /// <summary>
        /// 区间
        /// </summary>
        Between = 1,

        /// <summary>
        /// 包含于
        /// </summary>
        In = 2,

        /// <summary>
        /// 模糊匹配
        /// </summary>
        Like = 3,

        /// <summary>
        /// 为空
        /// </summary>
        IsNull = 4,

        /// <summary>
        /// 不为空
        /// </summary>
        IsNotNull = 5,
    }
}
