/*
 * Keeps form cards and questions in order and in place. Each container (a form's root level or a
 * card) holds its cards and questions as one doubly linked list through pre_uid and next_uid.
 * Simple adds and single-level card moves are passed on to IBasicCardService. Moving an item up or
 * down, moving a card with its whole subtree to another form or parent, and recursive deletion are
 * done here against the CubeDbContext passed into each call. GetItemInContainerAsync builds a flat
 * snapshot of a container's items, which the swap and the cross-container move read to find
 * neighbours before rewriting links on tracked entities inside a RepeatableRead transaction.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Bio.Models;

namespace Bio.Core.Services;

/// <summary>
/// 表单卡片服务，复杂的卡片服务
/// </summary>
public class CardService
{
    /// <summary>
    /// Injected collaborators; _basicCardService performs the single-level card and question attach
    /// and detach operations that this class delegates to.
    /// </summary>
    private readonly ILogger<CardService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IBasicCardService _basicCardService;

    public CardService(ILogger<CardService> logger, IConfiguration configuration,
        IBasicCardService basicCardService)
    {
        _logger = logger;
        _configuration = configuration;
        _basicCardService = basicCardService;
    }


    /// <summary>
    /// 添加卡片
    /// </summary>
    /// <param name="context"></param>
    /// <param name="thisForm"></param>
    /// <param name="newCard"></param>
    /// <returns></returns>
    public async Task<form_card> AddCardToRootAsync(CubeDbContext context, form_form thisForm, form_card? newCard = null)
    {
        // 如果新卡片为空，创建一个新纪录或默认卡片
        if (newCard == null) newCard = _basicCardService.CreateNewCard(thisForm);

        // When no card is passed, a default one is built from the form. Either way the card is
        // then attached at the form's root level, and the same instance is returned.
        await _basicCardService.AddCardToFormAsync(thisForm, newCard);
        return newCard;
    }

    /// <summary>
    /// 添加卡片
    /// </summary>
    /// <param name="context"></param>
    /// <param name="parentCard"></param>
    /// <param name="newCard"></param>
    /// <returns></returns>
    public async Task<form_card> AddCardToParentCardAsync(CubeDbContext context, form_card parentCard,
        form_card? newCard = null)
    {
        // 如果新卡片为空，创建一个新纪录或默认卡片
        if (newCard == null) newCard = _basicCardService.CreateNewCard(parentCard.form);

        // The default card is created from the parent's form, so parentCard.form must be loaded
        // when newCard is null.
        await _basicCardService.AddCardToCardAsync(parentCard, newCard);
        return newCard;
    }

    public async Task<form_question> AddQuestionToCardAsync(CubeDbContext context, form_card card,
        column_definition column)
    {
        // The basic service both builds the question from the column definition and inserts it
        // into the card; its result is returned unchanged.
        return await _basicCardService.CreateAndAddQuestionToCardAsync(card, column);
    }

    public async Task MoveCardUpAsync(CubeDbContext context, form_card card)
    {
        // A card with no predecessor is already first in its container, so moving it up only logs
        // a warning and leaves the list unchanged.
        if (card.pre_uid == null)
        {
            _logger.LogWarning($"卡片 {card.id} 没有前驱卡片。");
            return;
        }

        _logger.LogWarning($"MoveCardUpAsync: {card.name} - {card.id} in {card.form.name}");

        // card.parent is passed as the container, so a null parent selects the form's root-level
        // cards. The list mixes cards and questions because both share one chain.
        var itemList = await GetItemInContainerAsync(context, thisForm: card.form, container: card.parent);
        // 1. 获取并准备必要的项目
        var item2 = itemList.FirstOrDefault(item => item.id == card.id);
        // When moving up, the card is the second of the pair and its predecessor the first, so
        // after the swap the card sits before it. Example: with A,B,C,D and C moving up, item1=B
        // and item2=C, giving the order A,C,B,D.
        var item1 = itemList.FirstOrDefault(item => item.id == item2.pre_uid);

        // 执行交换
        await SwapAdjacentItemAsync(context, itemList, item1, item2);
    }

    public async Task MoveCardDownAsync(CubeDbContext context, form_card card)
    {
        // A card with no successor is already last, so there is nothing to move it down past.
        if (card.next_uid == null)
        {
            _logger.LogWarning($"卡片 {card.id} 没有后继卡片。");
            return;
        }

        _logger.LogWarning($"MoveCardDownAsync: {card.name} - {card.id} in {card.form.name}");
        var itemList = await GetItemInContainerAsync(context, thisForm: card.form, container: card.parent);

        // 1. 获取并准备必要的项目
        var item1 = itemList.FirstOrDefault(item => item.id == card.id);
        // When moving down, the card is the first of the pair and its successor the second; the
        // same swap then puts the successor ahead of the card.
        var item2 = itemList.FirstOrDefault(item => item.id == item1.next_uid);


        // 执行交换
        await SwapAdjacentItemAsync(context, itemList, item1, item2);
    }

    public async Task MoveQuestionUpAsync(CubeDbContext context, form_question question)
    {
        // Questions follow the same rule as cards: without a predecessor the call does nothing.
        if (question.pre_uid == null)
        {
            _logger.LogWarning($"问题 {question.id} 没有前驱问题。");
            return;
        }

        _logger.LogWarning(
            $"MoveQuestionUpAsync: {question.display_name} - {question.id} in {question.card.form.name} - {question.card.name} - {question.card.id}");
        // Questions live inside their card, so that card is the container, and its child cards and
        // questions are loaded together.
        var itemList = await GetItemInContainerAsync(context, thisForm: question.card.form, container: question.card);

        // 1. 获取并准备必要的项目
        var item2 = itemList.FirstOrDefault(item => item.id == question.id);
        // The question and its predecessor form the pair, in the order they currently appear in
        // the chain.
        var item1 = itemList.FirstOrDefault(item => item.id == item2.pre_uid);

        // 执行交换
        await SwapAdjacentItemAsync(context, itemList, item1, item2);
    }

    public async Task MoveQuestionDownAsync(CubeDbContext context, form_question question)
    {
        // Without a successor the question is already last.
        if (question.next_uid == null)
        {
            _logger.LogWarning($"问题 {question.id} 没有后继问题。");
            return;
        }

        _logger.LogWarning(
            $"MoveQuestionDownAsync: {question.display_name} - {question.id} in {question.card.form.name} - {question.card.name} - {question.card.id}");
        var itemList = await GetItemInContainerAsync(context, thisForm: question.card.form, container: question.card);

        // 1. 获取并准备必要的项目
        var item1 = itemList.FirstOrDefault(item => item.id == question.id);
        // The question is the first of the pair, so the swap moves its successor ahead of it.
        var item2 = itemList.FirstOrDefault(item => item.id == item1.next_uid);


        // 执行交换
        await SwapAdjacentItemAsync(context, itemList, item1, item2);
    }

    /// <summary>
    /// Swaps two neighbouring items, where item1.next_uid points to item2. It rewrites four links
    /// on the pair and one link on each outer neighbour. Before: item0 &lt;-&gt; item1 &lt;-&gt;
    /// item2 &lt;-&gt; item3; after: item0 &lt;-&gt; item2 &lt;-&gt; item1 &lt;-&gt; item3.
    /// </summary>
    private async Task SwapAdjacentItemAsync(CubeDbContext context,
        List<ContainerItemViewModel> itemList,
        ContainerItemViewModel item1,
        ContainerItemViewModel item2)
    {
        // The outer neighbours are taken from the snapshot before any entity changes. Either may
        // be null when the pair sits at the head or tail of the list.
        var item0 = itemList.FirstOrDefault(item => item.id == item1.pre_uid);
        var item3 = itemList.FirstOrDefault(item => item.id == item2.next_uid);
        // RepeatableRead keeps the rows read here from being changed by another transaction until
        // commit.
        using var transaction =
            await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);

        try
        {
            _logger.LogWarning(
                $"SwapAdjacentItemAsync: {item1.name} - {item1.id} - {item1.pre_uid ?? Guid.Empty} - {item1.next_uid ?? Guid.Empty} - {item1.item_type}");
            _logger.LogWarning(
                $"SwapAdjacentItemAsync: {item2.name} - {item2.id} - {item2.pre_uid ?? Guid.Empty} - {item2.next_uid ?? Guid.Empty} - {item2.item_type}");

            // 根据项目类型匹配相应的模式
            switch ((item1.item_type, item2.item_type))
            {
                // The view models carry only ids, so each real entity is loaded from the table
                // that matches its item_type. All four cases make the same four assignments and
                // differ only in which DbSet they use.
                case { Item1: "Card", Item2: "Card" }:
                    var item1Entity = await context.form_card.FindAsync(item1.id);
                    var item2Card = await context.form_card.FindAsync(item2.id);

                    // The outer links are copied first, while both entities still hold their
                    // original pre and next values; setting the inner links first would overwrite
                    // them. Example: with A,B,C,D, B.next becomes D and C.pre becomes A.
                    item1Entity.next_uid = item2Card.next_uid;
                    item2Card.pre_uid = item1Entity.pre_uid;

                    // Then the pair points at each other in reversed order: C.next becomes B and
                    // B.pre becomes C.
                    item2Card.next_uid = item1Entity.id;
                    item1Entity.pre_uid = item2Card.id;

                    context.form_card.Update(item1Entity);
                    context.form_card.Update(item2Card);
                    break;

                // A card may be followed by a question in the same chain, so mixed pairs load each
                // side from its own table.
                case { Item1: "Card", Item2: "Question" }:
                    item1Entity = await context.form_card.FindAsync(item1.id);
                    var item2Question = await context.form_question.FindAsync(item2.id);

                    item1Entity.next_uid = item2Question.next_uid;
                    item2Question.pre_uid = item1Entity.pre_uid;

                    item2Question.next_uid = item1Entity.id;
                    item1Entity.pre_uid = item2Question.id;

                    context.form_card.Update(item1Entity);
                    context.form_question.Update(item2Question);
                    break;

                case { Item1: "Question", Item2: "Card" }:
                    var question = await context.form_question.FindAsync(item1.id);
                    item2Card = await context.form_card.FindAsync(item2.id);

                    question.next_uid = item2Card.next_uid;
                    item2Card.pre_uid = question.pre_uid;

                    item2Card.next_uid = question.id;
                    question.pre_uid = item2Card.id;

                    context.form_question.Update(question);
                    context.form_card.Update(item2Card);
                    break;

                case { Item1: "Question", Item2: "Question" }:
                    question = await context.form_question.FindAsync(item1.id);
                    item2Question = await context.form_question.FindAsync(item2.id);

                    question.next_uid = item2Question.next_uid;
                    item2Question.pre_uid = question.pre_uid;

                    item2Question.next_uid = question.id;
                    question.pre_uid = item2Question.id;

                    context.form_question.Update(question);
                    context.form_question.Update(item2Question);
                    break;
            }


            // 更新前置项和后置项的关联
            if (item0 != null)
            {
                // The item before the pair must now lead into item2, since item2 has taken item1's
                // place. Example: A.next becomes C.
                if (item0.item_type == "Card")
                {
                    var c = await context.form_card.FindAsync(item0.id);
                    c.next_uid = item2.id;
                    context.form_card.Update(c);
                }
                else if (item0.item_type == "Question")
                {
                    var q = await context.form_question.FindAsync(item0.id);
                    q.next_uid = item2.id;
                    context.form_question.Update(q);
                }
            }

            if (item3 != null)
            {
                // The item after the pair is now reached from item1, so its pre link points back
                // to item1. Example: D.pre becomes B.
                if (item3.item_type == "Card")
                {
                    var c = await context.form_card.FindAsync(item3.id);
                    c.pre_uid = item1.id;
                    context.form_card.Update(c);
                }
                else if (item3.item_type == "Question")
                {
                    var q = await context.form_question.FindAsync(item3.id);
                    q.pre_uid = item1.id;
                    context.form_question.Update(q);
                }
            }

            // 6. 一次性保存所有更改
            await context.SaveChangesAsync();

            // 7. 提交事务
            await transaction.CommitAsync();
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // A concurrency conflict is rolled back and rethrown as InvalidOperationException with
            // the original as its inner exception, so callers get a refresh-and-retry message.
            _logger.LogError(ex, "发生并发冲突，请刷新后重试。");
            await transaction.RollbackAsync();
            throw new InvalidOperationException("操作失败：数据已被其他用户修改，请刷新后重试。", ex);
        }
        catch (Exception ex)
        {
            // Any other failure is rolled back and rethrown unchanged.
            _logger.LogError(ex, "交换项失败。");
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// 处理卡片的跨项目和跨表单移动
    /// </summary>
    /// <param name="context"></param>
    /// <param name="card"></param>
    /// <param name="newParentCard"></param>
    /// <returns></returns>
    public async Task MoveCardToAnotherContainerAsync(CubeDbContext context, form_card card,
        form_card? newParentCard)
    {
        // The target form is the new parent's form, or the card's current form when the card moves
        // to the root level.
        var thisForm = newParentCard?.form ?? card.form;
        // When a parent card is given, only it is passed and newParentForm is null; when moving to
        // the root, the form is passed instead. A false return from the basic service becomes an
        // InvalidOperationException.
        if (!await _basicCardService.MoveCardToAnotherContainerAsync(card,
            newParentCard: newParentCard,
            newParentForm: newParentCard == null ? thisForm : null))
        {
            throw new InvalidOperationException($"移动卡片 {card.id} 失败");
        }
    }

    /// <summary>
    /// 处理跨表单移动
    /// </summary>
    /// <param name="context"></param>
    /// <param name="card"></param>
    /// <param name="targetForm"></param>
    /// <param name="targetParentCard"></param>
    /// <returns></returns>
    public async Task<CardMoveResult> CrossMoveCardToAnotherContainerAsync(CubeDbContext context, form_card card,
        form_form targetForm, form_card? targetParentCard)
    {
        // Unlike the other move methods, this one reports validation failures and caught errors
        // through the result object instead of throwing. IsSuccess stays false until the commit
        // succeeds.
        var result = new CardMoveResult { IsSuccess = false, Message = "", MovedCardCount = 0, MovedQuestionCount = 0 };

        // A null card fails at once, before targetForm can fall back to card.form.
        if (card == null)
        {
            result.Message = "要移动的卡片不能为空";
            _logger.LogError(result.Message);
            return result;
        }

        // 如果目标表单为空，使用卡片当前所在表单
        targetForm ??= card.form;

        // 检查循环依赖
        if (targetParentCard != null && (targetParentCard.id == card.id || await IsCardChildOfAsync(context, card.id, targetParentCard.id)))
        {
            // Moving a card into itself or any of its descendants would make its parent chain
            // loop. IsCardChildOfAsync walks upward from the target parent, one lookup per
            // ancestor.
            result.Message = $"不能将卡片移动到其自身或子卡片中，这会导致循环依赖: {card.name}({card.id}) -> {targetParentCard.name}({targetParentCard.id})";
            _logger.LogError(result.Message);
            return result;
        }

        // 检查项目ID是否匹配
        if (card.project_id != targetForm.project_id)
        {
            // Cards move only within one project. When targetForm was null it has already
            // defaulted to the card's own form, so this check compares the card with its own form.
            result.Message = $"不支持跨项目移动卡片: 源项目ID: {card.project_id}, 目标项目ID: {targetForm.project_id}";
            _logger.LogError(result.Message);
            return result;
        }

        // 检查是否跨表单
        bool isCrossFormMove = card.form_id != targetForm.id;
        // A move to another form in the same form set keeps the form_set fields; they are
        // overwritten below only when the form set also differs.
        bool isCrossFormSetMove = card.form_set_id != targetForm.form_set_id;

        _logger.LogWarning(
            $"开始移动卡片: 从 {card.form?.name ?? "未知表单"}({card.form_id})-{card.name}({card.id}) " +
            $"到 {targetForm.name}({targetForm.id})-{(targetParentCard != null ? $"{targetParentCard.name}({targetParentCard.id})" : "根目录")}");

        if (isCrossFormMove)
        {
            _logger.LogWarning($"跨表单移动: {(isCrossFormSetMove ? "跨表单集" : "同表单集内")}");
        }

        // 开启事务
        using var transaction =
            await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);

        try
        {
            // 获取所有需要移动的卡片和问题
            var cardsToMove = new List<form_card>();
            var questionsToMove = new List<form_question>();

            // 递归找出所有子卡片和问题
            cardsToMove.Add(card);
            // The card itself is added first, so the collector's duplicate check skips it. After
            // this call, cardsToMove holds the whole subtree and questionsToMove holds every
            // question under any of those cards.
            await CollectChildItemsRecursivelyAsync(context, card, cardsToMove, questionsToMove);

            _logger.LogWarning($"需要移动的卡片总数: {cardsToMove.Count}, 问题总数: {questionsToMove.Count}");

            // 从原容器移除卡片
            var sourceItems = await GetItemInContainerAsync(context, card.form, card.parent);
            // GetItemInContainerAsync returns null for an empty container, hence the null check.
            if (sourceItems != null)
            {
                var sourceItem = sourceItems.FirstOrDefault(item => item.id == card.id);
                if (sourceItem != null)
                {
                    _logger.LogWarning(
                        $"从源容器移除卡片: {sourceItem.name}({sourceItem.id}) - " +
                        $"pre:{sourceItem.pre_uid?.ToString() ?? "null"} " +
                        $"next:{sourceItem.next_uid?.ToString() ?? "null"}");

                    // Unlinking splices the card out. The predecessor keeps its own pre link and
                    // takes the card's next; the successor keeps its next and takes the card's
                    // pre. Example: A <-> X <-> C becomes A <-> C.
                    var prevItem = sourceItems.FirstOrDefault(item => item.id == sourceItem.pre_uid);
                    var nextItem = sourceItems.FirstOrDefault(item => item.id == sourceItem.next_uid);

                    if (prevItem != null)
                    {
                        await UpdateItemPointerAsync(context, prevItem, prevItem.pre_uid, sourceItem.next_uid);
                    }

                    if (nextItem != null)
                    {
                        await UpdateItemPointerAsync(context, nextItem, sourceItem.pre_uid, nextItem.next_uid);
                    }
                }
            }

            // 如果是跨表单移动，更新所有相关卡片和问题的表单信息
            if (isCrossFormMove)
            {
                _logger.LogWarning($"更新所有项目的表单信息: 从 {card.form_id} 到 {targetForm.id}");

                // Every collected card is restamped with the target form's form, project,
                // hospital, department and ward fields, so descendants stay consistent with the
                // moved card. updated_at takes local time from DateTime.Now.
                foreach (var item in cardsToMove)
                {
                    item.form_id = targetForm.id;
                    item.form_name = targetForm.name;

                    if (isCrossFormSetMove)
                    {
                        item.form_set_id = targetForm.form_set_id;
                        item.form_set_name = targetForm.form_set_name;
                    }

                    // 更新项目ID信息
                    item.project_id = targetForm.project_id;
                    item.project_name = targetForm.project_name;
                    item.hospital_id = targetForm.hospital_id;
                    item.hospital_name = targetForm.hospital_name;
                    item.department_id = targetForm.department_id;
                    item.department_name = targetForm.department_name;
                    item.ward_id = targetForm.ward_id;
                    item.ward_name = targetForm.ward_name;
                    item.updated_at = DateTime.Now;

                    context.form_card.Update(item);
                }

                // Questions under the moved subtree get the same field copy as the cards.
                foreach (var question in questionsToMove)
                {
                    question.form_id = targetForm.id;
                    question.form_name = targetForm.name;

                    if (isCrossFormSetMove)
                    {
                        question.form_set_id = targetForm.form_set_id;
                        question.form_set_name = targetForm.form_set_name;
                    }

                    // 更新项目ID信息
                    question.project_id = targetForm.project_id;
                    question.project_name = targetForm.project_name;
                    question.hospital_id = targetForm.hospital_id;
                    question.hospital_name = targetForm.hospital_name;
                    question.department_id = targetForm.department_id;
                    question.department_name = targetForm.department_name;
                    question.ward_id = targetForm.ward_id;
                    question.ward_name = targetForm.ward_name;
                    question.updated_at = DateTime.Now;

                    context.form_question.Update(question);
                }
            }

            // 设置卡片的新父级和指针
            card.parent_id = targetParentCard?.id;
            // The pointers are cleared so the card keeps no links into the source list. If the
            // target container is empty, the card stays that way as its only item.
            card.pre_uid = null;
            card.next_uid = null;

            // 获取目标容器中的项目
            var targetItems = await GetItemInContainerAsync(context, targetForm, targetParentCard);
            if (targetItems?.Count > 0)
            {
                // 将卡片添加到目标容器最后
                var lastItem = targetItems.LastOrDefault(item => item.next_uid == null);
                // The tail is the item whose next_uid is null. Appending after it places the moved
                // card last in its new container.
                if (lastItem != null)
                {
                    _logger.LogWarning(
                        $"目标容器的最后一项: {lastItem.name}({lastItem.id}) - {lastItem.item_type} - " +
                        $"pre:{lastItem.pre_uid?.ToString() ?? "null"} " +
                        $"next:{lastItem.next_uid?.ToString() ?? "null"}");

                    card.pre_uid = lastItem.id;

                    // The tail may be a card or a question, so its entity is loaded from the
                    // matching table before its next link is set to the moved card.
                    if (lastItem.item_type == "Card")
                    {
                        var lastCard = await context.form_card.FindAsync(lastItem.id);
                        if (lastCard != null)
                        {
                            lastCard.next_uid = card.id;
                            context.form_card.Update(lastCard);
                            _logger.LogWarning(
                                $"更新目标容器最后一项的后指针: {lastCard.name}({lastCard.id}) -> {card.name}({card.id})");
                        }
                    }
                    else if (lastItem.item_type == "Question")
                    {
                        var lastQuestion = await context.form_question.FindAsync(lastItem.id);
                        if (lastQuestion != null)
                        {
                            lastQuestion.next_uid = card.id;
                            context.form_question.Update(lastQuestion);
                            _logger.LogWarning(
                                $"更新目标容器最后一项的后指针: {lastQuestion.display_name}({lastQuestion.id}) -> {card.name}({card.id})");
                        }
                    }
                }
            }

            // 更新卡片信息
            context.form_card.Update(card);
            _logger.LogWarning(
                $"移动后card状态: parentId:{card.parent_id?.ToString() ?? "null"} - " +
                $"preuid:{card.pre_uid?.ToString() ?? "null"} - " +
                $"id:{card.id} - " +
                $"nextuid:{card.next_uid?.ToString() ?? "null"}");

            // 保存所有更改
            await context.SaveChangesAsync();

            // 提交事务
            await transaction.CommitAsync();

            // MovedCardCount includes the moved card itself, which is why the message subtracts
            // one when it reports child cards.
            result.IsSuccess = true;
            result.MovedCardCount = cardsToMove.Count;
            result.MovedQuestionCount = questionsToMove.Count;
            result.Message =
                $"成功移动卡片 {card.name} 及其{cardsToMove.Count - 1}个子卡片和{questionsToMove.Count}个问题到{(targetParentCard == null ? "根目录" : targetParentCard.name)}";

            _logger.LogWarning(result.Message);
            return result;
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // Errors are rolled back and returned as a failed result, not rethrown, so callers
            // must check IsSuccess.
            _logger.LogError(ex, $"移动卡片时发生并发冲突: {card.id}");
            await transaction.RollbackAsync();
            result.Message = "操作失败：数据已被其他用户修改，请刷新后重试";
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"移动卡片失败: {card.id} - {ex.Message}");
            await transaction.RollbackAsync();
            result.Message = $"移动卡片失败: {ex.Message}";
            return result;
        }
    }

    /// <summary>
    /// 检查一个卡片是否为另一个卡片的子卡片
    /// </summary>
    private async Task<bool> IsCardChildOfAsync(CubeDbContext context, Guid parentCardId, Guid childCardId)
    {
        // Starting at childCardId, the loop follows parent_id upward and returns true as soon as
        // parentCardId appears as a parent. Example: a target T with T.parent=Y and Y.parent=X
        // returns true for X. It returns false on reaching a root card or an id with no row.
        var currentCardId = childCardId;

        while (true)
        {
            var currentCard = await context.form_card.FindAsync(currentCardId);
            if (currentCard?.parent_id == null)
                return false;

            if (currentCard.parent_id == parentCardId)
                return true;

            currentCardId = currentCard.parent_id.Value;
        }
    }


    public async Task DeleteCardAsync(CubeDbContext context, form_card card,
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = null)
    {
        // 使用事务管理器确保事务安全
        var transactionManager = new TransactionManager(context, transaction);

        // The caller's optional transaction goes to the TransactionManager, and the recursion
        // receives whatever transaction the manager hands back. Commit and rollback are both
        // routed through the manager.
        try
        {
            // 递归删除卡片及其子卡片
            await DeleteCardRecursivelyAsync(context, card, transactionManager.GetTransaction());

            // 提交事务
            await transactionManager.CommitAsync();
        }
        catch (Exception ex)
        {
            // 回滚事务
            await transactionManager.RollbackAsync();

            // The failure is logged after the rollback and then rethrown, so the caller still sees
            // the original exception.
            _logger.LogError(ex, "删除卡片 {CardId} 失败", card.id);
            throw;
        }
    }

    private async Task DeleteCardRecursivelyAsync(CubeDbContext context, form_card card,
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = null)
    {
        // 1. 重新检查卡片是否已被删除
        var cardToDelete = await context.form_card.FindAsync(card.id);
        // The card is reloaded by id. If it no longer exists the call returns, so repeated or
        // overlapping deletions of the same subtree do nothing.
        if (cardToDelete == null) return;

        // 2. 获取并删除所有子卡片
        var childCards = await context.form_card
            .Where(c => c.parent_id == cardToDelete.id)
            .ToListAsync();

        // Child cards are deleted depth-first before their parent, so each descendant is handled
        // while the card above it still exists.
        foreach (var childCard in childCards)
        {
            // 递归删除子卡片
            await DeleteCardRecursivelyAsync(context, childCard, transaction);
        }

        // 3. 获取并删除卡片下的所有问题
        var questions = await context.form_question
            .Where(q => q.card_id == cardToDelete.id)
            .ToListAsync();

        // Each question is detached through the basic service before it is marked for removal from
        // the context.
        foreach (var question in questions)
        {
            // 移除问题本身
            await _basicCardService.RemoveQuestionFromCardAsync(card, question);
            context.form_question.Remove(question);
        }

        // 4. 从父级移除卡片
        if (!cardToDelete.parent_id.HasValue)
        {
            // A card without parent_id sits at the form's root and is detached from the form;
            // otherwise it is detached from its loaded parent card. If parent_id is set but parent
            // is not loaded, neither branch runs.
            await _basicCardService.RemoveCardFromFormAsync(cardToDelete.form, cardToDelete);
        }
        else if (cardToDelete.parent != null)
        {
            await _basicCardService.RemoveCardFromCardAsync(cardToDelete.parent, cardToDelete);
        }

        // This method only marks entities as removed; none of its own statements calls
        // SaveChangesAsync.
        _logger.LogWarning($"正在删除卡片: {cardToDelete.name} ({cardToDelete.id})");

        // 移除卡片
        context.form_card.Remove(cardToDelete);
    }

    /// <summary>
    /// 删除问题（使用事务）
    /// </summary>
    public async Task DeleteQuestionAsync(CubeDbContext context, form_question question)
    {
        // Runs the internal delete in its own RepeatableRead transaction; callers already inside a
        // transaction use DeleteQuestionWithoutTransactionAsync instead.
        using var transaction =
            await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);

        try
        {
            await DeleteQuestionInternalAsync(context, question);
            await transaction.CommitAsync();
        }
        catch (Exception ex)
        {
            // Rolls back before logging and rethrows the original exception.
            await transaction.RollbackAsync();
            _logger.LogError(ex, $"删除问题 {question.id} 失败。");
            throw;
        }
    }

    /// <summary>
    /// 删除问题（不使用事务，用于外部已有事务的情况）
    /// </summary>
    public async Task DeleteQuestionWithoutTransactionAsync(CubeDbContext context, form_question question)
    {
        // Same steps without opening a transaction, so the delete joins whatever transaction the
        // context already has.
        await DeleteQuestionInternalAsync(context, question);
    }

    /// <summary>
    /// 删除问题的内部实现逻辑
    /// </summary>
    private async Task DeleteQuestionInternalAsync(CubeDbContext context, form_question question)
    {
        // The log line dereferences question.card.form, so the passed question needs its card and
        // that card's form loaded.
        _logger.LogWarning(
            $"DeleteQuestionAsync: {question.display_name} - {question.id} in {question.card.form.name} - {question.card.name} - {question.card.id}");

        // 预加载所有需要的数据，避免延迟加载问题
        var questionToDelete = await context.form_question
            .Include(q => q.card)
            .FirstOrDefaultAsync(q => q.id == question.id);

        // The question is reloaded with its card included. A missing row is logged and treated as
        // already deleted.
        if (questionToDelete == null)
        {
            _logger.LogWarning($"要删除的问题 {question.id} 不存在");
            return;
        }

        // 从卡片中移除问题
        if (questionToDelete.card != null)
        {
            // Detaching goes through the basic service with the reloaded card before the row is
            // removed.
            await _basicCardService.RemoveQuestionFromCardAsync(questionToDelete.card, questionToDelete);
        }

        // 删除问题
        context.form_question.Remove(questionToDelete);
        // Unlike the card deletion path, this path saves immediately.
        await context.SaveChangesAsync();
    }

    // 辅助方法
    private async Task<List<ContainerItemViewModel>> GetItemInContainerAsync(
        CubeDbContext context, form_form thisForm, form_card? container)
    {
        // Builds a flat list of the container's items in the order the queries return them, not
        // chain order, so callers move through it with pre_uid and next_uid.
        var itemList = new List<ContainerItemViewModel>();

        _logger.LogWarning(
            $"GetItemInContainerAsync - Start: Form:{thisForm.name}({thisForm.id}) Container:{container?.name}({container?.id})");

        // A card belongs to the container when it is in this form and either has no parent (root
        // level, container null) or has the container as its parent.
        var cards = await context.form_card
            .Where(c => c.form_id == thisForm.id && (container == null ? c.parent_id == null : c.parent_id == container.id))
            .ToListAsync();

        if (cards != null)
        {
            foreach (var card in cards)
            {
                itemList.Add(new ContainerItemViewModel
                {
                    id = card.id,
                    name = card.name,
                    item_type = "Card",
                    pre_uid = card.pre_uid,
                    next_uid = card.next_uid
                });
            }
        }

        // Questions exist only inside cards, so the root level contributes cards alone.
        if (container != null)
        {
            var questions = await context.form_question
                .Where(q => q.card_id == container.id)
                .ToListAsync();

            if (questions != null)
            {
                foreach (var question in questions)
                {
                    itemList.Add(new ContainerItemViewModel
                    {
                        id = question.id,
                        name = question.display_name,
                        item_type = "Question",
                        pre_uid = question.pre_uid,
                        next_uid = question.next_uid
                    });
                }
            }
        }

        // The rest only writes the chain to the log and does not alter itemList. It starts at the
        // first item with no predecessor, follows next_uid, and then logs the items still left in
        // the unloggedItems copy.
        var unloggedItems = itemList.ToList();
        var logItem = unloggedItems
            .Where(item => item.pre_uid == null)
            .FirstOrDefault();

        if (logItem != null)
        {
            _logger.LogWarning(
                $"GetItemInContainerAsync: {Guid.Empty} - {logItem.id} - {logItem.next_uid} - {logItem.item_type} - {logItem.name}");
            while (logItem.next_uid != null)
            {
                var nextItem = itemList.Where(item => item.id == logItem.next_uid).FirstOrDefault();
                // A next_uid pointing outside this container ends the walk.
                if (nextItem == null) break;

                unloggedItems.Remove(logItem);
                logItem = nextItem;
                _logger.LogWarning(
                    $"GetItemInContainerAsync: {logItem.pre_uid} - {logItem.id} - {logItem.next_uid ?? Guid.Empty} - {logItem.item_type} - {logItem.name}");

                if (logItem.next_uid == null) unloggedItems.Remove(logItem);
            }

            if (unloggedItems.Count > 0)
            {
                foreach (var item in unloggedItems)
                {
                    _logger.LogWarning(
                        $"GetItemInContainerAsync: {item.pre_uid} - {item.id} - {item.next_uid ?? Guid.Empty} - {item.item_type} - {item.name}");
                }
            }
        }

        // An empty container yields null instead of an empty list, so callers must check for null.
        return itemList.Any() ? itemList : null;
    }

    /// <summary>
    /// 递归地收集父卡片下的所有子卡片和问题
    /// </summary>
    private async Task CollectChildItemsRecursivelyAsync(CubeDbContext context, form_card parentCard,
        List<form_card> cardsCollector, List<form_question> questionsCollector)
    {
        // Each child card is added and fully expanded before the parent's own questions are
        // collected, so the lists fill depth-first.
        _logger.LogWarning($"收集卡片 {parentCard.name}({parentCard.id}) 的子项");

        // 收集所有子卡片
        var childCards = await context.form_card
            .Where(c => c.parent_id == parentCard.id)
            .ToListAsync();

        foreach (var childCard in childCards)
        {
            // The id check skips cards already collected. Because the starting card was added
            // first, this also stops the recursion if parent_id links ever form a cycle.
            if (!cardsCollector.Any(c => c.id == childCard.id))
            {
                _logger.LogWarning($"添加子卡片: {childCard.name}({childCard.id})");
                cardsCollector.Add(childCard);
                // 递归处理子卡片的子项
                await CollectChildItemsRecursivelyAsync(context, childCard, cardsCollector, questionsCollector);
            }
        }

        // 收集所有问题
        var questions = await context.form_question
            .Where(q => q.card_id == parentCard.id)
            .ToListAsync();

        foreach (var question in questions)
        {
            // Questions with an id already collected are skipped in the same way.
            if (!questionsCollector.Any(q => q.id == question.id))
            {
                _logger.LogWarning($"添加问题: {question.display_name}({question.id})");
                questionsCollector.Add(question);
            }
        }
    }

    /// <summary>
    /// 更新项目的指针
    /// </summary>
    private async Task UpdateItemPointerAsync(CubeDbContext context,
        ContainerItemViewModel item, Guid? prevPointer = null, Guid? nextPointer = null)
    {
        // Overwrites both links on the entity loaded from the table named by item_type; a missing
        // row or an unknown type changes nothing. Both pointers are always written, so callers
        // pass the current value for the side they keep.
        _logger.LogWarning(
            $"UpdateItemPointerAsync: {item.name} - {item.id}, prev: {prevPointer}, next: {nextPointer}");
        if (item.item_type == "Card")
        {
            var cardEntity = await context.form_card.FindAsync(item.id);
            if (cardEntity != null)
            {
                cardEntity.pre_uid = prevPointer;
                cardEntity.next_uid = nextPointer;
                context.form_card.Update(cardEntity);
            }
        }
        else if (item.item_type == "Question")
        {
            var questionEntity = await context.form_question.FindAsync(item.id);
            if (questionEntity != null)
            {
                questionEntity.pre_uid = prevPointer;
                questionEntity.next_uid = nextPointer;
                context.form_question.Update(questionEntity);
            }
        }
    }

    /// <summary>
    /// 根据ID获取项目
    /// </summary>
    private async Task<ContainerItemViewModel> GetItemByIdAsync(CubeDbContext context, Guid? itemId)
    {
        // Returns null for a null id. The card table is searched before the question table, so the
        // first match decides item_type.
        if (itemId == null) return null;

        // 尝试作为卡片查找
        var card = await context.form_card.FindAsync(itemId.Value);
        if (card != null)
        {
            return new ContainerItemViewModel
            {
                id = card.id,
                name = card.name,
                item_type = "Card",
                pre_uid = card.pre_uid,
                next_uid = card.next_uid
            };
        }

        // 尝试作为问题查找
        var question = await context.form_question.FindAsync(itemId.Value);
        if (question != null)
        {
            return new ContainerItemViewModel
            {
                id = question.id,
                name = question.display_name,
                item_type = "Question",
                pre_uid = question.pre_uid,
                next_uid = question.next_uid
            };
        }

        // Null when the id matches neither a card nor a question.
        return null;
    }
}
