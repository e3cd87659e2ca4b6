/*
 * Parses a hotspot configuration from JSON with case-insensitive property names. Null,
 * whitespace-only or malformed input gives a null result instead of an exception.
 */
using System.Text.Json;

namespace Bio.Core.Models
{
    /// <summary>统一热点规范的读取。</summary>
    public static class UnifiedHotspotHelper
    {
        /// <summary>
        /// One options instance is shared by every call instead of being built for each parse.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// 读取 {"hotspots":[...]}（属性名不区分大小写）；空白或无法解析的 JSON 返回 null，由调用方按空列表处理。
        /// </summary>
        public static UnifiedHotspotConfig? Deserialize(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<UnifiedHotspotConfig>(json, Options);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
