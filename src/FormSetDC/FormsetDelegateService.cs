/*
 * Gives access by class name to the entity types of the context model through reflection.
 * InitializeAsync maps each CLR class name (case ignored) to its type. QueryEntitiesWithCacheAsync
 * closes a generic EF query over the resolved type, loads the rows whose patient_event_id equals
 * the event and caches the list per name and event. FindSingleEntityByKeyAsync picks one row from
 * that cached list. GetValue and SetValue read and write a property found by case-insensitive
 * name. A query that finds the map unbuilt runs InitializeAsync first.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Bio.Models;
using Microsoft.EntityFrameworkCore;

namespace Bio.Core.FormSetDC;

/// <summary>
/// 按实体名（CubeDbContext 中的实体类名，即表名）通过反射访问内置表的实体：
/// 按患者事件查询（结果按实体名与事件缓存）、按 QuestionKey 的卡片/子卡片定位单行、按列名读写属性。
/// </summary>
public class FormsetDelegateService : IFormsetDelegateService
{
    /// <summary>
    /// These names are matched to properties with case ignored by FindProperty, and passed to
    /// EF.Property inside the query.
    /// </summary>
    private const string PatientEventIdColumn = "patient_event_id";
    private const string CardIdColumn = "card_id";
    private const string CardSubIdColumn = "card_sub_id";

    /// <summary>
    /// Resolved once as an open generic definition; each query closes it over the entity type with
    /// MakeGenericMethod.
    /// </summary>
    private static readonly MethodInfo QueryByPatientEventMethod =
        typeof(FormsetDelegateService).GetMethod(nameof(QueryByPatientEventAsync), BindingFlags.NonPublic | BindingFlags.Static)!;

    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    /// <summary>
    /// Keyed by the entity name exactly as the caller passed it, so differently cased names get
    /// separate entries for the same type. Empty results are stored too. The stored list is handed
    /// out as is to every caller, and entries are only dropped by InitializeAsync.
    /// </summary>
    private readonly ConcurrentDictionary<(string entityName, Guid patientEventId), List<object>> _entityCache = new();
    /// <summary>
    /// Stays null until InitializeAsync runs; lookups ignore case.
    /// </summary>
    private Dictionary<string, Type>? _entityTypes;

    public FormsetDelegateService(IDbContextFactory<CubeDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// 读取模型中的实体类型并清空查询缓存
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Distinct keeps one entry when several model entity types share one CLR type. Class names
        // must differ ignoring case, even across namespaces, or ToDictionary throws.
        _entityTypes = context.Model.GetEntityTypes()
            .Select(entityType => entityType.ClrType)
            .Distinct()
            .ToDictionary(type => type.Name, type => type, StringComparer.OrdinalIgnoreCase);
        // Cached lists were built against the previous type map, so they are discarded together
        // with it.
        _entityCache.Clear();
    }

    /// <summary>
    /// 实体没有该属性时返回 null
    /// </summary>
    public object GetValue(object entity, string propertyName)
    {
        // Returns null both for a missing property and for a property whose value is null; callers
        // cannot tell these apart.
        return FindProperty(entity.GetType(), propertyName)?.GetValue(entity);
    }

    /// <summary>
    /// 值按属性类型转换（可空类型按其基础类型，Guid 可由字符串转换）；实体没有该属性时不做任何事
    /// </summary>
    public void SetValue(object entity, string propertyName, object? value)
    {
        var property = FindProperty(entity.GetType(), propertyName);
        // Read-only properties are skipped silently, the same as missing ones.
        if (property == null || !property.CanWrite)
        {
            return;
        }

        // For a Nullable<T> property the conversion targets T; for example, an int? column gets an
        // int.
        var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        // Null and values already of the target type are assigned unchanged. For example, the
        // string "3" for an int? property becomes 3 through Convert.ChangeType with invariant
        // culture. Text that does not parse throws from Guid.Parse or ChangeType.
        if (value != null && !targetType.IsInstanceOfType(value))
        {
            value = targetType == typeof(Guid)
                ? Guid.Parse(value.ToString()!)
                : Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
        }
        property.SetValue(entity, value);
    }

    /// <summary>
    /// 该事件在实体表中的行（按 patient_event_id 过滤）；未知实体或没有 patient_event_id 列的实体返回空列表
    /// </summary>
    public async Task<List<object>> QueryEntitiesWithCacheAsync(string entityName, Guid patientEventId)
    {
        // Checked before initialization, so cached results are returned without touching the
        // database. Two concurrent misses for one key may both query; the later assignment
        // replaces the earlier list.
        if (_entityCache.TryGetValue((entityName, patientEventId), out var cached))
        {
            return cached;
        }

        if (_entityTypes == null)
        {
            await InitializeAsync();
        }

        var entities = new List<object>();
        // An unknown name, or a type without a patient_event_id property, falls through with an
        // empty list, which is still cached.
        if (_entityTypes!.TryGetValue(entityName, out var entityType) &&
            FindProperty(entityType, PatientEventIdColumn) is { } eventIdProperty)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The nullable flag makes the helper use Guid? or Guid in EF.Property so the filter
            // matches the mapped property type. The returned task is awaited inside the using
            // block, so the context lives until the rows are loaded.
            var query = (Task<List<object>>)QueryByPatientEventMethod
                .MakeGenericMethod(entityType)
                .Invoke(null, new object[] { context, Nullable.GetUnderlyingType(eventIdProperty.PropertyType) != null, patientEventId })!;
            entities = await query;
        }

        _entityCache[(entityName, patientEventId)] = entities;
        return entities;
    }

    /// <summary>
    /// 该事件的行中 card_id 与 card_sub_id 与 QuestionKey 相同的一行；实体没有这两列时不按其比较
    /// </summary>
    public async Task<object?> FindSingleEntityByKeyAsync(string entityName, Guid patientEventId, QuestionKey questionKey)
    {
        var entities = await QueryEntitiesWithCacheAsync(entityName, patientEventId);
        // A column missing from the entity type counts as a match, so for a type with neither
        // column the first row of the event is returned. Equals compares boxed values, so a null
        // column matches only a null key part.
        return entities.FirstOrDefault(entity =>
            (FindProperty(entity.GetType(), CardIdColumn) is not { } cardIdProperty ||
             Equals(cardIdProperty.GetValue(entity), questionKey.CardId)) &&
            (FindProperty(entity.GetType(), CardSubIdColumn) is not { } subCardIdProperty ||
             Equals(subCardIdProperty.GetValue(entity), questionKey.SubCardId)));
    }

    private static PropertyInfo? FindProperty(Type type, string propertyName)
        => type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

    /// <summary>
    /// Rows are loaded without tracking, so values written to them later with SetValue are not
    /// saved through this context.
    /// </summary>
    private static async Task<List<object>> QueryByPatientEventAsync<TEntity>(CubeDbContext context, bool isNullable, Guid patientEventId)
        where TEntity : class
    {
        var query = context.Set<TEntity>().AsNoTracking();
        query = isNullable
            ? query.Where(entity => EF.Property<Guid?>(entity, PatientEventIdColumn) == patientEventId)
            : query.Where(entity => EF.Property<Guid>(entity, PatientEventIdColumn) == patientEventId);
        // Cast to object gives every entity type the same list type for the cache.
        return (await query.ToListAsync()).Cast<object>().ToList();
    }
}
