namespace Bio.Core.Authentication;

/// <summary>
/// 当前登录人的修改密码请求
/// </summary>
public record ChangePasswordDto(
    string OldPassword,
    string NewPassword
);
