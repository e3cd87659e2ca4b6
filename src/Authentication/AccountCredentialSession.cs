/*
 * Decides whether a signed-in principal still matches the account's credential-change time. A
 * principal with the stamp claim must match the freshly computed stamp exactly. One without it is
 * accepted when no change is recorded, or when its "login_time" parses and is not earlier than the
 * change.
 */
using System.Globalization;
using System.Security.Claims;

namespace Bio.Core.Authentication;

/// <summary>
/// 账号凭据变更戳，用于判断登录令牌在凭据变更后是否仍然有效。
/// </summary>
public static class AccountCredentialSession
{
    public const string ClaimType = "credential_changed_at";

    public static string Stamp(DateTime? changedAt)
    {
        // A null value gives the fixed text "none"; otherwise the result is UTC ticks in invariant
        // digits, so Local and UTC values for the same instant give equal stamps.
        return changedAt is null ? "none" : Utc(changedAt.Value).Ticks.ToString(CultureInfo.InvariantCulture);
    }

    public static bool IsCurrent(ClaimsPrincipal principal, DateTime? changedAt)
    {
        var stamp = principal.FindFirst(ClaimType)?.Value;
        if (stamp is not null)
        {
            return string.Equals(stamp, Stamp(changedAt), StringComparison.Ordinal);
        }

        if (changedAt is null)
        {
            return true;
        }

        // 修改密码之前签发的旧令牌视为失效。
        return DateTimeOffset.TryParse(principal.FindFirst("login_time")?.Value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var loginAt)
            && loginAt.UtcDateTime >= Utc(changedAt.Value);
    }

    private static DateTime Utc(DateTime value)
    {
        return value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime();
    }
}
