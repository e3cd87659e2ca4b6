/*
 * Declares the audit actor record and a provider whose GetCurrentActor always returns null.
 */
using System;

namespace Bio.Core.FormSetDC
{
    public sealed record FormsetAuditActor(Guid? UserId, string? DisplayName);

    internal sealed class FormsetAuditActorProvider : IFormsetAuditActorProvider
    {
        public FormsetAuditActor? GetCurrentActor() => null;
    }
}
