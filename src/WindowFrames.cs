using System.Text.Json.Serialization;

namespace VelteVo;

/// <summary>
/// One window's restored position and size.
/// </summary>
public sealed class WindowFrameRecord
{
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("width")] public double Width { get; set; }
    [JsonPropertyName("height")] public double Height { get; set; }
    /// <summary>
    /// Not serialized. A frame stored without a width or height reads as zero and counts as
    /// unusable.
    /// </summary>
    [JsonIgnore] public bool IsUsable => Width > 0 && Height > 0;
}

/// <summary>
/// A window's saved frame in its compact stored form.
/// </summary>
public sealed class WindowFrameBox
{
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    /// <summary>
    /// Uses "w"/"h" where WindowFrameRecord uses "width"/"height", so neither JSON shape reads the
    /// other's sizes.
    /// </summary>
    [JsonPropertyName("w")] public double Width { get; set; }
    [JsonPropertyName("h")] public double Height { get; set; }
}
