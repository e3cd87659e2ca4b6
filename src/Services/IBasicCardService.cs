using Bio.Models;

namespace Bio.Core.Services
{
    /// <summary>
    /// 卡片服务接口，提供基本的卡片操作功能
    /// </summary>
    public interface IBasicCardService
    {
        // 卡片操作方法
        /// <summary>
        /// 创建新卡片
        /// </summary>
        /// <param name="form">表单</param>
        /// <returns>新卡片</returns>
        form_card CreateNewCard(form_form form);

        /// <summary>
        /// 向表单当前版本添加卡片
        /// </summary>
        /// <param name="thisForm">表单</param>
        /// <param name="card">卡片</param>
        /// <returns>添加结果</returns>
        Task<bool> AddCardToFormAsync(form_form thisForm, form_card card);

        /// <summary>
        /// 向卡片当前版本添加子卡片
        /// </summary>
        /// <param name="parentCard">父卡片</param>
        /// <param name="card">子卡片</param>
        /// <returns>添加结果</returns>
        Task<bool> AddCardToCardAsync(form_card parentCard, form_card card);

        /// <summary>
        /// 向卡片当前版本添加问题
        /// </summary>
        /// <param name="card">卡片</param>
        /// <param name="question">问题</param>
        /// <returns>添加结果</returns>
        Task<bool> AddQuestionToCardAsync(form_card card, form_question question);

        /// <summary>
        /// 基于列定义创建问题并添加到卡片
        /// </summary>
        /// <param name="card">卡片</param>
        /// <param name="column">列定义</param>
        /// <returns>创建的问题</returns>
        Task<form_question> CreateAndAddQuestionToCardAsync(form_card card, column_definition column);

        /// <summary>
        /// 从表单当前版本删除卡片
        /// </summary>
        /// <param name="thisForm">表单</param>
        /// <param name="card">卡片</param>
        /// <returns>删除结果</returns>
        Task<bool> RemoveCardFromFormAsync(form_form thisForm, form_card card);

        /// <summary>
        /// 从卡片当前版本删除子卡片
        /// </summary>
        /// <param name="parentCard">父卡片</param>
        /// <param name="card">子卡片</param>
        /// <returns>删除结果</returns>
        Task<bool> RemoveCardFromCardAsync(form_card parentCard, form_card card);

        /// <summary>
        /// 从卡片当前版本删除问题
        /// </summary>
        /// <param name="card">卡片</param>
        /// <param name="question">问题</param>
        /// <returns>删除结果</returns>
        Task<bool> RemoveQuestionFromCardAsync(form_card card, form_question question);

        /// <summary>
        /// 移动卡片到另一个容器
        /// </summary>
        /// <param name="card">卡片</param>
        /// <param name="newParentCard">新父卡片</param>
        /// <param name="newParentForm">新父表单</param>
        /// <returns>移动结果</returns>
        Task<bool> MoveCardToAnotherContainerAsync(form_card card, form_card newParentCard, form_form newParentForm);

        /// <summary>
        /// 移动问题到另一个卡片
        /// </summary>
        /// <param name="card">目标卡片</param>
        /// <param name="question">问题</param>
        /// <returns>移动结果</returns>
        Task<bool> MoveQuestionToCardAsync(form_card card, form_question question);
    }
}
