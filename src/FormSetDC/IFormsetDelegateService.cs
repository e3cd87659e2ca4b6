/*
 * Contract for handling entities by name: getting and setting properties by name string, querying
 * a named entity set per visit with caching, and finding a single entity by QuestionKey.
 */
using Bio.Models;
using System.Text.Json;

namespace Bio.Core.FormSetDC;

public interface IFormsetDelegateService
{
    Task InitializeAsync();
    object GetValue(object entity, string propertyName);
    void SetValue(object entity, string propertyName, object? value);
    Task<List<object>> QueryEntitiesWithCacheAsync(string entityName, Guid patientEventId);
    Task<object?> FindSingleEntityByKeyAsync(string entityName, Guid patientEventId, QuestionKey questionKey);
}
