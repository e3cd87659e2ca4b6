/*
 * Tests the form designer's card services, which keep the cards and questions of each container
 * (the form root or a card) as a doubly linked chain through pre_uid and next_uid. ICardService
 * takes the DbContext on every call and throws on an invalid move. IBasicCardService works on
 * entities and reports success as a bool. Each test adds items, moves or deletes them, then reads
 * the chain back on a fresh context with Designer.ChainAsync, which also checks that the links are
 * consistent. The tests also cover moving a card subtree to another form set, refusing a move into
 * the card's own subtree, and rolling a delete back inside a transaction.
 */
using Bio.Core.Services;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

public class DesignerCardTests
{
    [Fact]
    public async Task Cards_and_questions_are_added_to_the_end_of_root_and_card_chains()
    {
        await using var host = await TestHost.CreateAsync();
        var formId = await Designer.AddFormAsync(host);
        using var scope = host.Services.CreateScope();
        var (db, cards, basic) = Designer.Services(scope);
        var form = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == formId);
        var columns = await Designer.ColumnsAsync(db);

        var a = await cards.AddCardToRootAsync(db, form);
        var q1 = await cards.AddQuestionToCardAsync(db, a, columns[0]);
        var a1 = await cards.AddCardToParentCardAsync(db, a);
        var b = await cards.AddCardToRootAsync(db, form);
        var c = basic.CreateNewCard(form);
        // A card built with CreateNewCard joins the chain only once it is added, and it goes to
        // the end after a and b.
        Assert.True(await basic.AddCardToFormAsync(form, c));
        var a2 = basic.CreateNewCard(form);
        Assert.True(await basic.AddCardToCardAsync(a, a2));
        var q2 = await basic.CreateAndAddQuestionToCardAsync(a1, columns[1]);
        var q3 = new form_question { id = Guid.NewGuid(), display_name = "备注", table_definition_id = columns[2].table_id, table_name = "tb_visit",
            column_definition_id = columns[2].id, column_name = "c3", form_id = formId, form_set_id = form.form_set_id };
        Assert.True(await basic.AddQuestionToCardAsync(a, q3));

