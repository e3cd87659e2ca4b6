namespace Bio.Core.Services
{
    /// <summary>
    /// 卡片移动结果
    /// </summary>
    public class CardMoveResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 结果消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 被移动的卡片数量
        /// </summary>
        public int MovedCardCount { get; set; }

        /// <summary>
        /// 被移动的问题数量
        /// </summary>
        public int MovedQuestionCount { get; set; }
    }
}
