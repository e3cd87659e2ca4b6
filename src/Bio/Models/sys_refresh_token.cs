/*
 * A refresh-token row per user. expires_at is a required column, while revoked_at can stay null.
 */
namespace Bio.Models;

/// <summary>刷新令牌（只存哈希）</summary>
public partial class sys_refresh_token
{
    public Guid id { get; set; }
    public Guid user_id { get; set; }
    public string token_hash { get; set; } = string.Empty;
    public DateTime expires_at { get; set; }
    public DateTime? revoked_at { get; set; }
}