        Assert.Equal([a.id, b.id, c.id], await Designer.ChainAsync(host, formId, null));
        // Child cards and questions share one chain in the order they were added, whichever
        // service added them.
        Assert.Equal([q1.id, a1.id, a2.id, q3.id], await Designer.ChainAsync(host, formId, a.id));
        Assert.Equal([q2.id], await Designer.ChainAsync(host, formId, a1.id));
        // The question takes its table and column names and its data type from the column
        // definition, and its form id from the form.
        Assert.Equal(("tb_visit", "c1", "文本", formId), (q1.table_name, q1.column_name, q1.data_type, q1.form_id));
        // The question's option subset is copied from the column's option_set.
        Assert.Equal(["是", "否"], q1.select_sorted_option_subset!);
    }

    [Fact]
    public async Task Cards_and_questions_move_one_place_up_or_down()
    {
        await using var host = await TestHost.CreateAsync();
        var formId = await Designer.AddFormAsync(host);
        using var scope = host.Services.CreateScope();
        var (db, cards, _) = Designer.Services(scope);
        var form = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == formId);
        var columns = await Designer.ColumnsAsync(db);
        var a = await cards.AddCardToRootAsync(db, form);
        var b = await cards.AddCardToRootAsync(db, form);
        var c = await cards.AddCardToRootAsync(db, form);
        var q1 = await cards.AddQuestionToCardAsync(db, a, columns[0]);
        var q2 = await cards.AddQuestionToCardAsync(db, a, columns[1]);
        var s = await cards.AddCardToParentCardAsync(db, a);

        // Root a,b,c becomes b,a,c; moving c up then gives b,c,a.
        await cards.MoveCardDownAsync(db, a);
        await cards.MoveCardUpAsync(db, c);
        Assert.Equal([b.id, c.id, a.id], await Designer.ChainAsync(host, formId, null));

        // Card a's chain q1,q2,s becomes q2,q1,s and then q2,s,q1.
        await cards.MoveQuestionDownAsync(db, q1);
        await cards.MoveQuestionDownAsync(db, q1);
        Assert.Equal([q2.id, s.id, q1.id], await Designer.ChainAsync(host, formId, a.id));
        // Moving s up gives s,q2,q1, and moving q1 up then gives s,q1,q2.
        await cards.MoveCardUpAsync(db, s);
        await cards.MoveQuestionUpAsync(db, q1);
        Assert.Equal([s.id, q1.id, q2.id], await Designer.ChainAsync(host, formId, a.id));
    }

    [Fact]
    public async Task Cards_and_questions_move_to_other_containers_of_the_form_or_out_of_their_chain()
    {
        await using var host = await TestHost.CreateAsync();
        var formId = await Designer.AddFormAsync(host);
        using var scope = host.Services.CreateScope();
        var (db, cards, basic) = Designer.Services(scope);
        var form = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == formId);
        var columns = await Designer.ColumnsAsync(db);
        var a = await cards.AddCardToRootAsync(db, form);
        var b = await cards.AddCardToRootAsync(db, form);
        var c = await cards.AddCardToRootAsync(db, form);
        var q1 = await cards.AddQuestionToCardAsync(db, a, columns[0]);
        var q2 = await cards.AddQuestionToCardAsync(db, a, columns[1]);
        var q3 = await cards.AddQuestionToCardAsync(db, a, columns[2]);

        // The moved card is appended to the end of the target card's chain, and the root chain
        // closes the gap it leaves.
        await cards.MoveCardToAnotherContainerAsync(db, b, a);
        Assert.Equal([a.id, c.id], await Designer.ChainAsync(host, formId, null));
        Assert.Equal([q1.id, q2.id, q3.id, b.id], await Designer.ChainAsync(host, formId, a.id));
        // A null target means the form root, where the card is again appended at the end.
        await cards.MoveCardToAnotherContainerAsync(db, b, null);
        Assert.Equal([a.id, c.id, b.id], await Designer.ChainAsync(host, formId, null));

        // c goes to the end of a's chain and q1 moves to b, so a keeps q2,q3,c and b holds only
        // q1.
        Assert.True(await basic.MoveCardToAnotherContainerAsync(c, a, null));
        Assert.True(await basic.MoveQuestionToCardAsync(b, q1));
        Assert.Equal([a.id, b.id], await Designer.ChainAsync(host, formId, null));
        Assert.Equal([q2.id, q3.id, c.id], await Designer.ChainAsync(host, formId, a.id));
        Assert.Equal([q1.id], await Designer.ChainAsync(host, formId, b.id));

        // Removing takes items out of their chain but keeps their rows and parent; ChainAsync
        // checks that the listed ids have both links cleared.
        Assert.True(await basic.RemoveQuestionFromCardAsync(a, q3));
        Assert.True(await basic.RemoveCardFromFormAsync(form, a));
        Assert.True(await basic.RemoveCardFromCardAsync(a, c));
        Assert.Equal([b.id], await Designer.ChainAsync(host, formId, null, a.id));
        Assert.Equal([q2.id], await Designer.ChainAsync(host, formId, a.id, q3.id, c.id));

        // a step that fails makes the move fail
        Assert.False(await basic.MoveQuestionToCardAsync(basic.CreateNewCard(form), q2));
    }

    [Fact]
    public async Task A_card_moves_with_its_subtree_to_another_form_set_but_not_into_itself()
    {
        await using var host = await TestHost.CreateAsync();
        var sourceId = await Designer.AddFormAsync(host);
        var targetId = await Designer.AddFormAsync(host, withColumns: false);
        using var scope = host.Services.CreateScope();
        var (db, cards, basic) = Designer.Services(scope);
        var source = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == sourceId);
        var target = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == targetId);
        var columns = await Designer.ColumnsAsync(db);
        var a = await cards.AddCardToRootAsync(db, source);
        var b = await cards.AddCardToRootAsync(db, source);
        var q1 = await cards.AddQuestionToCardAsync(db, a, columns[0]);
        var s = await cards.AddCardToParentCardAsync(db, a);
        var q2 = await cards.AddQuestionToCardAsync(db, s, columns[1]);
        var t = await cards.AddCardToRootAsync(db, target);
        var q3 = await cards.AddQuestionToCardAsync(db, t, columns[2]);

        // Moving a card into its own descendant or into itself fails, both through the injected
        // service and through a CardService built directly from the scope.
        Assert.False((await cards.CrossMoveCardToAnotherContainerAsync(db, a, source, s)).IsSuccess);
        var routed = ActivatorUtilities.CreateInstance<CardService>(scope.ServiceProvider);
        Assert.False((await routed.CrossMoveCardToAnotherContainerAsync(db, a, source, s)).IsSuccess);
        Assert.False((await cards.CrossMoveCardToAnotherContainerAsync(db, a, source, a)).IsSuccess);
        Assert.False((await routed.CrossMoveCardToAnotherContainerAsync(db, a, source, a)).IsSuccess);
        // The same bad move throws through MoveCardToAnotherContainerAsync but returns false
        // through the basic service.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cards.MoveCardToAnotherContainerAsync(db, a, s));
        Assert.False(await basic.MoveCardToAnotherContainerAsync(a, s, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => routed.MoveCardToAnotherContainerAsync(db, a, s));

        var result = await cards.CrossMoveCardToAnotherContainerAsync(db, a, target, t);
        Assert.True(result.IsSuccess, result.Message);
        // The subtree under a holds two cards (a and s) and two questions (q1 and q2).
        Assert.Equal((2, 2), (result.MovedCardCount, result.MovedQuestionCount));
        Assert.Equal([b.id], await Designer.ChainAsync(host, sourceId, null));
        // a is appended after the target card's own question.
        Assert.Equal([q3.id, a.id], await Designer.ChainAsync(host, targetId, t.id));
        Assert.Equal([q1.id, s.id], await Designer.ChainAsync(host, targetId, a.id));
        Assert.Equal([q2.id], await Designer.ChainAsync(host, targetId, s.id));
        await using var check = host.CreateDbContext();
        // Every card and question in the moved subtree takes the target form's id and form set id.
        Assert.All(await check.form_card.Where(x => x.id == a.id || x.id == s.id).ToListAsync(), x => Assert.Equal((targetId, target.form_set_id), (x.form_id, x.form_set_id)));
        Assert.All(await check.form_question.Where(x => x.id == q1.id || x.id == q2.id).ToListAsync(), x => Assert.Equal((targetId, target.form_set_id), (x.form_id, x.form_set_id)));
    }

    [Fact]
    public async Task Deleting_a_card_takes_everything_under_it_and_questions_go_in_their_own_or_the_callers_transaction()
    {
        await using var host = await TestHost.CreateAsync();
        var formId = await Designer.AddFormAsync(host);
        using var scope = host.Services.CreateScope();
        var (db, cards, _) = Designer.Services(scope);
        var form = await db.form_form.Include(f => f.form_card).SingleAsync(f => f.id == formId);
        var columns = await Designer.ColumnsAsync(db);
        var a = await cards.AddCardToRootAsync(db, form);
        var b = await cards.AddCardToRootAsync(db, form);
        var q1 = await cards.AddQuestionToCardAsync(db, a, columns[0]);
        var s = await cards.AddCardToParentCardAsync(db, a);
        var q2 = await cards.AddQuestionToCardAsync(db, s, columns[1]);
        var q4 = await cards.AddQuestionToCardAsync(db, b, columns[0]);
        var q5 = await cards.AddQuestionToCardAsync(db, b, columns[1]);
        var q6 = await cards.AddQuestionToCardAsync(db, b, columns[2]);

        // Deleting a also removes its child card s and the questions of both.
        await cards.DeleteCardAsync(db, a);
        Assert.Equal([b.id], await Designer.ChainAsync(host, formId, null));
        await using (var check = host.CreateDbContext())
        {
            Assert.False(await check.form_card.AnyAsync(x => x.id == a.id || x.id == s.id));
            Assert.False(await check.form_question.AnyAsync(x => x.id == q1.id || x.id == q2.id));
        }

        await cards.DeleteQuestionAsync(db, q5);
        Assert.Equal([q4.id, q6.id], await Designer.ChainAsync(host, formId, b.id));
        await using (var tx = await db.Database.BeginTransactionAsync())
        {
            // The call joins the caller's transaction, so the rollback restores q6 and its links.
            await cards.DeleteQuestionWithoutTransactionAsync(db, q6);
            await tx.RollbackAsync();
        }
        Assert.Equal([q4.id, q6.id], await Designer.ChainAsync(host, formId, b.id));
        await using (var other = host.CreateDbContext())
        await using (var tx = await other.Database.BeginTransactionAsync())
        {
            // q6 is reloaded on the other context, with its card and that card's form, so the call
            // works on entities tracked by that context.
            await cards.DeleteQuestionWithoutTransactionAsync(other, await other.form_question.Include(q => q.card!).ThenInclude(x => x.form).SingleAsync(q => q.id == q6.id));
            await tx.CommitAsync();
        }
        Assert.Equal([q4.id], await Designer.ChainAsync(host, formId, b.id));

        // A card delete that fails at its last step leaves everything under the card in place.
        await using var last = host.CreateDbContext();
        // The trigger fires only for cards without a parent, so deletes of questions and child
        // cards go through and only the root card's own row raises an error.
        await last.Database.ExecuteSqlRawAsync("""
            CREATE FUNCTION form.refuse_delete() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'refused'; END $$;
            CREATE TRIGGER refuse_root_delete BEFORE DELETE ON form.form_card FOR EACH ROW WHEN (OLD.parent_id IS NULL) EXECUTE FUNCTION form.refuse_delete();
            """);
        await Assert.ThrowsAnyAsync<Exception>(async () => await cards.DeleteCardAsync(last, await last.form_card.SingleAsync(x => x.id == b.id)));
        // q4 still in b's chain shows that the whole delete was rolled back.
        Assert.Equal([q4.id], await Designer.ChainAsync(host, formId, b.id));
    }
}

