// 忽略null警告
#pragma warning disable CS8625
using Bio.Common;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Bio.Core.Services;

/// <summary>
/// 问题卡片服务类，处理卡片的基本增删改查和移动操作
/// 迭代空间是iforms，里面有forms，forms里面有卡片
/// 卡片算作一个很特殊的基本单位，而且单位一直是多态卡片
/// </summary>
public class BasicCardService : BaseDbService<BasicCardService>, IBasicCardService
{
    /// <summary>
    /// 构造函数，通过依赖注入获取数据库上下文和日志记录器
    /// </summary>
    /// <param name="contextFactory">数据库上下文工厂</param>
    /// <param name="logger">日志记录器</param>
    public BasicCardService(IDbContextFactory<CubeDbContext> contextFactory, ILogger<BasicCardService> logger)
        : base(contextFactory, logger)
    {
    }

#region 创建

    /// <summary>
    /// 创建新卡片
    /// </summary>
    /// <param name="form">所属页面</param>
    /// <returns>新创建的卡片对象</returns>
    public form_card CreateNewCard(form_form form)
    {
        // The card is only built in memory here. Nothing reaches the database until it is passed
        // to AddCardToFormAsync or another add method, which also gives it its list position.
        ArgumentNullException.ThrowIfNull(form);
        
        // The card starts in no list: parent_id, pre_uid and next_uid are all null. Its name is
        // one more than the cards held in form.form_card on the passed object, so a form object
        // holding 3 cards gives the name "4". The form, form set, project, ward, department and
        // hospital fields are copied values taken from the form at this moment.
        return new form_card()
        {
            id = SequentialGuidGenerator.NewGuid(),
            name = $"{form.form_card.Count + 1}",
            parent_id = null,
            form_id = form.id,
            type = "default",

            // 冗余字段
            form_name = form.name,
            form_set_id=form.form_set_id,
            form_set_name=form.form_set_name,
            project_id = form.project_id,
            project_name = form.project_name,
            ward_id = form.ward_id,
            ward_name = form.ward_name,
            department_id = form.department_id,
            department_name = form.department_name,
            hospital_id = form.hospital_id,
            hospital_name = form.hospital_name,
            
            // 时间
            created_at = DateTime.Now,
            updated_at = DateTime.Now,
            
            // 顺序
            pre_uid = null,
            next_uid = null,
        };
    }

    /// <summary>
    /// 将卡片添加到页面中
    /// </summary>
    /// <param name="form">目标页面</param>
    /// <param name="card">要添加的卡片</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> AddCardToFormAsync(form_form form, form_card card)
    {
        // Both checks run before ExecuteDbTransactionAsync is called, so a null argument throws to
        // the caller instead of becoming the method's bool result.
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(card);
        
        // Root-level cards of a form are kept in order by a doubly linked list through pre_uid and
        // next_uid, not by an order column. The tail is the form's root card (parent_id null)
        // whose next_uid is null. For a list A->B the query returns B, so new card C gets pre_uid
        // B and B.next_uid becomes C.
        return await ExecuteDbTransactionAsync(async (context) =>
        {
            // 查找页面中最后一个卡片
            var lastCard = await context.form_card
                .Where(c => c.form_id == form.id && c.parent_id == null && c.next_uid == null)
                .FirstOrDefaultAsync();
                
            // If no tail is found, the form has no linked root cards, and the card becomes a list
            // of one with both pointers null.
            if (lastCard == null)
            {
                // 页面中没有卡片，设置为第一张卡片
                card.pre_uid = null;
                card.next_uid = null;
            }
            else
            {
                // 更新链表关系
                card.pre_uid = lastCard.id;
                card.next_uid = null;
                // Both directions of the link are set so the list can be walked either way.
                // Removal later relies on pre_uid to find the card before it.
                lastCard.next_uid = card.id;
                // lastCard was loaded by this context and is already tracked. Update marks all of
                // its columns as modified, so next_uid is written.
                context.form_card.Update(lastCard);
            }
            
            // 添加新卡片
            await AddOrUpdateAsync(context, card);
            // AddOrUpdateAsync has just marked the card Added if its id is not yet in the table,
            // and Modified if it is. That lets a card that was unlinked for a move be relinked
            // here. One SaveChangesAsync then stores the old tail's next_uid and the new card
            // together.
            await context.SaveChangesAsync();

        }, $"添加卡片 {card.id} 到表单 {form.id}");
    }

