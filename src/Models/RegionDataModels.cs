/*
 * Data shapes for region records and hotspot settings. A region is an id plus a free-form property
 * bag, and a hotspot config is a list of hotspots, each with names, a 3D position and an optional
 * normal vector.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bio.Core.Models
{
    /// <summary>区域数据结构（与 Model 数据相同的解析方式）。</summary>
    public class RegionData
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("properties")]
        public Dictionary<string, object> Properties { get; set; } = new();
    }

    /// <summary>统一热点规范。</summary>
    public class UnifiedHotspotConfig
    {
        public List<UnifiedHotspot> Hotspots { get; set; } = new();
    }

    public class UnifiedHotspot
    {
        public string Id { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string Alias { get; set; } = string.Empty;
        public HotspotPosition Position { get; set; } = new();
        public HotspotNormal? Normal { get; set; }

        [JsonIgnore]
        public string DisplayText => !string.IsNullOrWhiteSpace(Alias) ? Alias : (!string.IsNullOrWhiteSpace(FullName) ? FullName : "热点");
    }

    public class HotspotPosition
    {
        public decimal X { get; set; }
        public decimal Y { get; set; }
        public decimal Z { get; set; }
    }

    public class HotspotNormal
    {
        public decimal X { get; set; }
        public decimal Y { get; set; }
        public decimal Z { get; set; }
    }
}
