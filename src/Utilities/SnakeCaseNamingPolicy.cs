/*
 * Converts .NET property names to lower-case snake_case for System.Text.Json.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bio.Core.Utilities;

/// <summary>
/// 自定义属性命名策略 类名:SnakeCaseNamingPolicy
/// </summary>
public partial class SnakeCaseNamingPolicy : JsonNamingPolicy
{
    /// <summary>
    /// 转为蛇形命名
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    [GeneratedRegex("(?<!^)(?=[A-Z])")]
    private static partial Regex CamelCaseToSnakeCase();
        
    /// <summary>
    /// An underscore goes before each uppercase letter except at the start, then the result is
    /// lowered: "UserId" gives "user_id" and "HTMLCode" gives "h_t_m_l_code".
    /// </summary>
    public override string? ConvertName(string name)
    {
        return CamelCaseToSnakeCase().Replace(name, "_").TrimStart('_').ToLowerInvariant();
    }
}