    /// <summary>
    /// 将卡片添加到另一张卡片中
    /// </summary>
    /// <param name="parentCard">父卡片</param>
    /// <param name="card">要添加的卡片</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> AddCardToCardAsync(form_card parentCard, form_card card)
    {
        ArgumentNullException.ThrowIfNull(parentCard);
        ArgumentNullException.ThrowIfNull(card);
        
        // The list inside a card mixes child cards and questions. A pre_uid or next_uid may hold
        // the id of either kind, so the tail is searched first among child cards and then among
        // questions whose card_id is parentCard.
        return await ExecuteDbTransactionAsync(async (context) =>
        {
            // A child card of parentCard with next_uid null is taken as the tail.
            // FirstOrDefaultAsync takes the first row if more than one matches.
            var lastLinkedListItemInCard = await context.form_card.Where(c => c.parent_id ==parentCard.id && c.next_uid == null)
                .FirstOrDefaultAsync();
            // The tail is a child card, so the new card is linked after it. parent_id is set in
            // each of the three branches, so callers need not set it beforehand.
            if (lastLinkedListItemInCard != null)
            {
                card.pre_uid = lastLinkedListItemInCard.id;
                card.next_uid = null;
                card.parent_id = parentCard.id;
                lastLinkedListItemInCard.next_uid = card.id;
                // 添加新卡片
                await AddOrUpdateAsync(context, card);
                // Only the old tail and the new card change. The new card's own state was already
                // chosen by AddOrUpdateAsync.
                context.form_card.Update(lastLinkedListItemInCard);
                await context.SaveChangesAsync();
            }
            else
            {
                // 查找卡片链表中这张卡片所在层级的最后一个问题
                var finalLinkedListQuestion = await context.form_question.Where(q => q.next_uid == null && q.card_id == parentCard.id)
                    .FirstOrDefaultAsync();

                // No child-card tail and no question tail means the card holds nothing linked yet.
                // The new card becomes its only entry.
                if (finalLinkedListQuestion == null)
                {
                    // 卡片中没有任何层级的卡片或者问题
                    card.pre_uid = null;
                    card.next_uid = null;
                    card.parent_id = parentCard.id;
                    // 添加新卡片
                    await AddOrUpdateAsync(context, card);
                    await context.SaveChangesAsync();
                }
                else
                {
                    // 卡片链表里面的问题都在层级卡片后面
                    card.pre_uid = finalLinkedListQuestion.id;
                    // Here the tail is a question, so the link crosses tables. The card's pre_uid
                    // names a form_question id, and the question's next_uid names a form_card id.
                    card.next_uid = null;
                    card.parent_id = parentCard.id;
                    finalLinkedListQuestion.next_uid = card.id;
                    // 添加新卡片
                    await AddOrUpdateAsync(context, card);
                    // The question neighbour is updated through form_question, because it lives in
                    // that table, not in form_card.
                    context.form_question.Update(finalLinkedListQuestion);
                    await context.SaveChangesAsync();
                }
            }
            
        }, $"更新卡片 {card.id}");
    }

