/*
 * Finds the distinct patient event ids in one form set that match every supplied filter, by
 * building a parameterized PostgreSQL query and running it through the context's connection. Each
 * filter's question id is resolved through the static data service to a target table, column and
 * card id. Questions flagged as repeating become EXISTS subqueries; the others become inner joins.
 * All generated clauses share one parameter list, so placeholder names stay unique across the
 * whole statement.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Bio.Core.FormSetDC;

/// <summary>
/// 基于字段字典与静态表映射，执行患者事件级别的多条件筛选。
/// </summary>
public class FormsetEventFilterService : IFormsetEventFilterService
{
    /// <summary>
    /// A fresh context is created for each query and disposed at its end.
    /// </summary>
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    private readonly IFormsetStaticDataService _staticDataService;

    public FormsetEventFilterService(IDbContextFactory<CubeDbContext> contextFactory,
        IFormsetStaticDataService staticDataService)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _staticDataService = staticDataService ?? throw new ArgumentNullException(nameof(staticDataService));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Guid>> QueryPatientEventIdsAsync(Guid formSetId,
        IReadOnlyCollection<FormsetBatchFilter> filters, CancellationToken cancellationToken = default)
    {
        // Disposed when the method returns, after the finally block has closed the connection it
        // opened.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // A null collection becomes empty and null entries are dropped; with no filters left, the
        // query returns every event in the form set.
        var normalizedFilters = filters?.Where(f => f != null).ToArray() ?? Array.Empty<FormsetBatchFilter>();

        // An IN filter with no values can match nothing, so the result is known to be empty
        // without touching the mapping service or the database.
        if (normalizedFilters.Any(f => f.Operator == FormsetBatchFilterOperator.In && (f.Values == null || f.Values.Count == 0)))
        {
            return Array.Empty<Guid>();
        }

        var questionIds = normalizedFilters.Select(f => f.QuestionId).Distinct().ToList();

        // The service is skipped when there are no questions to resolve.
        IReadOnlyDictionary<Guid, (string TableName, string ColumnName, Guid CardId, bool RepeatQuestion)> mappings = questionIds.Count == 0
            ? new Dictionary<Guid, (string, string, Guid, bool)>()
            : await _staticDataService.GetQuestionColumnMappingsAsync(formSetId, questionIds, cancellationToken);

        var joinClauses = new List<string>();
        var whereClauses = new List<string>
        {
            "pe.form_set_id = @formSetId"
        };

        var parameters = new List<NpgsqlParameter>
        {
            new("formSetId", formSetId)
        };

        // Separate counters give joins the aliases t0, t1, … and subqueries the aliases r0, r1, …,
        // so two filters on the same question never share an alias.
        var joinIndex = 0;
        var existsIndex = 0;

        foreach (var filter in normalizedFilters)
        {
            // Any filter whose question has no mapping aborts the whole query rather than being
            // ignored.
            if (!mappings.TryGetValue(filter.QuestionId, out var mapping))
            {
                throw new InvalidOperationException($"题目 {filter.QuestionId} 在表单集 {formSetId} 中不存在");
            }

            EnsureFilterValues(filter);

            // A repeating question's rows are tested with EXISTS, so the outer row count does not
            // grow.
            if (mapping.RepeatQuestion)
            {
                var alias = $"r{existsIndex++}";
                whereClauses.Add(BuildExistsClause(alias, mapping, filter, parameters));
            }
            else
            {
                var alias = $"t{joinIndex++}";
                // An inner join drops events with no row for this card. The card parameter is
                // named after the alias, for example t0_card, which cannot collide with the
                // p-numbered value parameters.
                joinClauses.Add($"JOIN target.{mapping.TableName} {alias} ON {alias}.patient_event_id = pe.id AND {alias}.form_set_id = @formSetId AND {alias}.card_id = @{alias}_card");
                parameters.Add(new NpgsqlParameter($"{alias}_card", mapping.CardId));
                whereClauses.Add(BuildColumnPredicate(alias, mapping.ColumnName, filter, parameters));
            }
        }

        var builder = new StringBuilder();
        // DISTINCT collapses the duplicate event ids produced when a joined table holds several
        // matching rows for one event.
        builder.AppendLine("SELECT DISTINCT pe.id");
        builder.AppendLine("FROM patient_event pe");

        foreach (var join in joinClauses)
        {
            builder.AppendLine(join);
        }

        if (whereClauses.Count > 0)
        {
            builder.Append("WHERE ");
            builder.AppendLine(string.Join("\n  AND ", whereClauses));
        }

        var commandText = builder.ToString();

        var connection = context.Database.GetDbConnection();
        // Opened explicitly so the command runs on the context's own connection; the finally block
        // closes it even when execution or reading throws.
        await context.Database.OpenConnectionAsync(cancellationToken);

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = commandText;
            command.CommandType = CommandType.Text;

            foreach (var parameter in parameters)
            {
                command.Parameters.Add(parameter);
            }

            var result = new List<Guid>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // The first selected column is pe.id, read as a Guid.
                result.Add(reader.GetGuid(0));
            }

            return result;
        }
        finally
        {
            context.Database.CloseConnection();
        }
    }

    /// <summary>
    /// Rejects filters that lack the values their operator indexes into, before any SQL is
    /// generated. IsNull and IsNotNull need no values.
    /// </summary>
    private static void EnsureFilterValues(FormsetBatchFilter filter)
    {
        if (filter.Operator == FormsetBatchFilterOperator.Between &&
            (filter.Values == null || filter.Values.Count < 2))
        {
            throw new InvalidOperationException("Between 筛选至少需要两个值");
        }

        if ((filter.Operator == FormsetBatchFilterOperator.Equal || filter.Operator == FormsetBatchFilterOperator.Like) &&
            (filter.Values == null || filter.Values.Count < 1))
        {
            throw new InvalidOperationException("该筛选至少需要一个值");
        }

        if (filter.Operator == FormsetBatchFilterOperator.In && (filter.Values == null || filter.Values.Count == 0))
        {
            throw new InvalidOperationException("IN 筛选至少需要一个值");
        }
    }

    /// <summary>
    /// The subquery ties its rows to the outer event, the form set and the card, then adds the
    /// column test. Each filter on a repeating question gets its own subquery, so separate filters
    /// may be satisfied by different rows.
    /// </summary>
    private static string BuildExistsClause(string alias, (string TableName, string ColumnName, Guid CardId, bool RepeatQuestion) mapping,
        FormsetBatchFilter filter, List<NpgsqlParameter> parameters)
    {
        var predicates = new List<string>
        {
            $"{alias}.patient_event_id = pe.id",
            $"{alias}.form_set_id = @formSetId",
            $"{alias}.card_id = @{alias}_card"
        };

        parameters.Add(new NpgsqlParameter($"{alias}_card", mapping.CardId));
        predicates.Add(BuildColumnPredicate(alias, mapping.ColumnName, filter, parameters));

        return $"EXISTS (SELECT 1 FROM target.{mapping.TableName} {alias} WHERE {string.Join(" AND ", predicates)})";
    }

    /// <summary>
    /// Unknown operators throw NotSupportedException instead of producing SQL.
    /// </summary>
    private static string BuildColumnPredicate(string alias, string columnName, FormsetBatchFilter filter,
        List<NpgsqlParameter> parameters)
    {
        return filter.Operator switch
        {
            FormsetBatchFilterOperator.Equal => BuildEqual(alias, columnName, filter.Values[0], parameters),
            FormsetBatchFilterOperator.Between => BuildBetween(alias, columnName, filter.Values, parameters),
            FormsetBatchFilterOperator.In => BuildIn(alias, columnName, filter.Values, parameters),
            FormsetBatchFilterOperator.Like => BuildLike(alias, columnName, filter.Values[0], parameters),
            FormsetBatchFilterOperator.IsNull => $"{alias}.{columnName} IS NULL",
            FormsetBatchFilterOperator.IsNotNull => $"{alias}.{columnName} IS NOT NULL",
            _ => throw new NotSupportedException($"不支持的筛选操作：{filter.Operator}")
        };
    }

    private static string BuildEqual(string alias, string columnName, object? value, List<NpgsqlParameter> parameters)
    {
        // A null Equal value becomes IS NULL, because a SQL equality comparison with NULL never
        // matches.
        if (value == null)
        {
            return $"{alias}.{columnName} IS NULL";
        }

        var paramName = AddParameter(parameters, value);
        return $"{alias}.{columnName} = {paramName}";
    }

    /// <summary>
    /// Only the first two values are used; any further values are ignored. BETWEEN includes both
    /// bounds.
    /// </summary>
    private static string BuildBetween(string alias, string columnName, IReadOnlyList<object?> values,
        List<NpgsqlParameter> parameters)
    {
        var firstParam = AddParameter(parameters, values[0]);
        var secondParam = AddParameter(parameters, values[1]);
        return $"{alias}.{columnName} BETWEEN {firstParam} AND {secondParam}";
    }

    private static string BuildIn(string alias, string columnName, IReadOnlyList<object?> values,
        List<NpgsqlParameter> parameters)
    {
        var placeholders = new List<string>(values.Count);
        foreach (var value in values)
        {
            placeholders.Add(AddParameter(parameters, value));
        }

        return $"{alias}.{columnName} IN ({string.Join(", ", placeholders)})";
    }

    /// <summary>
    /// The value is bound as given, so any wildcards must already be in it.
    /// </summary>
    private static string BuildLike(string alias, string columnName, object? value, List<NpgsqlParameter> parameters)
    {
        var paramName = AddParameter(parameters, value);
        return $"{alias}.{columnName} LIKE {paramName}";
    }

    /// <summary>
    /// A null value is bound as DBNull.Value, so the SQL receives NULL.
    /// </summary>
    private static string AddParameter(List<NpgsqlParameter> parameters, object? value)
    {
        // Names are taken from the current list length, which only grows. With @formSetId and
        // @t0_card already added, the next value is named p2.
        var name = $"p{parameters.Count}";
        var parameter = new NpgsqlParameter(name, value ?? DBNull.Value);
        parameters.Add(parameter);
        return "@" + name;
    }
}
