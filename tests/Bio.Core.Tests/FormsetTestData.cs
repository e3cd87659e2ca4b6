/*
 * Builds and stores the fixture used by the linker rule tests. CreateAsync creates a TestHost and
 * calls Build, which makes every entity in memory, collects it in _entities and keys each question
 * in Q by column name. It then runs the caller's rule factory against the built data and calls
 * StoreAsync, which saves entities and rules in one SaveChanges before starting the host and
 * preloading static data. OpenAsync can only be used after that, since it opens the service for
 * Event. RowsAsync reads the target tables directly with SQL, filtered to the event.
 */
using Bio.Core.FormSetDC;
using Bio.Core.Services;
using Bio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

/// <summary>
/// A form set of two forms as the designer stores it: form "基线" holds a plain card (tb_base) and a
/// hidden card, form "用药" a repeating ("multiple") card (tb_drug); one patient event. With events, a
/// third form "不良反应" is the drug card's related form: its repeating card (tb_event: drug_ref, site)
/// has its rows under the drug rows. Height, weight and BMI carry the ids HealthGadgetsHandler knows.
/// The host is started (target tables created) and the static data preloaded, as the example's start does.
/// </summary>
public sealed class FormsetTestData : IAsyncDisposable
{
    /// <summary>
    /// The order of this array gives the columns sorted_index 0 to 7 and sets the chain order of
    /// the plain card's questions. The note column is added separately with index 20.
    /// </summary>
    public static readonly string[] BaseColumns = { "name", "height", "weight", "bmi", "symptom", "visit_date", "total", "copy" };
    /// <summary>
    /// Columns not listed here get the data type 文本. Only the columns mapped to 选择 get an option
    /// set.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new()
    {
        ["height"] = "数值", ["weight"] = "数值", ["bmi"] = "数值", ["total"] = "数值", ["dose"] = "数值",
        ["symptom"] = "选择", ["copy"] = "选择", ["visit_date"] = "日期", ["drug_ref"] = "选择", ["site"] = "图片点选"
    };
    /// <summary>
    /// Questions for these three column names take these ids in Question instead of a new Guid.
    /// </summary>
    private static readonly Dictionary<string, Guid> FixedIds = new()
    {
        ["height"] = Guid.Parse("58066c93-943d-4600-8918-822eb3121723"),
        ["weight"] = Guid.Parse("c02c32b8-b0c6-4e35-bd71-822f1c88480d"),
        ["bmi"] = Guid.Parse("9a58cb2b-09d9-4d64-af27-822f3b7ca3ed")
    };
    /// <summary>
    /// Every entity built goes into this list, and StoreAsync adds all of it in one call.
    /// </summary>
    private readonly List<object> _entities = new();

    public TestHost Host { get; private set; } = null!;
    public form_form_set FormSet { get; } = new() { id = Guid.NewGuid(), name = "随访表单集" };
    public form_form FormA { get; private set; } = null!;
    public form_form FormB { get; private set; } = null!;
    public form_card PlainCard { get; private set; } = null!;
    public form_card HiddenCard { get; private set; } = null!;
    public form_card RepeatCard { get; private set; } = null!;
    public form_card EventCard { get; private set; } = null!;
    /// <summary>
    /// Keys are column unique names, and a later question with the same name would replace an
    /// earlier one. Every column name built here is distinct, so each key holds one question.
    /// </summary>
    public Dictionary<string, form_question> Q { get; } = new();
    public patient Patient { get; } = new() { id = Guid.NewGuid(), unique_id = Guid.NewGuid(), name = "张三" };
    public patient_event Event { get; private set; } = null!;

    /// <summary>
    /// This overload passes a fixed set of rules, and the fixture is built without the event form.
    /// </summary>
    public static Task<FormsetTestData> CreateAsync(params form_linker_rule[] rules) => CreateAsync(_ => rules);