    /// <summary>
    /// 将问题添加到卡片中
    /// </summary>
    /// <param name="card">目标卡片</param>
    /// <param name="question">要添加的问题</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> AddQuestionToCardAsync(form_card card, form_question question)
    {
        ArgumentNullException.ThrowIfNull(question);
        ArgumentNullException.ThrowIfNull(card);
        
        // Mirrors AddCardToCardAsync, but looks for a question tail before a child-card tail. For
        // a card holding child card K then question Q, the first query finds Q, so new question R
        // gets pre_uid Q and Q.next_uid becomes R.
        return await ExecuteDbTransactionAsync(async (context) =>
        {
            // 获取最后一条完整链表的问题
            var finalLinkedListItemInCard = await context.form_question.Where(q => q.card_id == card.id && q.next_uid == null)
                .FirstOrDefaultAsync();
            
            // card_id is set in every branch. A question passed in from another card therefore
            // ends up owned by this card when it is saved.
            if (finalLinkedListItemInCard != null)
            {
                question.pre_uid = finalLinkedListItemInCard.id;
                question.next_uid = null;
                question.card_id = card.id;
                // The old tail's next_uid and the question's pre_uid point at each other. Removal
                // relies on both when it splices the question out.
                finalLinkedListItemInCard.next_uid = question.id;
                await AddOrUpdateAsync(context, question);
                context.form_question.Update(finalLinkedListItemInCard);
                await context.SaveChangesAsync();
            }
            else
            {
                // 查找卡片中最后一个子卡片
                var finalLinkedListCardInCard = await context.form_card.Where(c => c.parent_id == card.id && c.next_uid == null)
                    .FirstOrDefaultAsync();

                // The tail is a child card, so the question's pre_uid names a form_card id. That
                // card's next_uid now names a form_question id.
                if (finalLinkedListCardInCard != null)
                {
                    
                    // 问题链表里面的问题都在层级卡片后面
                    question.pre_uid = finalLinkedListCardInCard.id;
                    question.next_uid = null;
                    question.card_id = card.id;
                    finalLinkedListCardInCard.next_uid = question.id;
                    await AddOrUpdateAsync(context, question);
                    // The neighbour is a card, so it is updated through form_card even though the
                    // entry being added is a question.
                    context.form_card.Update(finalLinkedListCardInCard);
                    await context.SaveChangesAsync();
                }
                else
                {
                    // 卡片中没有子卡片也没有问题卡片
                    question.pre_uid = null;
                    // First entry in an empty card: both pointers stay null until a later add
                    // links something after it.
                    question.next_uid = null;
                    question.card_id = card.id;
                    await AddOrUpdateAsync(context, question);
                    await context.SaveChangesAsync();
                }
            }
            
        }, $"更新问题 {question.id}");
    }
    
    /// <summary>
    /// 从列定义创建问题并添加到卡片
    /// </summary>
    /// <param name="card">目标卡片</param>
    /// <param name="column">列定义</param>
    /// <returns>新创建的问题对象</returns>
    public async Task<form_question> CreateAndAddQuestionToCardAsync(form_card card, column_definition column)
    {
        // The question is built in memory, then stored and linked at the end of card's list by
        // AddQuestionToCardAsync. column.table is read below without a check, so it must not be
        // null.
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(column);
        
        // 创建问题对象
        var newQuestion = new form_question()
        {
            id = SequentialGuidGenerator.NewGuid(),
            card_id = card.id,
            display_name = column.display_name,
            table_definition_id = column.table_id,
            table_name = column.table.unique_name,
            column_definition_id = column.id,
            column_name = column.unique_name,
            data_type = column.data_type,
            is_tip_label = false,
            
            // 冗余字段
            form_id = card.form_id,
            form_name = card.form_name,
            form_set_id = card.form_set_id,
            form_set_name = card.form_set_name,
            project_id = card.project_id,
            project_name = card.project_name,
            ward_id = card.ward_id,
            ward_name = card.ward_name,
            department_id = card.department_id,
            department_name = card.department_name,
            hospital_id = card.hospital_id,
            hospital_name = card.hospital_name,
            
            // 时间
            created_at = DateTime.Now,
            updated_at = DateTime.Now,
        };
        
        // 设置选项集
        if (column.option_set != null)
        {
            // The option set is copied only when the column has one; otherwise
            // select_sorted_option_subset is not assigned here.
            newQuestion.select_sorted_option_subset = column.option_set;
        }
        
        // 将问题添加到卡片
        bool success = await AddQuestionToCardAsync(card, newQuestion);
        // AddQuestionToCardAsync reports failure only as false. This method turns that into an
        // exception, so a caller receives either the new question or an exception.
        if (!success)
        {
            throw new InvalidOperationException($"添加问题到卡片失败: {card.id}");
        }
        
        // The returned object carries the card_id, pre_uid and next_uid that
        // AddQuestionToCardAsync wrote onto this same instance.
        return newQuestion;
    }