/// <summary>
/// Form designer test data and the chain check: a container's cards and questions form one chain.
/// </summary>
internal static class Designer
{
    /// <summary>
    /// All three services come from the same scope, so the cards service and the tests share one
    /// CubeDbContext.
    /// </summary>
    public static (CubeDbContext, ICardService, IBasicCardService) Services(IServiceScope scope) =>
        (scope.ServiceProvider.GetRequiredService<CubeDbContext>(), scope.ServiceProvider.GetRequiredService<ICardService>(),
         scope.ServiceProvider.GetRequiredService<IBasicCardService>());

    /// <summary>A form set with one form; with columns, also a table of three columns with an option set.</summary>
    public static async Task<Guid> AddFormAsync(TestHost host, bool withColumns = true)
    {
        await using var db = host.CreateDbContext();
        // Four characters of a new Guid make the set name differ on each call.
        var set = new form_form_set { id = Guid.NewGuid(), name = "随访" + Guid.NewGuid().ToString("N")[..4] };
        var form = new form_form { id = Guid.NewGuid(), name = "基线", sort_index = 1, form_set_id = set.id, form_set_name = set.name };
        db.AddRange(set, form);
        if (withColumns)
        {
            var table = new table_definition { id = Guid.NewGuid(), unique_name = "tb_visit", display_name = "随访", node_type = "Table", is_valid = true };
            db.Add(table);
            // The three columns c1 to c3 get sorted_index 1 to 3, so ColumnsAsync returns them as
            // columns[0] to columns[2].
            for (var i = 1; i <= 3; i++)
                db.Add(new column_definition { id = Guid.NewGuid(), table_id = table.id, unique_name = $"c{i}", display_name = $"列{i}", data_type = "文本", is_valid = true, sorted_index = i, option_set = ["是", "否"] });
        }
        await db.SaveChangesAsync();
        return form.id;
    }

