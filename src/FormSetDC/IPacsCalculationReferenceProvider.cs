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

/// <summary>
/// A request for reference items; the application that supplies the provider defines what it carries.
/// </summary>
public class PacsCalculationReferenceRequest
{
}