    /// <summary>
    /// 新卡片插入；移动时卡片已在库中（从原链表断开已单独保存），则更新它
    /// </summary>
    private static async Task AddOrUpdateAsync(CubeDbContext context, form_card card) =>
        context.Entry(card).State = await context.form_card.AnyAsync(c => c.id == card.id) ? EntityState.Modified : EntityState.Added;

    /// <summary>
    /// 新问题插入；移动时问题已在库中，则更新它
    /// </summary>
    private static async Task AddOrUpdateAsync(CubeDbContext context, form_question question) =>
        context.Entry(question).State = await context.form_question.AnyAsync(q => q.id == question.id) ? EntityState.Modified : EntityState.Added;

#endregion

#region 删除

    /// <summary>
    /// 从页面中移除卡片
    /// </summary>
    /// <param name="form">所属页面</param>
    /// <param name="card">要移除的卡片</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> RemoveCardFromFormAsync(form_form form, form_card card)
    {
        // This only unlinks the card. The row stays in form_card with its form_id and parent_id
        // null, but with both pointers cleared it is no longer part of the form's list. Moves use
        // this to relink the same row afterwards.
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(card);
        
        return await ExecuteDbTransactionAsync(async (context) =>
        {
            // 查找卡片
            var targetCard = await context.form_card
                .Where(c => c.id == card.id && c.form_id == form.id && c.parent_id == null)
                .FirstOrDefaultAsync();
                
            // The card must be a root card of this form. A child card is unlinked through
            // RemoveCardFromCardAsync instead.
            if (targetCard == null)
            {
                throw new InvalidOperationException($"卡片 {card.id} 不存在于表单 {form.id} 的根级别中");
            }
            
            // 处理链表关系 - 更新前一个卡片的next_uid
            form_card preCard = null;
            // Neighbours are loaded only when a pointer is set. A head card has no previous card,
            // and a tail card has no next card.
            if (targetCard.pre_uid != null)
            {
                preCard = await context.form_card
                    .Where(c => c.id == targetCard.pre_uid && c.form_id == form.id && c.parent_id == null)
                    .FirstOrDefaultAsync();
            }
            
            // 处理链表关系 - 更新后一个卡片的pre_uid
            form_card nextCard = null;
            if (targetCard.next_uid != null)
            {
                nextCard = await context.form_card
                    .Where(c => c.id == targetCard.next_uid && c.form_id == form.id && c.parent_id == null)
                    .FirstOrDefaultAsync();
            }
            
            // 更新前一个卡片的next指针
            if (preCard != null)
            {
                // This is the splice. For A<->B<->C, removing B gives A.next_uid = C and C.pre_uid
                // = A. Removing the head A copies its null pre_uid into B, so B becomes the new
                // head.
                preCard.next_uid = targetCard.next_uid;
                context.form_card.Update(preCard);
            }
            
            // 更新后一个卡片的pre指针
            if (nextCard != null)
            {
                // If the neighbour lookups found nothing, the matching side is left untouched, and
                // only the target's pointers are cleared.
                nextCard.pre_uid = targetCard.pre_uid;
                context.form_card.Update(nextCard);
            }
            
            // 清除当前卡片的链表指针
            targetCard.pre_uid = null;
            targetCard.next_uid = null;
            // The two neighbours and the cleared target are written by the single SaveChangesAsync
            // that follows.
            context.form_card.Update(targetCard);
            
            // 保存更改
            await context.SaveChangesAsync();
            
        }, $"从表单 {form.id} 移除卡片 {card.id}");
    }
    
