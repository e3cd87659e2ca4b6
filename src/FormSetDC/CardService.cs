/*
 * Keeps the cards and questions of a form in ordered sibling lists and edits those lists: it
 * appends cards and questions, moves an item one place up or down, moves a card to another
 * container within a form or across forms, and deletes cards or questions. Order is stored as a
 * doubly linked list rather than a position number: each card or question holds pre_uid and
 * next_uid, which name the ids of its neighbours. A container is either the form's root, meaning
 * the cards with no parent, or a parent card, whose child cards and questions share one mixed
 * list. Each operation reads the container through GetItemInContainerAsync into
 * ContainerItemViewModel records tagged "Card" or "Question", finds the neighbours from their
 * pointers, then loads the tracked entities by id, rewrites their pointers and saves. Most writes
 * run inside a RepeatableRead transaction opened on the CubeDbContext that each public method
 * receives from its caller.
 */
using Bio.Models;
using Bio.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// Within one container the append methods require exactly one tail, an item with next_uid
    /// null, and throw when they find none or several. The move and delete methods rely on every
    /// pointer naming an item in the same container, because they look neighbours up in that
    /// container's list or by id.
    /// </summary>
    public class CardService : ICardService
    {
        private readonly ILogger<CardService> _logger;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        /// <summary>
        /// The database context is not held by the service; every public method takes it as an
        /// argument, so the caller decides its lifetime and whether a transaction is already open
        /// on it.
        /// </summary>
        public CardService(ILogger<CardService> logger, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        /// <summary>
        /// 添加卡片到根目录
        /// </summary>
        /// <param name="context"></param>
        /// <param name="thisForm"></param>
        /// <param name="newCard"></param>
        /// <returns></returns>
        public async Task<form_card> AddCardToRootAsync(CubeDbContext context, form_form thisForm, form_card newCard = null)
        {

            // 如果 newCard 为空，则创建一个新的卡片
            if (newCard == null)
            {
                // A generated card gets a sequential id, a numeric name and copies of the form's
                // identity fields, and its pointers start null; they are set below.
                newCard = CreateNewCard(thisForm);
            }

            // The container is read before the transaction opens; the tail picked from this list
            // is the item the new card will follow.
            var items = await GetItemInContainerAsync(context, thisForm);

            // 开始事务
            using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);
            // Any failure after this point, including a broken list, rolls back the transaction
            // and rethrows, so neither the old tail nor the new card is written.
            try
            {
                _logger.LogWarning($"AddCardToRootAsync: {newCard.name} - {newCard.id}");

                // 配置指针
                if (items == null || items.Count == 0)
                {
                    // 如果根目录为空首先要保证指针是 null
                    newCard.pre_uid = null;
                    // In an empty root the new card is both head and tail, so both of its pointers
                    // must be null.
                    newCard.next_uid = null;
                }
                else
                {
                    // Only items whose next_uid is null count as tails. For a root list A→B→C this
                    // gives [C]. If two cards both have next_uid null, the count is 2 and the list
                    // is treated as broken.
                    var tailItems = items.Where(item => item.next_uid == null).ToList();
                    if (tailItems == null || tailItems.Count != 1)
                    {
                        throw new Exception("根目录卡片链表异常");
                    }
                    // The new card is appended after the tail, so it becomes the last card at root
                    // level.
                    var tailItem = tailItems.First();
                    // The root container only ever holds cards, because GetItemInContainerAsync
                    // adds questions only when a parent card is given, so the tail is always
                    // loaded from form_card.
                    var tailCard = await context.form_card.FindAsync(tailItem.id);
                    // The old tail and the new card are linked in both directions.
                    // newCard.next_uid is left as it came, which is null for a generated card, so
                    // the new card becomes the tail.
                    tailCard!.next_uid = newCard.id;
                    newCard.pre_uid = tailCard.id;

                    context.form_card.Update(tailCard!);
                }


                // 添加卡片到根目录
                var existingCard = await context.form_card.FindAsync(newCard.id);
                // FindAsync returns the tracked instance or loads the row. When a card with this
                // id already exists, its values are overwritten with SetValues, and no second
                // entity with the same key is added.
                if (existingCard != null)
                {
                    context.Entry(existingCard).CurrentValues.SetValues(newCard);
                }
                else
                {
                    context.form_card.Add(newCard);
                }

                // One SaveChangesAsync writes the old tail's new next_uid and the new card
                // together, and the commit runs only after it succeeds.
                await context.SaveChangesAsync();
                await transaction.CommitAsync();

                // The returned card carries its final pointers: pre_uid names the old tail, or is
                // null when the root was empty.
                return newCard;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "添加卡片到根目录失败。");
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// 添加卡片到父卡片
        /// </summary>
        /// <param name="context"></param>
        /// <param name="parentCard"></param>
        /// <param name="newCard"></param>
        /// <returns></returns>
        public async Task<form_card> AddCardToParentCardAsync(CubeDbContext context, form_card parentCard, form_card newCard = null)
        {
            // 如果 newCard 为空，则创建一个新的卡片
            if (newCard == null)
            {
                // parentCard.form must be loaded, because both the generated card's form fields
                // and the container lookup below read it.
                newCard = CreateNewCard(parentCard.form);
            }

            // 添加父卡片并配置指针
            newCard.parent_id = parentCard.id;

            // With a parent card given, the container holds that card's child cards and its
            // questions in one list, so the tail can be of either type.
            var items = await GetItemInContainerAsync(context, parentCard.form, parentCard);

            // 开始事务
            using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);
            try
            {
                // The log line dereferences parentCard.form.name, so a parent card without its
                // form loaded fails here and the transaction is rolled back.
                _logger.LogWarning($"AddCardToParentCardAsync: {newCard.name} - {newCard.id} in {parentCard.form.name} - {parentCard.name} - {parentCard.id}");

                // 配置指针
                if (items == null || items.Count == 0)
                {
                    // 如果父卡片容器为空首先要保证指针是 null
                    newCard.pre_uid = null;
                    newCard.next_uid = null;
                }
                else
                {
                    var tailItems = items.Where(item => item.next_uid == null).ToList();
                    // The same tail rule applies as at the root: exactly one item with next_uid
                    // null, otherwise an exception is thrown and rolled back.
                    if (tailItems == null || tailItems.Count != 1)
                    {
                        throw new Exception("父卡片容器中的卡片链表异常");
                    }
                    var tailItem = tailItems.First();
                    // GetItemInContainerAsync only produces the types "Card" and "Question", so
                    // one of the two branches below runs. It sets the tail's next_uid in its own
                    // table, matching the pre_uid set here.
                    newCard.pre_uid = tailItem.id;
                    if (tailItem.item_type == "Card")
                    {
                        var tailCard = await context.form_card.FindAsync(tailItem.id);
                        tailCard!.next_uid = newCard.id;
                        context.form_card.Update(tailCard!);
                    }
                    else if (tailItem.item_type == "Question")
                    {
                        var tailQuestion = await context.form_question.FindAsync(tailItem.id);
                        tailQuestion!.next_uid = newCard.id;
                        context.form_question.Update(tailQuestion!);

                    }
                }

                // 添加卡片到父卡片
                var existingCard = await context.form_card.FindAsync(newCard.id);
                // An existing card with this id is overwritten in place, as in AddCardToRootAsync.
                // Its parent_id and pointers come from newCard, which was set above.
                if (existingCard != null)
                {
                    context.Entry(existingCard).CurrentValues.SetValues(newCard);
                }
                else
                {
                    context.form_card.Add(newCard);
                }

                // The tail update and the insert or overwrite are saved together and then
                // committed. Any exception rolls both back.
                await context.SaveChangesAsync();
                await transaction.CommitAsync();

                return newCard;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "添加卡片到父卡片失败。");
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// 添加问题到卡片
        /// </summary>
        /// <param name="context"></param>
        /// <param name="card"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public async Task<form_question> AddQuestionToCardAsync(CubeDbContext context, form_card card, column_definition column)
        {
            // The question takes its display name, table and column ids and names, and data type
            // from the column. It takes its form, form set, project, ward, department and hospital
            // fields from the card. column.table must be loaded because table_name reads
            // column.table.unique_name.
            var newQuestion = new form_question
            {
                id = Common.SequentialGuidGenerator.NewGuid(),
                card_id = card.id,
                display_name = column.display_name,
                table_definition_id = column.table_id,
                table_name = column.table.unique_name,
                column_definition_id = column.id,
                column_name = column.unique_name,
                data_type = column.data_type,
                is_tip_label = false,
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
                created_at = DateTime.Now,
                updated_at = DateTime.Now
            };

            // The option subset is copied only when the column has one; otherwise the property
            // keeps whatever form_question sets by default.
            if (column.option_set != null)
            {
                newQuestion.select_sorted_option_subset = column.option_set;
            }

            // card.form is read both here and in the container lookup below, so it must be loaded
            // on the card that is passed in.
            _logger.LogWarning($"AddQuestionToCardAsync: {newQuestion.display_name} - {newQuestion.id} in {card.form.name} - {card.name} - {card.id}");

            // This method opens no transaction of its own. The tail update and the insert are
            // written by the single SaveChangesAsync at the end, inside whatever transaction the
            // caller may have open.
            var items = await GetItemInContainerAsync(context, card.form, card);
            if (items != null && items.Count > 0)
            {
                // A broken list throws before anything is saved, so no pointer or question is
                // written. In an empty card no neighbour is touched and the question's pointers
                // are not assigned here.
                var tailItems = items.Where(item => item.next_uid == null).ToList();
                if (tailItems == null || tailItems.Count != 1)
                {
                    throw new Exception("父卡片容器中的卡片链表异常");
                }
                var tailItem = tailItems.First();
                // Example: a card holding question Q1 followed by child card C2 (Q1→C2) gives tail
                // C2. C2.next_uid and newQuestion.pre_uid then link the pair, so the order becomes
                // Q1→C2→new.
                newQuestion.pre_uid = tailItem.id;

                if (tailItem!.item_type == "Question")
                {
                    var tailQuestion = await context.form_question.FindAsync(tailItem.id);
                    tailQuestion!.next_uid = newQuestion.id;
                    context.form_question.Update(tailQuestion!);
                }
                else if (tailItem!.item_type == "Card")
                {
                    var tailCard = await context.form_card.FindAsync(tailItem.id);
                    tailCard!.next_uid = newQuestion.id;
                    context.form_card.Update(tailCard!);
                }
            }

            // Adding the question and saving also writes the tail's pointer change, because that
            // entity was tracked and marked updated above.
            context.form_question.Add(newQuestion);
            await context.SaveChangesAsync();

            return newQuestion;
        }

        /// <summary>
        /// 上移卡片
        /// </summary>
        /// <param name="context"></param>
        /// <param name="card"></param>
        /// <returns></returns>
        public async Task MoveCardUpAsync(CubeDbContext context, form_card card)
        {
            // 查找前一个卡片（同一表单且排序在当前卡片之前）
            if (card.pre_uid == null)
            {
                // The check reads pre_uid from the card instance passed in. A card already at the
                // head of its container is logged and left unchanged, and no exception is thrown.
                _logger.LogWarning($"卡片 {card.id} 没有前驱卡片。");
                return;
            }

            _logger.LogWarning($"MoveCardUpAsync: {card.name} - {card.id} in {card.form.name}");

            // card.parent is used as the container, so it has to be loaded for a child card; a
            // null value selects the form's root list. card.form must be loaded as well.
            var itemList = await GetItemInContainerAsync(context, card.form, card.parent);

            // 获取要交换的两个项
            var item1 = itemList!.FirstOrDefault(item => item.id == card.id);
            // item2 is the predecessor. Passing (item2, item1) keeps the swap helper's rule that
            // its first argument is the earlier of the two. Example: moving C up in P→C→N calls
            // swap(P, C) and yields C→P→N.
            var item2 = itemList!.FirstOrDefault(item => item.id == item1!.pre_uid);

            await SwapAdjacentItemAsync(context, itemList, item2!, item1!);
        }

        /// <summary>
        /// 下移卡片
        /// </summary>
        /// <param name="context"></param>
        /// <param name="card"></param>
        /// <returns></returns>
        public async Task MoveCardDownAsync(CubeDbContext context, form_card card)
        {
            // 查找后一个
            if (card.next_uid == null)
            {
                // A card that is already the tail of its container is logged and left unchanged.
                _logger.LogWarning($"卡片 {card.id} 没有后继卡片。");
                return;
            }

            _logger.LogWarning($"MoveCardDownAsync: {card.name} - {card.id} in {card.form.name}");

            var itemList = await GetItemInContainerAsync(context, card.form, card.parent);

            // 获取要交换的两个项
            var item1 = itemList!.FirstOrDefault(item => item.id == card.id);
            // item2 is the successor named by the card's next_uid, looked up in the same container
            // list.
            var item2 = itemList!.FirstOrDefault(item => item.id == item1!.next_uid);

            // The card goes first because it is the earlier item. Example: moving C down in C→N→X
            // calls swap(C, N) and yields N→C→X.
            await SwapAdjacentItemAsync(context, itemList, item1!, item2!);
        }

        /// <summary>
        /// 上移问题
        /// </summary>
        /// <param name="context"></param>
        /// <param name="question"></param>
        /// <returns></returns>
        public async Task MoveQuestionUpAsync(CubeDbContext context, form_question question)
        {
            // 查找前一个问题（同一卡片且排序在当前问题之前）
            if (question.pre_uid == null)
            {
                // A question that is already the head of its card's list is left unchanged.
                _logger.LogWarning($"问题 {question.id} 没有前驱问题。");
                return;
            }

            _logger.LogWarning($"MoveQuestionUpAsync: {question.display_name} - {question.id} in {question.card.form.name} - {question.card.name} - {question.card.id}");

            // A question always belongs to a card, so question.card is the container. Both
            // question.card and question.card.form must be loaded.
            var itemList = await GetItemInContainerAsync(context, question.card.form, question.card);

            // 获取要交换的两个项
            var item1 = itemList!.FirstOrDefault(item => item.id == question.id);
            var item2 = itemList!.FirstOrDefault(item => item.id == item1!.pre_uid);

            // The predecessor may be a child card or a question, because both share the card's
            // list; the swap helper handles each pair of types.
            await SwapAdjacentItemAsync(context, itemList, item2!, item1!);
        }

        /// <summary>
        /// 下移问题
        /// </summary>
        /// <param name="context"></param>
        /// <param name="question"></param>
        /// <returns></returns>
        public async Task MoveQuestionDownAsync(CubeDbContext context, form_question question)
        {
            // 查找后一个问题
            if (question.next_uid == null)
            {
                // A question that is already the tail of its card's list is left unchanged.
                _logger.LogWarning($"问题 {question.id} 没有后继问题。");
                return;
            }

            _logger.LogWarning($"MoveQuestionDownAsync: {question.display_name} - {question.id} in {question.card.form.name} - {question.card.name} - {question.card.id}");

            var itemList = await GetItemInContainerAsync(context, question.card.form, question.card);

            // 获取要交换的两个项
            var item1 = itemList!.FirstOrDefault(item => item.id == question.id);
            var item2 = itemList!.FirstOrDefault(item => item.id == item1!.next_uid);

            // The question is the earlier item and its successor the later one, following the same
            // argument order as MoveCardDownAsync.
            await SwapAdjacentItemAsync(context, itemList, item1!, item2!);
        }

        /// <summary>
        /// 交换相邻两个项目
        /// </summary>
        /// <param name="context"></param>
        /// <param name="itemList"></param>
        /// <param name="item1"></param>
        /// <param name="item2"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task SwapAdjacentItemAsync(CubeDbContext context, List<ContainerItemViewModel>? itemList, ContainerItemViewModel item1, ContainerItemViewModel item2)
        {
            // 查找前一项和后一项
            var item0 = itemList!.FirstOrDefault(item => item.id == item1!.pre_uid);
            // item0 and item3 are the outer neighbours, found from the list that was read before
            // the transaction. Either one is null when the pair sits at the head or the tail. The
            // caller must pass item1 and item2 so that item1.next_uid equals item2.id.
            var item3 = itemList!.FirstOrDefault(item => item.id == item2!.next_uid);

            // 开始事务
            using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);
            try
            {
                _logger.LogWarning($"SwapAdjacentItemAsync: {item1!.name} - {item1!.id} - {item1!.pre_uid ?? Guid.Empty} - {item1!.next_uid ?? Guid.Empty} - {item1!.item_type}");
                _logger.LogWarning($"SwapAdjacentItemAsync: {item2!.name} - {item2!.id} - {item2!.pre_uid ?? Guid.Empty} - {item2!.next_uid ?? Guid.Empty} - {item2!.item_type}");

                // 交换项的指针
                switch ((item1!.item_type, item2!.item_type))
                {
                    case ("Card", "Card"):
                        {
                            var item1Entity = await context.form_card.FindAsync(item1!.id);
                            var item2Entity = await context.form_card.FindAsync(item2!.id);

                            // Order matters here. item1.next_uid is copied from item2 before
                            // item2's pointers change, and item2.pre_uid is copied from item1
                            // before item1.pre_uid is overwritten. Example: for X→A→B→Y with
                            // item1=A and item2=B, this gives A.next=Y, B.pre=X, B.next=A and
                            // A.pre=B.
                            item1Entity!.next_uid = item2Entity!.next_uid;    // item2 原来的后继(item3)（可能是 null）
                            item2Entity!.pre_uid = item1Entity!.pre_uid;    // item1 原来的前驱(item0)（可能是 null）
                            item2Entity!.next_uid = item1Entity!.id;        // item2 的新后继是 item1
                            item1Entity!.pre_uid = item2Entity.id;        // item1 的新前驱是 item2

                            context.form_card.Update(item1Entity);
                            context.form_card.Update(item2Entity);
                        }
                        break;

                    // A card followed by a question: the same assignments as above, with item2
                    // loaded from form_question.
                    case ("Card", "Question"):
                        {
                            var item1Entity = await context.form_card.FindAsync(item1!.id);
                            var item2Entity = await context.form_question.FindAsync(item2!.id);

                            item1Entity!.next_uid = item2Entity!.next_uid;    // item2 原来的后继(item3)（可能是 null）

                            item2Entity!.pre_uid = item1Entity!.pre_uid;    // item1 原来的前驱(item0)（可能是 null）
                            item2Entity!.next_uid = item1Entity!.id;        // item2 的新后继是 item1
                            item1Entity!.pre_uid = item2Entity.id;        // item1 的新前驱是 item2

                            context.form_card.Update(item1Entity);
                            context.form_question.Update(item2Entity);
                        }
                        break;

                    // A question followed by a card: the same assignments, with item1 loaded from
                    // form_question.
                    case ("Question", "Card"):
                        {
                            var item1Entity = await context.form_question.FindAsync(item1!.id);
                            var item2Entity = await context.form_card.FindAsync(item2!.id);

                            item1Entity!.next_uid = item2Entity!.next_uid;    // item2 原来的后继(item3)（可能是 null）
                            item2Entity!.pre_uid = item1Entity!.pre_uid;    // item1 原来的前驱(item0)（可能是 null）
                            item2Entity!.next_uid = item1Entity!.id;        // item2 的新后继是 item1
                            item1Entity!.pre_uid = item2Entity.id;        // item1 的新前驱是 item2

                            context.form_question.Update(item1Entity);
                            context.form_card.Update(item2Entity);
                        }
                        break;

                    // Two questions: the same assignments, with both entities loaded from
                    // form_question.
                    case ("Question", "Question"):
                        {
                            var item1Entity = await context.form_question.FindAsync(item1!.id);
                            var item2Entity = await context.form_question.FindAsync(item2!.id);

                            item1Entity!.next_uid = item2Entity!.next_uid;    // item2 原来的后继(item3)（可能是 null）
                            item2Entity!.pre_uid = item1Entity!.pre_uid;    // item1 原来的前驱(item0)（可能是 null）
                            item2Entity!.next_uid = item1Entity!.id;        // item2 的新后继是 item1
                            item1Entity!.pre_uid = item2Entity.id;        // item1 的新前驱是 item2

                            context.form_question.Update(item1Entity);
                            context.form_question.Update(item2Entity);
                        }
                        break;
                }

                // 重新配置前后项的指针
                if (item0 != null)
                {
                    // item0 used to point at item1 and now points at item2, which has moved to the
                    // front of the pair. In the example, X.next becomes B.
                    if (item0!.item_type == "Card")
                    {
                        var item0Entity = await context.form_card.FindAsync(item0!.id);
                        item0Entity!.next_uid = item2!.id;
                        context.form_card.Update(item0Entity!);
                    }
                    else if (item0!.item_type == "Question")
                    {
                        var item0Entity = await context.form_question.FindAsync(item0!.id);
                        item0Entity!.next_uid = item2!.id;
                        context.form_question.Update(item0Entity!);
                    }
                }

                if (item3 != null)
                {
                    // item3 used to point back at item2 and now points at item1, which has moved
                    // to the back. In the example, Y.pre becomes A, so the list reads X→B→A→Y.
                    if (item3!.item_type == "Card")
                    {
                        var item3Entity = await context.form_card.FindAsync(item3!.id);
                        item3Entity!.pre_uid = item1!.id;
                        context.form_card.Update(item3Entity!);
                    }
                    else if (item3!.item_type == "Question")
                    {
                        var item3Entity = await context.form_question.FindAsync(item3!.id);
                        item3Entity!.pre_uid = item1!.id;
                        context.form_question.Update(item3Entity!);

                    }
                }

                // Up to six updated entities are written by this single save, so the swap and its
                // neighbour fixes are committed together.
                await context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // A concurrency conflict is rolled back and rethrown as InvalidOperationException
                // with a refresh-and-retry message, and the original exception is kept as the
                // inner exception. Other exceptions are rolled back and rethrown unchanged.
                _logger.LogError(ex, "发生并发冲突，请刷新后重试。");

                await transaction.RollbackAsync();

                throw new InvalidOperationException("操作失败：数据已被其他用户修改，请刷新后重试。", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "交换项失败。");
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// 移动卡片到另一个容器 （名字需要注意和 MoveCardUpAsync 区分）
        /// </summary>
        /// <param name="context"></param>
        /// <param name="card"></param>
        /// <param name="newParentCard"></param>
        /// <returns></returns>
        public async Task MoveCardToAnotherContainerAsync(CubeDbContext context, form_card card, form_card newParentCard)
        {
            // A null newParentCard means the root of the card's own form. This method never
            // changes the card's form fields.
            _logger.LogWarning($"将卡片移动到另一个容器: from {card.form.name}-{card.name}({card.id}) to {(newParentCard == null ? "根目录" : $"{newParentCard.name}({newParentCard.id})")}");

            // Moving a card onto itself or under any of its descendants is refused before the
            // transaction opens. Example: A has child B, and B has child C.
            // IsCardChildOfAsync(A.id, C.id) finds that C's parent is B and B's parent is A, so it
            // returns true.
            if (newParentCard != null && (newParentCard.id == card.id || await IsCardChildOfAsync(context, card.id, newParentCard.id)))
            {
                throw new InvalidOperationException($"不能将卡片移动到其自身或子卡片中，这会导致循环依赖: {card.name}({card.id}) -> {newParentCard.name}({newParentCard.id})");
            }

            // 使用更严格的事务隔离级别
            using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);
            // Unlinking from the source and appending to the target happen in one transaction; any
            // exception rolls both back and is rethrown.
            try
            {
                // 原容器中的项
                var itemList = await GetItemInContainerAsync(context, card.form, card.parent);

                // 待移动的卡片（same as card）
                var item2 = itemList!.FirstOrDefault(item => item.id == card.id);
                // 被移动卡片的前一个项（可能为空）
                var item1 = itemList!.FirstOrDefault(item => item.id == item2!.pre_uid);
                // 被移动卡片的后一个项（可能为空）
                var item3 = itemList!.FirstOrDefault(item => item.id == item2!.next_uid);

                // item1 and item3 are only logged when they exist; a card at the head has no item1
                // and a card at the tail has no item3.
                if (item1 != null)
                {
                    _logger.LogWarning($"MoveCardToAnotherContainerAsync: 前obj {item1.name} - {item1.pre_uid ?? Guid.Empty} - {item1.id} - {item1.next_uid ?? Guid.Empty} - {item1.item_type}");
                }
                _logger.LogWarning($"MoveCardToAnotherContainerAsync: 中obj {item2!.name} - {item2.pre_uid ?? Guid.Empty} - {item2.id} - {item2.next_uid ?? Guid.Empty} - {item2.item_type}");
                if (item3 != null)
                {
                    _logger.LogWarning($"MoveCardToAnotherContainerAsync: 后obj {item3.name} - {item3.pre_uid ?? Guid.Empty} - {item3.id} - {item3.next_uid ?? Guid.Empty} - {item3.item_type}");
                }

                // 需要把中间的项的前后项指针相连，断开原容器中的项
                if (item1 != null)
                {
                    // 与item1相连
                    if (item1.item_type == "Card")
                    {
                        var item1Entity = await context.form_card.FindAsync(item1!.id);
                        // Both branches assign item2.next_uid. When the moved card was the tail,
                        // item1 gets null and becomes the new tail.
                        if (item2.next_uid != null)
                        {
                            item1Entity!.next_uid = item2.next_uid;
                        }
                        else
                        {
                            item1Entity!.next_uid = null;
                        }
                        context.form_card.Update(item1Entity!);
                        _logger.LogWarning($"修改后item1: {item1Entity.pre_uid ?? Guid.Empty} - {item1Entity.id} - {item1Entity.next_uid ?? Guid.Empty} - Card");
                    }
                    else if (item1.item_type == "Question")
                    {
                        var item1Entity = await context.form_question.FindAsync(item1!.id);
                        if (item2.next_uid != null)
                        {
                            item1Entity!.next_uid = item2.next_uid;
                        }
                        else
                        {
                            item1Entity!.next_uid = null;
                        }
                        context.form_question.Update(item1Entity!);
                        _logger.LogWarning($"修改后item1: {item1Entity.pre_uid ?? Guid.Empty} - {item1Entity.id} - {item1Entity.next_uid ?? Guid.Empty} - Question");
                    }
                }

                // 如果有后项，相连
                if (item3 != null)
                {
                    // 与item2相连
                    if (item3.item_type == "Card")
                    {
                        var item3Entity = await context.form_card.FindAsync(item3!.id);
                        // This mirrors the predecessor's fix: item3 takes the moved card's
                        // pre_uid, or null when the card was the head. Example: for P→C→N, P.next
                        // becomes N and N.pre becomes P.
                        if (item2.pre_uid != null)
                        {
                            item3Entity!.pre_uid = item2.pre_uid;
                        }
                        else
                        {
                            item3Entity!.pre_uid = null;
                        }
                        context.form_card.Update(item3Entity!);
                        _logger.LogWarning($"修改后item3: {item3Entity.pre_uid ?? Guid.Empty} - {item3Entity.id} - {item3Entity.next_uid ?? Guid.Empty} - Card");
                    }
                    else if (item3.item_type == "Question")
                    {
                        var item3Entity = await context.form_question.FindAsync(item3!.id);
                        if (item2.pre_uid != null)
                        {
                            item3Entity!.pre_uid = item2.pre_uid;
                        }
                        else
                        {
                            item3Entity!.pre_uid = null;
                        }
                        context.form_question.Update(item3Entity!);
                        _logger.LogWarning($"修改后item3: {item3Entity.pre_uid ?? Guid.Empty} - {item3Entity.id} - {item3Entity.next_uid ?? Guid.Empty} - Question");
                    }
                }

                _logger.LogWarning($"移动前card: {card.pre_uid ?? Guid.Empty} - {card.id} - {card.next_uid ?? Guid.Empty} - Card");

                // 将被移动的卡片挂在相应容器最后一个项后
                var targetItemList = await GetItemInContainerAsync(context, card.form, newParentCard);
                if (targetItemList != null && targetItemList.Count > 0)
                {
                    // Among items with next_uid null, LastOrDefault takes the last one in the
                    // order of the query results, not in list order. When none is found, the
                    // card's pre_uid keeps its old value.
                    var lastItem = targetItemList.LastOrDefault(item => item.next_uid == null);
                    if (lastItem != null)
                    {
                        _logger.LogWarning($"目标容器最后一项: {lastItem.pre_uid ?? Guid.Empty} - {lastItem.id} - {lastItem.next_uid ?? Guid.Empty} - {lastItem.item_type} - {lastItem.name}");
                        // The card follows the target's tail, and the tail's next_uid is set to
                        // the card in its own table.
                        card.pre_uid = lastItem.id;
                        if (lastItem.item_type == "Card")
                        {
                            var lastItemEntity = await context.form_card.FindAsync(lastItem.id);
                            lastItemEntity!.next_uid = card.id;
                            context.form_card.Update(lastItemEntity!);
                            _logger.LogWarning($"修改后lastItem: {lastItemEntity.pre_uid ?? Guid.Empty} - {lastItemEntity.id} - {lastItemEntity.next_uid ?? Guid.Empty} - Card");
                        }
                        else if (lastItem.item_type == "Question")
                        {
                            var lastItemEntity = await context.form_question.FindAsync(lastItem.id);
                            lastItemEntity!.next_uid = card.id;
                            context.form_question.Update(lastItemEntity!);
                            _logger.LogWarning($"修改后lastItem: {lastItemEntity.pre_uid ?? Guid.Empty} - {lastItemEntity.id} - {lastItemEntity.next_uid ?? Guid.Empty} - Question");
                        }
                    }
                }
                else
                {
                    // An empty target makes the card its head.
                    card.pre_uid = null;
                }

                // The card always ends as the tail of its new container. Its parent_id becomes the
                // new parent's id, or null for the root.
                card.next_uid = null;
                card.parent_id = newParentCard?.id;

                context.form_card.Update(card);

                // 保存更改
                _logger.LogWarning($"移动后card: parentId:{card.parent_id ?? Guid.Empty} - preuid:{card.pre_uid ?? Guid.Empty} - id: {card.id} - nextuid:{card.next_uid ?? Guid.Empty} - Card");

                // One save writes the source neighbours, the target's old tail and the moved card,
                // and the commit follows only if it succeeds.
                await context.SaveChangesAsync();
                await transaction.CommitAsync();

                _logger.LogWarning($"卡片 {card.id} 已成功移动到 {(newParentCard == null ? "根目录" : $"父卡片 {newParentCard.id}")}。");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"移动卡片 {card.id} 失败。");

                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// 跨表单移动卡片到另一个容器
        /// </summary>
        /// <param name="context"></param>
        /// <param name="card"></param>
        /// <param name="targetForm"></param>
        /// <param name="targetParentCard"></param>
        /// <returns></returns>
        public async Task<CardMoveResult> CrossMoveCardToAnotherContainerAsync(CubeDbContext context, form_card card, form_form? targetForm, form_card? targetParentCard)
        {
            // Failures are reported through the returned CardMoveResult rather than thrown.
            // IsSuccess stays false and Message says why, for the validation checks below and for
            // exceptions caught at the end.
            var result = new CardMoveResult
            {
                IsSuccess = false,
                Message = "",
                MovedCardCount = 0,
                MovedQuestionCount = 0
            };

            if (card == null)
            {
                // The checks before the transaction only return early; nothing has been read from
                // or written to the database yet.
                result.Message = "要移动的卡片不能为空";
                _logger.LogError(result.Message);
                return result;
            }
            if (targetForm == null)
            {
                // A null target form means a move within card.form, so isCrossFormMove is false
                // and only the parent and pointers change.
                targetForm = card.form; // 如果没有指定目标表单，则使用当前卡片的表单
            }

            if (targetParentCard != null)
            {
                // 检查目标卡片是否合法
                if (targetParentCard.id == card.id || await IsCardChildOfAsync(context, card.id, targetParentCard.id))
                {
                    result.Message = $"不能将卡片移动到其自身或子卡片中，这会导致循环依赖: {card.name}({card.id}) -> {targetParentCard.name}({targetParentCard.id})";
                    _logger.LogError(result.Message);
                    return result;
                }
            }

            // The card and the target form must share a project_id; otherwise the move is refused
            // with a message.
            if (card.project_id != targetForm.project_id)
            {
                result.Message = $"不支持跨项目移动卡片: 源项目ID: {card.project_id}, 目标项目ID: {targetForm.project_id}";
                _logger.LogError(result.Message);
                return result;
            }

            // Example: moving a card from form F1 to form F2 in the same form set gives
            // isCrossFormMove true and isCrossFormSetMove false. The form fields are rewritten and
            // the form set fields keep their values.
            var isCrossFormMove = card.form_id != targetForm.id;
            var isCrossFormSetMove = card.form_set_id != targetForm.form_set_id;

            _logger.LogWarning($"开始移动卡片: 从 {card.form?.name ?? "未知表单"}({card.form_id})-{card.name}({card.id}) " +
                             $"到 {targetForm.name}({targetForm.id})-" +
                             $"{(targetParentCard == null ? "根目录" : $"{targetParentCard.name}({targetParentCard.id})")}");

            if (isCrossFormMove)
            {
                _logger.LogWarning($"跨表单移动: {(isCrossFormSetMove ? "跨表单集" : "同表单集内")}");
            }

            // 使用更严格的事务隔离级别
            using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);
            try
            {
                // 移动卡片本身
                {
                    // 收集所有要移动的卡片和问题
                    var cardsToMove = new List<form_card>();
                    var questionsToMove = new List<form_question>();

                    // 添加当前卡片到移动列表
                    cardsToMove.Add(card);

                    // 收集所有子卡片和问题
                    await CollectChildItemsRecursivelyAsync(context, card, cardsToMove, questionsToMove);

                    _logger.LogWarning($"需要移动的卡片总数: {cardsToMove.Count}, 问题总数: {questionsToMove.Count}");

                    // 原容器中的项
                    var itemList = await GetItemInContainerAsync(context, card.form, card.parent);

                    // When the list is null or the card is not in it, no source neighbours are
                    // relinked, but the move still goes ahead.
                    if (itemList != null)
                    {
                        // 待移动的卡片
                        var item2 = itemList!.FirstOrDefault(item => item.id == card.id);
                        if (item2 != null)
                        {
                            // UpdateItemPointerAsync overwrites both pointers, so each call passes
                            // the side that should stay as it is. item1 keeps its pre_uid and
                            // takes the card's next_uid; item3 takes the card's pre_uid and keeps
                            // its next_uid. P→C→N becomes P→N.
                            _logger.LogWarning($"从源容器移除卡片: {item2.name}({item2.id}) - " +
                                            $"pre:{item2.pre_uid?.ToString() ?? "null"} " +
                                            $"next:{item2.next_uid?.ToString() ?? "null"}");

                            // 被移动卡片的前一个项（可能为空）
                            var item1 = itemList!.FirstOrDefault(item => item.id == item2.pre_uid);
                            // 被移动卡片的后一个项（可能为空）
                            var item3 = itemList!.FirstOrDefault(item => item.id == item2.next_uid);

                            // 需要把中间的项的前后项指针相连，断开原容器中的项
                            if (item1 != null)
                            {
                                // 与item1相连
                                await UpdateItemPointerAsync(context, item1, prevPointer: item1.pre_uid, nextPointer: item2.next_uid);
                            }

                            // 如果有后项，相连
                            if (item3 != null)
                            {
                                // 与item3相连
                                await UpdateItemPointerAsync(context, item3, prevPointer: item2.pre_uid, nextPointer: item3.next_uid);
                            }
                        }
                    }

                    // The identity fields are rewritten only when the forms differ. Within one
                    // form, the descendants are left untouched.
                    if (isCrossFormMove)
                    {
                        _logger.LogWarning($"更新所有项目的表单信息: 从 {card.form_id} 到 {targetForm.id}");

                        // 更新所有卡片的表单信息
                        foreach (var c in cardsToMove)
                        {
                            // The form set fields are replaced only when the set differs. Project
                            // fields are rewritten even though the check above already made them
                            // equal. Hospital, department and ward always come from the target
                            // form.
                            c.form_id = targetForm.id;
                            c.form_name = targetForm.name;

                            if (isCrossFormSetMove)
                            {
                                c.form_set_id = targetForm.form_set_id;
                                c.form_set_name = targetForm.form_set_name;
                            }

                            c.project_id = targetForm.project_id;
                            c.project_name = targetForm.project_name;
                            c.hospital_id = targetForm.hospital_id;
                            c.hospital_name = targetForm.hospital_name;
                            c.department_id = targetForm.department_id;
                            c.department_name = targetForm.department_name;
                            c.ward_id = targetForm.ward_id;
                            c.ward_name = targetForm.ward_name;
                            c.updated_at = DateTime.Now;

                            context.form_card.Update(c);
                        }

                        // 更新所有问题的表单信息
                        foreach (var question in questionsToMove)
                        {
                            // The card's and its descendants' questions get the same field rewrite
                            // as the cards, so they carry the target form's identity.
                            question.form_id = targetForm.id;
                            question.form_name = targetForm.name;

                            if (isCrossFormSetMove)
                            {
                                question.form_set_id = targetForm.form_set_id;
                                question.form_set_name = targetForm.form_set_name;
                            }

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
                    // 更新卡片本身的指针
                    card.parent_id = targetParentCard?.id;
                    // The card is detached from any list before the target is read; it will be
                    // appended as the target's tail.
                    card.pre_uid = null;
                    card.next_uid = null;

                    // 目标位置目前的最后一项
                    var targetItemList = await GetItemInContainerAsync(context, targetForm, targetParentCard);
                    if (targetItemList != null && targetItemList.Count > 0)
                    {
                        var lastItem = targetItemList.LastOrDefault(item => item.next_uid == null);
                        if (lastItem != null)
                        {
                            _logger.LogWarning($"目标容器的最后一项: {lastItem.name}({lastItem.id}) - {lastItem.item_type}" +
                                            $" - pre:{lastItem.pre_uid?.ToString() ?? "null"} " +
                                            $"next:{lastItem.next_uid?.ToString() ?? "null"}");
                            // The card follows the target's tail. If the tail's entity is not
                            // found, the card still points back at it, but no next_uid is set.
                            card.pre_uid = lastItem.id;
                            if (lastItem.item_type == "Card")
                            {
                                var lastItemEntity = await context.form_card.FindAsync(lastItem.id);
                                if (lastItemEntity != null)
                                {
                                    lastItemEntity.next_uid = card.id;
                                    context.form_card.Update(lastItemEntity);
                                    _logger.LogWarning($"更新目标容器最后一项的后指针: {lastItemEntity.name}({lastItemEntity.id}) -> {card.name}({card.id})");
                                }
                            }
                            else if (lastItem.item_type == "Question")
                            {
                                var lastItemEntity = await context.form_question.FindAsync(lastItem.id);
                                if (lastItemEntity != null)
                                {
                                    lastItemEntity.next_uid = card.id;
                                    context.form_question.Update(lastItemEntity);
                                    _logger.LogWarning($"更新目标容器最后一项的后指针: {lastItemEntity.display_name}({lastItemEntity.id}) -> {card.name}({card.id})");
                                }
                            }
                        }
                        else
                        {
                            // A target that has items but no tail, or that is empty, makes the
                            // card its head.
                            card.pre_uid = null;
                        }
                    }
                    else
                    {
                        card.pre_uid = null;
                    }
                    context.form_card.Update(card);

                    _logger.LogWarning($"移动后card状态: parentId:{card.parent_id?.ToString() ?? "null"} - " +
                        $"preuid:{card.pre_uid?.ToString() ?? "null"} - " +
                        $"id:{card.id} - " +
                        $"nextuid:{card.next_uid?.ToString() ?? "null"}");

                    // After the save and commit, MovedCardCount includes the moved card itself, so
                    // the message subtracts one. Example: a card with two sub-cards and five
                    // questions reports 3 cards, described as 2 sub-cards and 5 questions.
                    await context.SaveChangesAsync();
                    await transaction.CommitAsync();

                    result.IsSuccess = true;
                    result.MovedCardCount = cardsToMove.Count;
                    result.MovedQuestionCount = questionsToMove.Count;
                    result.Message = $"成功移动卡片 {card.name} 及其{cardsToMove.Count - 1}个子卡片和{questionsToMove.Count}个问题到" +
                                    $"{(targetParentCard == null ? "根目录" : targetParentCard.name)}";

                    _logger.LogWarning(result.Message);
                    return result;
                }
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // After a rollback, a concurrency conflict is returned as a failed result with a
                // refresh-and-retry message instead of being thrown.
                _logger.LogError(ex, $"移动卡片时发生并发冲突: {card.id}");
                await transaction.RollbackAsync();
                result.Message = "操作失败：数据已被其他用户修改，请刷新后重试";
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception is rolled back and returned as a failed result that carries
                // the exception's message.
                _logger.LogError(ex, $"移动卡片失败: {card.id} - {ex.Message}");
                await transaction.RollbackAsync();
                result.Message = $"移动卡片失败: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// 判断卡片是否是另一个卡片的子卡片
        /// </summary>
        /// <param name="context"></param>
        /// <param name="parentCardId"></param>
        /// <param name="childCardId"></param>
        /// <returns></returns>
        private async Task<bool> IsCardChildOfAsync(CubeDbContext context, Guid parentCardId, Guid childCardId)
        {
            // The walk goes upward from childCardId through parent_id, using one FindAsync per
            // level, and returns true as soon as a parent equals parentCardId. It returns false at
            // a card with no parent or at an id that is not found. The starting card is never
            // compared with parentCardId, which is why callers check for equality themselves.
            var current = childCardId;
            while (true)
            {
                var card = await context.form_card.FindAsync(current);
                if (card == null || card.parent_id == null)
                    return false;

                if (card.parent_id == parentCardId)
                    return true;

                // The next round loads the parent, so the loop ends only when it meets a root
                // card, a missing card or the searched ancestor.
                current = card.parent_id!.Value;
            }
        }

        /// <summary>
        /// 删除卡片
        /// </summary>
        /// <param name="context"></param>
        /// <param name="card"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public async Task DeleteCardAsync(CubeDbContext context, form_card card, IDbContextTransaction? transaction = null)
        {
            // 创建事务管理器
            var transactionManager = new TransactionManager(context, transaction);

            // The TransactionManager is built from the caller's transaction, which may be null.
            // Its transaction is passed into the recursion, and commit and rollback go through it.
            try
            {
                // 递归删除子卡片和问题(注意要使用输入的事务)
                await DeleteCardRecursivelyAsync(context, card, transactionManager.GetTransaction());
                // The recursion marks cards for removal and updates pointers, while question
                // deletions save as they go; this save writes the remaining changes.
                await context.SaveChangesAsync();

                // 提交事务
                await transactionManager.CommitAsync();
            }
            catch (Exception ex)
            {
                // 回滚事务
                await transactionManager.RollbackAsync();
                // The rollback runs before the error is logged and rethrown, so the caller sees
                // the original exception.
                _logger.LogError(ex, "删除卡片 {CardId} 失败", card.id);
                throw;
            }
        }

        /// <summary>
        /// 递归删除卡片及其所有子项
        /// </summary>
        /// <param name="context"></param>
        /// <param name="card"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        private async Task DeleteCardRecursivelyAsync(CubeDbContext context, form_card card, IDbContextTransaction? transaction = null)
        {
            // 获取要删除的卡片
            var cardToDelete = await context.form_card.FindAsync(card.id);
            // A card that is no longer in the database, for example one already removed earlier in
            // the recursion, is skipped.
            if (cardToDelete == null)
                return;

            // 1.递归删除所有子卡片和问题
            // 递归删除所有子卡片
            var childCards = await context.form_card.Where(c => c.parent_id == cardToDelete.id).ToListAsync();
            // Child cards are deleted depth-first before their parent. Each child relinks its own
            // siblings, so those lists are repaired before the parent is marked for removal.
            foreach (var childCard in childCards)
            {
                await DeleteCardRecursivelyAsync(context, childCard, transaction);
            }

            // 递归删除所有子问题
            var childQuestions = await context.form_question.Where(q => q.card_id == cardToDelete.id).Include(q => q.card!).ThenInclude(c => c.form).ToListAsync();
            // The questions are loaded with their card and form, because
            // DeleteQuestionInternalAsync logs question.card.form.name. Each deletion calls
            // SaveChangesAsync immediately.
            foreach (var question in childQuestions)
            {
                await DeleteQuestionWithoutTransactionAsync(context, question);
            }

            // 获取前一个和后一个
            var item1 = await GetItemByIdAsync(context, cardToDelete.pre_uid);
            // The neighbours are read through GetItemByIdAsync, which uses FindAsync. Pointer
            // changes already made in this context, for example by deleting a previous sibling,
            // are therefore seen rather than the stored values.
            var item3 = await GetItemByIdAsync(context, cardToDelete.next_uid);

            // 2.更新指针
            // 前面有卡片，那么把前面卡片的后指针指向当前卡片的后指针
            if (item1 != null)
            {
                // item1 keeps its pre_uid and now points forward to item3. Example: for P→C→N,
                // P.next becomes N and N.pre becomes P. If C was the head, there is no item1 and N
                // gets a null pre_uid, which makes it the head.
                await UpdateItemPointerAsync(context, item1, prevPointer: item1.pre_uid, nextPointer: item3?.id);
            }

            // 后面有卡片，那么把后面卡片的前指针指向当前卡片的前指针
            if (item3 != null)
            {
                await UpdateItemPointerAsync(context, item3, prevPointer: item1?.id, nextPointer: item3.next_uid);
            }

            // 3.删除卡片（SaveChangesAsync会自动应用所有更新和删掉子卡片和问题）
            _logger.LogWarning($"正在删除卡片: {cardToDelete.name} ({cardToDelete.id})");
            // Remove only marks the card; the row is deleted when the caller saves.
            context.form_card.Remove(cardToDelete);
        }

        /// <summary>
        /// 删除问题
        /// </summary>
        /// <param name="context"></param>
        /// <param name="question"></param>
        /// <returns></returns>
        public async Task DeleteQuestionAsync(CubeDbContext context, form_question question)
        {
            // 使用事务管理器
            using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead);

            // DeleteQuestionInternalAsync saves on its own, so this commit covers that save, and
            // any exception rolls it back.
            try
            {
                await DeleteQuestionInternalAsync(context, question);
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                _logger.LogError(ex, $"删除问题 {question.id} 失败。");
                throw;
            }
        }

        /// <summary>
        /// This delete runs without its own transaction. DeleteCardRecursivelyAsync calls it so
        /// that the caller's transaction encloses each question deletion.
        /// </summary>
        public async Task DeleteQuestionWithoutTransactionAsync(CubeDbContext context, form_question question)
        {
            // 注意：此方法依赖调用者来管理事务
            await DeleteQuestionInternalAsync(context, question);
        }

        private async Task DeleteQuestionInternalAsync(CubeDbContext context, form_question question)
        {
            // The log reads question.card.form from the instance passed in, so those navigations
            // must be loaded even though a fresh copy is queried below.
            _logger.LogWarning($"DeleteQuestionAsync: {question.display_name} - {question.id} in {question.card.form.name} - {question.card.name} - {question.card.id}");

            // 查找问题并包括卡片和表单信息
            var questionToDelete = await context.form_question
                .Include(q => q.card!)
                .ThenInclude(c => c.form)
                .FirstOrDefaultAsync(q => q.id == question.id);

            // A question that is already gone is logged and nothing else happens.
            if (questionToDelete == null)
            {
                _logger.LogWarning($"要删除的问题 {question.id} 不存在");
                return;
            }

            // 获取容器中的所有项
            var itemList = await GetItemInContainerAsync(context, questionToDelete.card.form, questionToDelete.card);

            // 找到要删除的问题项
            var item2 = itemList?.FirstOrDefault(item => item.id == questionToDelete.id);
            // A question missing from its card's list is deleted without touching any pointers.
            if (item2 == null)
            {
                _logger.LogWarning($"在容器中找不到问题 {questionToDelete.id}");
                // 如果在容器项列表中找不到，尝试直接删除问题
                context.form_question.Remove(questionToDelete);
                await context.SaveChangesAsync();
                return;
            }

            // 查找前一项和后一项
            var item1 = itemList?.FirstOrDefault(item => item.id == item2.pre_uid);
            var item3 = itemList?.FirstOrDefault(item => item.id == item2.next_uid);

            // 调整指针
            if (item1 != null)
            {
                // The predecessor takes the deleted question's next_uid, and the successor below
                // takes its pre_uid. Example: deleting Q2 from Q1→Q2→C3 gives Q1→C3. Entities that
                // cannot be found are skipped.
                if (item1.item_type == "Card")
                {
                    var card = await context.form_card.FindAsync(item1.id);
                    if (card != null)
                    {
                        card.next_uid = item2.next_uid;
                        context.form_card.Update(card);
                    }
                }
                else if (item1.item_type == "Question")
                {
                    var question1 = await context.form_question.FindAsync(item1.id);
                    if (question1 != null)
                    {
                        question1.next_uid = item2.next_uid;
                        context.form_question.Update(question1);
                    }
                }
            }

            // When the deleted question was the head, item3 receives a null pre_uid and becomes
            // the new head.
            if (item3 != null)
            {
                if (item3.item_type == "Card")
                {
                    var card = await context.form_card.FindAsync(item3.id);
                    if (card != null)
                    {
                        card.pre_uid = item2.pre_uid;
                        context.form_card.Update(card);
                    }
                }
                else if (item3.item_type == "Question")
                {
                    var question3 = await context.form_question.FindAsync(item3.id);
                    if (question3 != null)
                    {
                        question3.pre_uid = item2.pre_uid;
                        context.form_question.Update(question3);
                    }
                }
            }

            // 从上下文中删除问题
            context.form_question.Remove(questionToDelete);

            // 保存更改
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// 获取容器中的项
        /// </summary>
        /// <param name="context"></param>
        /// <param name="thisForm"></param>
        /// <param name="container"></param>
        /// <returns></returns>
        private async Task<List<ContainerItemViewModel>?> GetItemInContainerAsync(CubeDbContext context, form_form thisForm, form_card? container = null)
        {
            // The container's items are collected into a flat list in query order, cards first and
            // then questions, not in list order; callers find the head, the tail and the
            // neighbours by their pointers. An empty result is returned as null, which is why
            // callers check both for null and for Count.
            var items = new List<ContainerItemViewModel>();

            _logger.LogWarning($"GetItemInContainerAsync - Start: Form:{thisForm.name}({thisForm.id}) Container:{container?.name}({container?.id})");

            // 初始化卡片项
            var cards = await context.form_card.Where(c => c.form_id == thisForm.id && (container == null ? c.parent_id == null : c.parent_id == container.id)).ToListAsync();
            // A null container selects the form's cards that have no parent; a card selects its
            // direct children within the same form.
            if (cards != null)
            {
                foreach (var cardInitEach in cards)
                {
                    items.Add(new ContainerItemViewModel
                    {
                        id = cardInitEach.id,
                        name = cardInitEach.name,
                        item_type = "Card",
                        pre_uid = cardInitEach.pre_uid,
                        next_uid = cardInitEach.next_uid
                    });
                }
            }
            // 初始化问题项
            if (container != null)
            {
                // Questions are included only when the container is a card. They are filtered by
                // card_id alone, not by form.
                var questions = await context.form_question.Where(q => q.card_id == container.id).ToListAsync();
                if (questions != null)
                {
                    foreach (var questionInitEach in questions)
                    {
                        items.Add(new ContainerItemViewModel
                        {
                            id = questionInitEach.id,
                            name = questionInitEach.display_name,
                            item_type = "Question",
                            pre_uid = questionInitEach.pre_uid,
                            next_uid = questionInitEach.next_uid
                        });
                    }
                }

            }

            // 按链表顺序输出项
            var unloggedItems = items.ToList();

            // 查找第一个项（pre_uid==null）
            var logItem = unloggedItems.Where(item => item.pre_uid == null).FirstOrDefault();
            // The rest only writes log lines. It starts at the first head found and follows
            // next_uid, logging each item, and stops when the next id is not in the list; then it
            // logs every item it did not reach. Example: A→B plus an orphan X logs A, then B, then
            // X.
            if (logItem != null)
            {
                _logger.LogWarning($"GetItemInContainerAsync: {Guid.Empty} - {logItem.id} - {logItem.next_uid} - {logItem.item_type} - {logItem.name}");
                // 更新第一个项
                if (logItem.next_uid != null)
                {
                    do
                    {
                        // 找到下一个项
                        var nextItem = items.Where(item => item.id == logItem.next_uid).FirstOrDefault();
                        if (nextItem == null)
                        {
                            break;
                        }
                        // 从unloggedItems中删除原来的项
                        unloggedItems.Remove(logItem);
                        // 更新当前项
                        logItem = nextItem;
                        _logger.LogWarning($"GetItemInContainerAsync: {logItem.pre_uid} - {logItem.id} - {(logItem.next_uid ?? Guid.Empty)} - {logItem.item_type} - {logItem.name}");
                    }
                    while (logItem.next_uid != null);
                    // 最后一个项模型处理
                    if (logItem.next_uid == null)
                    {
                        unloggedItems.Remove(logItem);
                    }

                }

                // 打印剩余的项
                if (unloggedItems.Count > 0)
                {
                    foreach (var item in unloggedItems)
                    {
                        _logger.LogWarning($"GetItemInContainerAsync: {item.pre_uid} - {item.id} - {(item.next_uid ?? Guid.Empty)} - {item.item_type} - {item.name}");
                    }
                }
            }

            // 如果列表为空，则返回null
            return items.Any() ? items : null;
        }

        /// <summary>
        /// 创建新卡片
        /// </summary>
        /// <param name="form"></param>
        /// <returns></returns>
        private form_card CreateNewCard(form_form form)
        {
            // The name is the count of form.form_card plus one, as text, so a form holding 3 cards
            // names the new one "4". This needs the form's card collection to be loaded.
            return new form_card
            {
                id = Common.SequentialGuidGenerator.NewGuid(),
                name = $"{form.form_card.Count + 1}",
                parent_id = null,
                form_id = form.id,
                type = "default",
                form_name = form.name,
                form_set_id = form.form_set_id,
                form_set_name = form.form_set_name,
                project_id = form.project_id,
                project_name = form.project_name,
                ward_id = form.ward_id,
                ward_name = form.ward_name,
                department_id = form.department_id,
                department_name = form.department_name,
                hospital_id = form.hospital_id,
                hospital_name = form.hospital_name,
                created_at = DateTime.Now,
                updated_at = DateTime.Now,
                // 添加问题后要同时修改 pre_uid 以及相应项目的 next_uid
                pre_uid = null,
                next_uid = null
            };
        }

        /// <summary>
        /// 递归收集所有子卡片
        /// </summary>
        /// <param name="context"></param>
        /// <param name="parentCard"></param>
        /// <param name="cardsCollector"></param>
        /// <param name="questionsCollector"></param>
        /// <returns></returns>
        private async Task CollectChildItemsRecursivelyAsync(CubeDbContext context, form_card parentCard, List<form_card> cardsCollector, List<form_question> questionsCollector)
        {
            // Child cards are added depth-first, each followed by its own subtree, and then the
            // questions of parentCard are added.
            _logger.LogWarning($"收集卡片 {parentCard.name}({parentCard.id}) 的子项");

            // 收集子卡片
            var childCards = await context.form_card
                .Where(c => c.parent_id == parentCard.id)
                .ToListAsync();

            foreach (var childCard in childCards)
            {
                // Cards already collected are skipped and not descended into again, so each card
                // appears once even if it is reached twice.
                if (!cardsCollector.Any(c => c.id == childCard.id))
                {
                    _logger.LogWarning($"添加子卡片: {childCard.name}({childCard.id})");
                    cardsCollector.Add(childCard);

                    // 递归收集子卡片的子项
                    await CollectChildItemsRecursivelyAsync(context, childCard, cardsCollector, questionsCollector);
                }
            }

            // 收集子卡片下的问题
            var childQuestions = await context.form_question
                .Where(q => q.card_id == parentCard.id)
                .ToListAsync();

            foreach (var question in childQuestions)
            {
                // Questions are likewise added once each, keyed by id.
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
        /// <param name="context"></param>
        /// <param name="item"></param>
        /// <param name="prevPointer"></param>
        /// <param name="nextPointer"></param>
        /// <returns></returns>
        private async Task UpdateItemPointerAsync(CubeDbContext context, ContainerItemViewModel item, Guid? prevPointer = null, Guid? nextPointer = null)
        {
            // Both pointers are always overwritten, and an omitted argument defaults to null, so
            // callers pass the current value for the side that must not change. An item whose
            // entity cannot be found is left alone.
            _logger.LogWarning($"UpdateItemPointerAsync: {item.name} - {item.id}, prev: {prevPointer}, next: {nextPointer}");

            // The type tag decides which table is searched; a tag other than "Card" or "Question"
            // changes nothing.
            if (item.item_type == "Card")
            {
                var card = await context.form_card.FindAsync(item.id);
                if (card != null)
                {
                    card.pre_uid = prevPointer;
                    card.next_uid = nextPointer;
                    context.form_card.Update(card);
                }
            }
            else if (item.item_type == "Question")
            {
                var question = await context.form_question.FindAsync(item.id);
                if (question != null)
                {
                    question.pre_uid = prevPointer;
                    question.next_uid = nextPointer;
                    context.form_question.Update(question);
                }
            }
        }

        /// <summary>
        /// 根据唯一ID获取项目
        /// </summary>
        /// <param name="context"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        private async Task<ContainerItemViewModel?> GetItemByIdAsync(CubeDbContext context, Guid? itemId)
        {
            // A null id returns null, so callers can pass a head's pre_uid or a tail's next_uid
            // directly.
            if (itemId == null)
                return null;

            // 检查是卡片还是问题
            var card = await context.form_card.FindAsync(itemId.Value);
            // form_card is searched first. An id found there is reported as a card without
            // checking form_question.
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

            // An id found in neither table returns null, and DeleteCardRecursivelyAsync then skips
            // relinking that side.
            return null;
        }
    }
}
