/*
 * Contract for reading consumable configurations and property options, and for reading, saving and
 * deleting usage records keyed by patient event, question and an optional card sub id.
 */
namespace Bio.Core.FormSetDC;

public interface IConsumableDataService
{
    Task<ConsumableConfigDto?> GetConfigAsync(Guid configId);
    Task<List<ConsumableConfigDto>> GetConfigsByProjectAsync(Guid projectId);
    Task<List<PropertyOptionDto>> GetPropertyOptionsAsync(Guid configId, string attributeCode, Guid? parentId);
    Task<List<ConsumableUsageDto>> GetUsageAsync(Guid patientEventId, Guid questionId, Guid? cardSubId = null);
    Task SaveUsageAsync(Guid patientEventId, Guid questionId, List<ConsumableUsageDto> records, Guid? cardSubId = null);
    /// <summary>
    /// Batch form of SaveUsageAsync that takes records grouped by question id for one event.
    /// </summary>
    Task SaveUsageBatchAsync(Guid patientEventId, IReadOnlyDictionary<Guid, List<ConsumableUsageDto>> questionRecords, Guid? cardSubId = null);
    Task DeleteUsageAsync(Guid patientEventId, Guid questionId, Guid? cardSubId = null);
}
