namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// 批量筛选条件：按题目答案筛选访视
    /// </summary>
    public sealed class FormsetBatchFilter
    {
        /// <summary>
        /// 题目ID
        /// </summary>
        public Guid QuestionId { get; init; }

        /// <summary>
        /// 运算符
        /// </summary>
        public FormsetBatchFilterOperator Operator { get; init; }

        /// <summary>
        /// 取值：Equal、Like 取第一个，Between 取前两个（下限、上限），In 取全部，IsNull、IsNotNull 不取
        /// </summary>
        public IReadOnlyList<object?> Values { get; init; } = Array.Empty<object?>();
    }
}