    /// <summary>
    /// 从卡片中移除子卡片
    /// </summary>
    /// <param name="parentCard">父卡片</param>
    /// <param name="card">要移除的卡片</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> RemoveCardFromCardAsync(form_card parentCard, form_card card)
    {
        ArgumentNullException.ThrowIfNull(parentCard);
        ArgumentNullException.ThrowIfNull(card);
        
        // This unlinks a child card from its parent's mixed list. Each pointer is looked up first
        // as a child card and then as a question, because the id alone does not say which table it
        // names.
        return await ExecuteDbTransactionAsync(async (context) =>
        {
            // 查找目标卡片
            var targetCard = await context.form_card
                .Where(c => c.id == card.id && c.parent_id == parentCard.id)
                .FirstOrDefaultAsync();
                
            // The card must currently be a child of parentCard, with parent_id matching. Otherwise
            // the lambda throws.
            if (targetCard == null)
            {
                throw new InvalidOperationException($"卡片 {card.id} 不是卡片 {parentCard.id} 的子卡片");
            }
            
            // 查找前一个和后一个元素
            object prevElement = null;
            // prevElement and nextElement hold either a form_card or a form_question. Pattern
            // matching below picks the DbSet used to update each one.
            object nextElement = null;
            
            // 查找前一个卡片或问题
            if (targetCard.pre_uid != null)
            {
                // 尝试作为卡片查找
                var prevCard = await context.form_card
                    .Where(c => c.id == targetCard.pre_uid && c.parent_id == parentCard.id)
                    .FirstOrDefaultAsync();
                    
                if (prevCard != null)
                {
                    prevElement = prevCard;
                }
                else
                {
                    // 尝试作为问题查找
                    var prevQuestion = await context.form_question
                        .Where(q => q.id == targetCard.pre_uid && q.card_id == parentCard.id)
                        .FirstOrDefaultAsync();
                        
                    // If the question lookup also misses, prevElement stays null and no previous
                    // neighbour is changed.
                    prevElement = prevQuestion;
                }
            }
            
            // 查找后一个卡片或问题
            if (targetCard.next_uid != null)
            {
                // 尝试作为卡片查找
                var nextCardResult = await context.form_card
                    .Where(c => c.id == targetCard.next_uid && c.parent_id == parentCard.id)
                    .FirstOrDefaultAsync();
                    
                if (nextCardResult != null)
                {
                    nextElement = nextCardResult;
                }
                else
                {
                    // 尝试作为问题查找
                    var nextQuestion = await context.form_question
                        .Where(q => q.id == targetCard.next_uid && q.card_id == parentCard.id)
                        .FirstOrDefaultAsync();
                        
                    // The same fallback applies on the next side: card first, then question, and
                    // null if neither matches under parentCard.
                    nextElement = nextQuestion;
                }
            }
            
            // 更新前一个元素的next_uid
            if (prevElement != null)
            {
                if (prevElement is form_card prevCardElement)
                {
                    // For a list Q1 -> K -> Q2 under parentCard, removing K sets Q1.next_uid = Q2
                    // here and Q2.pre_uid = Q1 below.
                    prevCardElement.next_uid = targetCard.next_uid;
                    context.form_card.Update(prevCardElement);
                }
                else if (prevElement is form_question prevQuestionElement)
                {
                    prevQuestionElement.next_uid = targetCard.next_uid;
                    context.form_question.Update(prevQuestionElement);
                }
            }
            
            // 更新后一个元素的pre_uid
            if (nextElement != null)
            {
                if (nextElement is form_card nextCardElement)
                {
                    nextCardElement.pre_uid = targetCard.pre_uid;
                    context.form_card.Update(nextCardElement);
                }
                else if (nextElement is form_question nextQuestionElement)
                {
                    nextQuestionElement.pre_uid = targetCard.pre_uid;
                    context.form_question.Update(nextQuestionElement);
                }
            }
            
            // 清除目标卡片的链表指针
            targetCard.pre_uid = null;
            targetCard.next_uid = null;
            // The target keeps parent_id = parentCard.id but is out of the list. A following
            // AddCardToCardAsync or AddCardToFormAsync resets its owner and pointers.
            context.form_card.Update(targetCard);
            
            // 保存更改
            await context.SaveChangesAsync();
            
        }, $"从卡片 {parentCard.id} 移除子卡片 {card.id}");
    }
    