    /// <summary>
    /// The rules are built from the data before it is stored, so they (and changes to its entities) are stored with it.
    /// </summary>
    public static async Task<FormsetTestData> CreateAsync(Func<FormsetTestData, IEnumerable<form_linker_rule>> rules, bool events = false)
    {
        var data = new FormsetTestData { Host = await TestHost.CreateAsync() };
        data.Build(events);
        await data.StoreAsync(rules(data));
        return data;
    }

    /// <summary>
    /// This asks FormSetServiceFactory for the service of this fixture's patient event. It needs
    /// CreateAsync to have finished, since that sets Event and starts the host.
    /// </summary>
    public Task<IFormsetService> OpenAsync() => Host.Services.GetRequiredService<FormSetServiceFactory>().CreateAsync(Event.id);

    /// <summary>
    /// The rule name is the action function itself, and priority is always 0. The publisher and
    /// subscriber sequences are copied into new lists.
    /// </summary>
    public form_linker_rule Rule(string actionFunction, IEnumerable<Guid> publish, IEnumerable<Guid> subscribe, string? parameters, string? subscribeClass = null) => new()
    {
        id = Guid.NewGuid(), formset_id = FormSet.id, rule_name = actionFunction, action_function = actionFunction,
        publish_obj_id = publish.ToList(), subscribe_obj_id = subscribe.ToList(), parameters = parameters, subscribe_obj_calss = subscribeClass,
        priority = 0
    };

    /// <summary>
    /// The table and column are placed into the SQL text as given, so the column can be an
    /// expression such as concat(name, note). Ordering by created_at and then id keeps repeating
    /// rows in insertion order.
    /// </summary>
    public Task<List<string>> RowsAsync(string table, string column)
        => Host.QueryStringsAsync($"SELECT {column} FROM target.{table} WHERE patient_event_id = '{Event.id}' ORDER BY created_at, id");

    private void Build(bool events)
    {
        var baseTable = Table("tb_base");
        var drugTable = Table("tb_drug");
        // The resulting list holds the base columns at 0 to 7, note at 20, and drug_name and dose
        // at 1 and 2 of tb_drug.
        var columns = BaseColumns.Select((c, i) => Column(baseTable, c, i)).Append(Column(baseTable, "note", 20))
            .Concat(new[] { Column(drugTable, "drug_name", 1), Column(drugTable, "dose", 2) }).ToList();

        FormA = Form("基线", 1);
        FormB = Form("用药", 2);
        PlainCard = Card(FormA, "基本信息", "default");
        HiddenCard = Card(FormA, "备注", "default");
        HiddenCard.is_hidden = true;
        RepeatCard = Card(FormB, "用药记录", "multiple");
        // Only the cards of form 基线 are linked, as PlainCard followed by HiddenCard. RepeatCard
        // stands alone with no neighbours.
        Chain(new[] { PlainCard, HiddenCard }, (c, p) => c.pre_uid = p, (c, n) => c.next_uid = n);
        // Each plain card question is matched to its column by name and table. Note is not in
        // BaseColumns, so its question is made separately for HiddenCard.
        var plainQuestions = BaseColumns.Select(c => Question(PlainCard, columns.First(col => col.unique_name == c && col.table_id == baseTable.id), baseTable)).ToList();
        var drugQuestions = columns.Where(c => c.table_id == drugTable.id).Select(c => Question(RepeatCard, c, drugTable)).ToList();
        var noteQuestion = Question(HiddenCard, columns.First(c => c.unique_name == "note"), baseTable);
        // The plain card's questions and the drug card's questions are each chained in list order.
        // The note question and the event questions are left unchained.
        foreach (var list in new[] { plainQuestions, drugQuestions })
            Chain(list, (q, p) => q.pre_uid = p, (q, n) => q.next_uid = n);
        Event = new patient_event { id = Guid.NewGuid(), patient_id = Patient.id, form_set_id = FormSet.id };
        _entities.AddRange(new object[] { baseTable, drugTable, FormSet, FormA, FormB, PlainCard, HiddenCard, RepeatCard, Patient, Event });
        _entities.AddRange(columns.Concat<object>(plainQuestions).Concat(drugQuestions).Append(noteQuestion));
        // Without events, nothing of tb_event or the third form is built, and EventCard stays
        // null.
        if (!events) return;

        var eventTable = Table("tb_event");
        var formC = Form("不良反应", 3);
        // The drug card is pointed at the third form here, before anything is saved, so the link
        // is stored together with the rest.
        RepeatCard.related_form_id = formC.id;
        EventCard = Card(formC, "不良反应记录", "multiple");
        var eventColumns = new[] { Column(eventTable, "drug_ref", 1), Column(eventTable, "site", 2) };
        _entities.AddRange(new object[] { eventTable, formC, EventCard });
        _entities.AddRange(eventColumns.Concat<object>(eventColumns.Select(c => Question(EventCard, c, eventTable))));
    }

