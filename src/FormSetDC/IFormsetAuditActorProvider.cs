/*
 * Contract that returns the actor to record in formset audit entries.
 */
namespace Bio.Core.FormSetDC;

/// <summary>
/// 显式表单审计操作者提供者。
/// </summary>
public interface IFormsetAuditActorProvider
{
    FormsetAuditActor GetCurrentActor();
}