    /// <summary>
    /// The table is loaded with each column, and the questions built from a column carry its table
    /// name.
    /// </summary>
    public static Task<List<column_definition>> ColumnsAsync(CubeDbContext db) =>
        db.column_definition.Include(c => c.table).OrderBy(c => c.sorted_index).ToListAsync();

    /// <summary>
    /// One chain item: its id and the ids of its previous and next items.
    /// </summary>
    private sealed record Link(Guid Id, Guid? Pre, Guid? Next);

    /// <summary>
    /// Reads a container's chain (the form's root, or a card) from the database: one head, every item
    /// reached through next_uid, each pre_uid pointing back. The unlinked items must have no links.
    /// </summary>
    public static async Task<List<Guid>> ChainAsync(TestHost host, Guid formId, Guid? cardId, params Guid[] unlinked)
    {
        await using var db = host.CreateDbContext();
        // Root cards are those with no parent in the form; a card's chain holds its child cards
        // and its questions together.
        var items = await db.form_card.Where(c => c.form_id == formId && c.parent_id == cardId).Select(c => new Link(c.id, c.pre_uid, c.next_uid)).ToListAsync();
        if (cardId != null)
            items.AddRange(await db.form_question.Where(q => q.card_id == cardId).Select(q => new Link(q.id, q.pre_uid, q.next_uid)).ToListAsync());
        // Items named as unlinked must have both links null; they are then left out of the walk.
        Assert.All(items.Where(i => unlinked.Contains(i.Id)), i => Assert.Equal((null, null), (i.Pre, i.Next)));
        items.RemoveAll(i => unlinked.Contains(i.Id));

        var order = new List<Guid>();
        // The head is the single item with no pre; SingleOrDefault throws on two heads, and the
        // count guard stops a cycle, which then fails the count check below.
        for (var item = items.SingleOrDefault(i => i.Pre == null); item != null && order.Count <= items.Count;
             item = item.Next == null ? null : items.Single(i => i.Id == item.Next))
        {
            // Each item's pre must point at the item reached just before it, or null for the head.
            Assert.Equal(order.Count == 0 ? null : order[^1], item.Pre);
            order.Add(item.Id);
        }
        // Every item must be reached from the head; an empty container passes with an empty list.
        Assert.Equal(items.Count, order.Count);
        return order;
    }
}
