/*
 * Contract to drop cached permissions for one user or for everyone.
 */
namespace Bio.Core.Permission;

public interface IPermissionCacheInvalidator
{
    void InvalidateUser(Guid userId);
    void InvalidateAll();
}
