/*
 * Stores answer values keyed by question id, reading a missing key as null rather than throwing,
 * and defines a row pairing one answer with its card and sub-card ids.
 */
namespace Bio.Core.FormSetDC.Actions;

public class QuestionValueDictionary: Dictionary<Guid, object?>
{
    /// <summary>
    /// This hides the base indexer only when accessed through this type; a Dictionary reference
    /// still throws on missing keys.
    /// </summary>
    public new object? this[Guid key]
    {
        get
        {
            if (!TryGetValue(key, out var found))
                return null;
            return found;
        }
        set { base[key] = value; }
    }
}

public class QuestionAnswerRow
{
    public Guid CardId { get; set; }
    public Guid? SubCardId { get; set; }
    public Guid? ParentSubCardId { get; set; }
    public Guid? LinkedSubCardId { get; set; }
    public Guid QuestionId { get; set; }
    public object? Value { get; set; }
}
