/*
 * Tracks a permission cache version per user, which can be invalidated for one user or globally.
 */
namespace Bio.Core.Permission;

public interface IPermissionCacheVersionStore
{
    PermissionCacheVersion GetVersion(Guid userId);
    void InvalidateUser(Guid userId);
    void InvalidateAll();
}