    /// <summary>
    /// 从卡片中移除问题
    /// </summary>
    /// <param name="card">所属卡片</param>
    /// <param name="question">要移除的问题</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> RemoveQuestionFromCardAsync(form_card card, form_question question)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(question);
        
        // This is the same splice as RemoveCardFromCardAsync, but the removed entry is a question.
        // Its neighbours may be child cards or other questions of the same card.
        return await ExecuteDbTransactionAsync(async (context) =>
        {
            // 查找目标问题
            var targetQuestion = await context.form_question
                .Where(q => q.id == question.id && q.card_id == card.id)
                .FirstOrDefaultAsync();
                
            // The question must currently belong to card by card_id. Otherwise the lambda throws.
            if (targetQuestion == null)
            {
                throw new InvalidOperationException($"问题 {question.id} 不属于卡片 {card.id}");
            }
            
            // 查找前一个和后一个元素
            object prevElement = null;
            object nextElement = null;
            
            // 查找前一个卡片或问题
            if (targetQuestion.pre_uid != null)
            {
                // 尝试作为卡片查找
                var prevCard = await context.form_card
                    .Where(c => c.id == targetQuestion.pre_uid && c.parent_id == card.id)
                    .FirstOrDefaultAsync();
                    
                if (prevCard != null)
                {
                    prevElement = prevCard;
                }
                else
                {
                    // 尝试作为问题查找
                    var prevQuestion = await context.form_question
                        .Where(q => q.id == targetQuestion.pre_uid && q.card_id == card.id)
                        .FirstOrDefaultAsync();
                        
                    // A pre_uid that matches neither a child card nor a question of this card
                    // leaves prevElement null.
                    prevElement = prevQuestion;
                }
            }
            
            // 查找后一个卡片或问题
            if (targetQuestion.next_uid != null)
            {
                // 尝试作为卡片查找
                var nextCardResult = await context.form_card
                    .Where(c => c.id == targetQuestion.next_uid && c.parent_id == card.id)
                    .FirstOrDefaultAsync();
                    
                if (nextCardResult != null)
                {
                    nextElement = nextCardResult;
                }
                else
                {
                    // 尝试作为问题查找
                    var nextQuestion = await context.form_question
                        .Where(q => q.id == targetQuestion.next_uid && q.card_id == card.id)
                        .FirstOrDefaultAsync();
                        
                    nextElement = nextQuestion;
                }
            }
            
            // 更新前一个元素的next_uid
            if (prevElement != null)
            {
                if (prevElement is form_card prevCardElement)
                {
                    // For K -> Q -> K2 inside the card, removing Q sets K.next_uid = K2 and
                    // K2.pre_uid = K, linking the two child cards directly.
                    prevCardElement.next_uid = targetQuestion.next_uid;
                    context.form_card.Update(prevCardElement);
                }
                else if (prevElement is form_question prevQuestionElement)
                {
                    prevQuestionElement.next_uid = targetQuestion.next_uid;
                    context.form_question.Update(prevQuestionElement);
                }
            }
            
            // 更新后一个元素的pre_uid
            if (nextElement != null)
            {
                if (nextElement is form_card nextCardElement)
                {
                    nextCardElement.pre_uid = targetQuestion.pre_uid;
                    context.form_card.Update(nextCardElement);
                }
                else if (nextElement is form_question nextQuestionElement)
                {
                    nextQuestionElement.pre_uid = targetQuestion.pre_uid;
                    context.form_question.Update(nextQuestionElement);
                }
            }
            
            // 清除目标问题的链表指针
            targetQuestion.pre_uid = null;
            targetQuestion.next_uid = null;
            // The question row keeps its card_id and is only unlinked. MoveQuestionToCardAsync
            // relies on this before it re-adds the question.
            context.form_question.Update(targetQuestion);
            
            // 保存更改
            await context.SaveChangesAsync();
            
        }, $"从卡片 {card.id} 移除问题 {question.id}");
    }

