/*
 * Defines how saved answers are audited. WriteAsync persists a record using a caller-supplied
 * connection and optional transaction, and the default members leave automatic-save auditing off.
 * NullFormsetAnswerAuditWriter implements only WriteAsync, as a no-op, and keeps those defaults.
 */
using System.Threading;
using System.Threading.Tasks;
using Bio.Models;

namespace Bio.Core.FormSetDC
{
    public interface IFormsetAnswerAuditWriter
    {
        Task WriteAsync(FormsetAnswerAuditRecord record, object connection, object? transaction, CancellationToken cancellationToken = default);

        bool ShouldAuditAutomaticSaves(patient_event patientEvent) => false;

        string GetAutomaticSaveActionType(patient_event patientEvent) => string.Empty;

        Task PrepareAutomaticSaveAsync(FormsetDatabox dataObject, object connection, object? transaction, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    public sealed class NullFormsetAnswerAuditWriter : IFormsetAnswerAuditWriter
    {
        public Task WriteAsync(FormsetAnswerAuditRecord record, object connection, object? transaction, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
