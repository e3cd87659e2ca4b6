namespace Bio.Core.Permission;

/// <summary>
/// 权限版本令牌：配置端发布变更与单用户发布均会提升版本，旧 JWT 自动失效。
/// </summary>
public readonly record struct PermissionCacheVersion(long GlobalVersion, long UserVersion);