#endregion

#region 移动卡片

    /// <summary>
    /// 将问题从一个卡片移动到另一个卡片
    /// </summary>
    /// <param name="card">目标卡片</param>
    /// <param name="question">要移动的问题</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> MoveQuestionToCardAsync(form_card card, form_question question)
    {
        // The source card is taken from question.card_id on the passed object, not from the stored
        // row.
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(question);
        
        // RemoveQuestionFromCardAsync and AddQuestionToCardAsync each run in their own
        // ExecuteDbTransactionAsync call. A step that fails makes this method report false, though
        // a remove that succeeded before a failed add stays committed.
        return await ExecuteDbTransactionAsync(async (context) =>
        {
            // 获取问题的原始卡片
            var sourceCard = await context.form_card
                .Where(c => c.id == question.card_id)
                .FirstOrDefaultAsync();
                
            // If question.card_id names no existing card, nothing is unlinked or linked.
            if (sourceCard == null)
            {
                throw new InvalidOperationException($"问题 {question.id} 不属于任何卡片");
            }
            
            // 从源卡片中移除问题
            if (!await RemoveQuestionFromCardAsync(sourceCard, question))
            {
                // RemoveQuestionFromCardAsync reloads the question by id and card_id in its own
                // call. Only its own loaded copy has its pointers cleared; the passed question
                // object is not changed by it.
                throw new InvalidOperationException($"从卡片 {sourceCard.id} 移除问题 {question.id} 失败");
            }
            
            // 将问题添加到目标卡片（这会自动修改链表关系）
            if (!await AddQuestionToCardAsync(card, question))
            {
                // AddQuestionToCardAsync sets card_id, pre_uid and next_uid on the passed
                // question. Because the row exists, the question is marked Modified and all
                // columns are written from this object. Moving a question within its own card
                // therefore puts it at the end of that card's list.
                throw new InvalidOperationException($"添加问题 {question.id} 到卡片 {card.id} 失败");
            }
            
        }, $"移动问题 {question.id} 到卡片 {card.id}");
    }
    
    /// <summary>
    /// 将卡片从一个容器移动到另一个容器
    /// </summary>
    /// <param name="card">要移动的卡片</param>
    /// <param name="newParentCard">新父卡片（二选一）</param>
    /// <param name="newParentForm">新父表单（二选一）</param>
    /// <returns>操作是否成功</returns>
    public async Task<bool> MoveCardToAnotherContainerAsync(form_card card, form_card newParentCard, form_form newParentForm)
    {
        // card is required. The two target arguments are checked below so that exactly one of them
        // is given.
        ArgumentNullException.ThrowIfNull(card);
        
        // 验证参数：要么提供目标卡片，要么提供目标表单
        if (newParentCard != null && newParentForm != null)
        {
            throw new ArgumentException("newParentCard和newParentForm不能同时指定，请选择其中一个作为目标容器");
        }
        // With both targets null there is no container to append to, so the call is refused before
        // any database work.
        if (newParentCard == null && newParentForm == null)
        {
            throw new ArgumentException("必须指定目标容器：newParentCard或newParentForm其中之一不能为null");
        }
        
        // The steps run in order: a cycle check, unlinking from the old container, setting the new
        // owner fields, then appending at the tail of the new container.
        return await ExecuteDbTransactionAsync(async (context) =>
        {
            // 不能移动到自身或其子卡片中
            for (var ancestor = newParentCard; ancestor != null; ancestor = ancestor.parent_id == null ? null : await context.form_card.FindAsync(ancestor.parent_id))
            {
                // This walks up from the new parent through parent_id. If card A is moved into C,
                // where C's parent is B and B's parent is A, the walk visits C, then B, then A,
                // and throws. The walk stops at a root card or at a parent_id that FindAsync
                // cannot resolve.
                if (ancestor.id == card.id)
                {
                    throw new InvalidOperationException($"不能将卡片 {card.id} 移动到其自身或子卡片中");
                }
            }

            // 从原始容器中移除
            if (card.parent_id == null)
            {
                // 原始卡片在表单中
                var sourceForm = await context.form_form.FindAsync(card.form_id);
                // The old container comes from card.form_id or card.parent_id on the passed
                // object. If that form is not found, the unlink step is skipped and the card is
                // still appended to the new container.
                if (sourceForm != null && !await RemoveCardFromFormAsync(sourceForm, card))
                {
                    throw new InvalidOperationException($"从表单 {sourceForm.id} 移除卡片 {card.id} 失败");
                }
            }
            else
            {
                // 原始卡片在另一个卡片中
                var sourceParentCard = await context.form_card.FindAsync(card.parent_id);
                // The same rule applies for a card-parent source: a parent that FindAsync cannot
                // resolve skips the unlink without throwing.
                if (sourceParentCard != null && !await RemoveCardFromCardAsync(sourceParentCard, card))
                {
                    throw new InvalidOperationException($"从卡片 {sourceParentCard.id} 移除子卡片 {card.id} 失败");
                }
            }
            
            // 添加到新的容器中
            if (newParentCard != null)
            {
                // 第1步：更新卡片归属和冗余信息
                card.parent_id = newParentCard.id;
                // Only form_id and form_name are copied from the new parent. The other copied
                // fields (form set, project, ward, department, hospital) keep their earlier
                // values.
                if (card.form_id != newParentCard.form_id)
                {
                    // 如果表单ID不一致，需要更新卡片的表单信息（虽然parent_id已有值）
                    card.form_id = newParentCard.form_id;
                    card.form_name = newParentCard.form_name;
                    // updated_at is set only when the form changes. A move within the same form
                    // leaves it as it was.
                    card.updated_at = DateTime.Now; // 显式更新时间戳
                }
                
                // 第2步：将卡片添加到新父卡片中
                if (!await AddCardToCardAsync(newParentCard, card))
                {
                    // AddCardToCardAsync sets parent_id again and links the card at the tail of
                    // newParentCard's list. Because the row already exists, AddOrUpdateAsync marks
                    // it Modified.
                    throw new InvalidOperationException($"添加卡片 {card.id} 到卡片 {newParentCard.id} 失败");
                }
            }
            else if (newParentForm != null)
            {
                // 第1步：更新卡片归属和冗余信息
                card.parent_id = null; 
                // A root card has parent_id null. It is set before AddCardToFormAsync so the
                // passed object matches the root-level list it joins.
                if (card.form_id != newParentForm.id)
                {
                    // 如果表单ID不一致，需要更新卡片的表单信息
                    card.form_id = newParentForm.id;
                    card.form_name = newParentForm.name;
                    // As with the card-parent target, the timestamp changes only when the form
                    // differs.
                    card.updated_at = DateTime.Now; // 显式更新时间戳
                }
                
                // 第2步：将卡片添加到新表单中
                if (!await AddCardToFormAsync(newParentForm, card))
                {
                    // AddCardToFormAsync finds the form's current tail among root cards and
                    // appends the card after it. A move within the same form therefore puts the
                    // card last.
                    throw new InvalidOperationException($"添加卡片 {card.id} 到表单 {newParentForm.id} 失败");
                }
            }
            
            // 保存更改
            await context.SaveChangesAsync();
            
        }, $"移动卡片 {card.id} 到新容器");
    }
    
#endregion
}