    private async Task StoreAsync(IEnumerable<form_linker_rule> rules)
    {
        // All entities and rules go in one SaveChanges. The host is started and static data
        // preloaded only afterwards, so the preload can see the rows just saved.
        await using (var db = Host.CreateDbContext())
        {
            db.AddRange(_entities);
            db.form_linker_rule.AddRange(rules);
            await db.SaveChangesAsync();
        }
        await Host.Host.StartAsync();
        await Host.Services.GetRequiredService<IStaticDataService>().PreloadAllDataAsync();
    }

    private static table_definition Table(string name)
        => new() { id = Guid.NewGuid(), unique_name = name, display_name = name, node_type = "Table", is_valid = true };

    /// <summary>
    /// The data type comes from Types and defaults to 文本. Only 选择 columns receive the three-option
    /// set.
    /// </summary>
    private static column_definition Column(table_definition table, string name, int index) => new()
    {
        id = Guid.NewGuid(), table_id = table.id, unique_name = name, display_name = name, is_valid = true, sorted_index = index,
        data_type = Types.GetValueOrDefault(name, "文本"),
        option_set = Types.GetValueOrDefault(name) == "选择" ? new List<string> { "咳嗽", "发热", "无" } : null
    };

    private form_form Form(string name, int sortIndex)
        => new() { id = Guid.NewGuid(), name = name, sort_index = sortIndex, form_set_id = FormSet.id, form_set_name = FormSet.name };

    private form_card Card(form_form form, string name, string type) => new()
    {
        id = Guid.NewGuid(), name = name, type = type, form_id = form.id, form_name = form.name,
        form_set_id = FormSet.id, form_set_name = FormSet.name
    };

    private form_question Question(form_card card, column_definition column, table_definition table)
    {
        // The id comes from FixedIds for height, weight and bmi, and from a new Guid otherwise.
        // The option subset is taken over from the column's option set.
        var question = new form_question
        {
            id = FixedIds.GetValueOrDefault(column.unique_name, Guid.NewGuid()), card_id = card.id, display_name = column.unique_name, table_definition_id = table.id,
            table_name = table.unique_name, column_definition_id = column.id, column_name = column.unique_name,
            data_type = column.data_type, select_sorted_option_subset = column.option_set,
            form_id = card.form_id, form_name = card.form_name, form_set_id = FormSet.id, form_set_name = FormSet.name
        };
        Q[column.unique_name] = question;
        return question;
    }

    /// <summary>
    /// For example, [PlainCard, HiddenCard] gives PlainCard a null previous and HiddenCard's id as
    /// next, and HiddenCard PlainCard's id as previous and a null next. A single item gets null on
    /// both sides.
    /// </summary>
    private static void Chain<T>(IList<T> items, Action<T, Guid?> setPrevious, Action<T, Guid?> setNext) where T : class
    {
        // Any item that is not a form_card is cast to form_question to read its id.
        Guid Id(T item) => item is form_card c ? c.id : ((form_question)(object)item).id;
        for (var i = 0; i < items.Count; i++)
        {
            setPrevious(items[i], i == 0 ? null : Id(items[i - 1]));
            setNext(items[i], i == items.Count - 1 ? null : Id(items[i + 1]));
        }
    }

    public ValueTask DisposeAsync() => Host.DisposeAsync();
}
