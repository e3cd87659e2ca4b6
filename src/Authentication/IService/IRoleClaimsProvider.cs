/*
 * Contract for fetching a user's role claims by user id, with optional cancellation.
 */
using System.Security.Claims;

namespace Bio.Core.Authentication.IService;

/// <summary>
/// 用户角色声明提供者接口。
/// </summary>
public interface IRoleClaimsProvider
{
    Task<IReadOnlyList<Claim>> GetRoleClaimsAsync(Guid userId, CancellationToken cancellationToken = default);
}
