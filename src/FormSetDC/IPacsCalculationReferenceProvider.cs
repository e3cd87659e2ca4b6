namespace Bio.Core.FormSetDC;

/// <summary>
/// Supplies reference items for imaging calculations matching a request.
/// </summary>
public interface IPacsCalculationReferenceProvider
{
    Task<IReadOnlyList<PacsCalculationReferenceItem>> GetReferenceItemsAsync(
        PacsCalculationReferenceRequest request,
        CancellationToken cancellationToken = default);
}
