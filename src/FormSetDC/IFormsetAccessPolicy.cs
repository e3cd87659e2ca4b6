/*
 * Access checks scoped to a patient event. Only RequireAsync must be implemented. The other
 * members have default bodies that pass the definition through unchanged, allow initialization
 * with writes, and reduce per-form checks to the plain operation check.
 */
using Bio.Models;

namespace Bio.Core.FormSetDC;

public interface IFormsetAccessPolicy
{
    Task RequireAsync(
        Guid patientEventId,
        FormsetAccessOperation operation,
        CancellationToken cancellationToken = default);

    Task<form_form_set> FilterDefinitionAsync(
        Guid patientEventId,
        form_form_set definition,
        CancellationToken cancellationToken = default)
        => Task.FromResult(definition);

    Task<bool> CanInitializeWithWritesAsync(
        Guid patientEventId,
        CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    /// <summary>
    /// By default formIds and unbounded are ignored, so a per-form request is only as strict as
    /// RequireAsync for the same operation.
    /// </summary>
    Task RequireFormsAsync(
        Guid patientEventId,
        FormsetAccessOperation operation,
        IReadOnlyCollection<Guid> formIds,
        bool unbounded = false,
        CancellationToken cancellationToken = default)
        => RequireAsync(patientEventId, operation, cancellationToken);
}
