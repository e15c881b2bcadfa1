using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace VelteVo;

/// The words shown for one section, as RTF (so font, color and size survive). The alignment
/// defaults to centered.
public sealed class SectionLyrics
{
    [JsonPropertyName("rtf")] public byte[] Rtf { get; set; } = System.Array.Empty<byte>();
    /// <summary>
    /// Compared in Same as an exact, case-sensitive string.
    /// </summary>
    [JsonPropertyName("align")] public string Align { get; set; } = "center";
    /// Scale for the lyrics area's height; null uses the default.
    [JsonPropertyName("scale")] public double? Scale { get; set; }

    public SectionLyrics() { }
    public SectionLyrics(byte[] rtf, string align, double? scale) { Rtf = rtf; Align = align; Scale = scale; }

    /// Value equality: same alignment, scale and RTF bytes.
    public static bool Same(SectionLyrics? a, SectionLyrics? b) => ReferenceEquals(a, b)
        || (a is not null && b is not null && a.Align == b.Align && a.Scale == b.Scale && a.Rtf.AsSpan().SequenceEqual(b.Rtf));

    /// <summary>
    /// Equal counts plus every key of a found in b means the same keys, given both dictionaries use
    /// the same comparer. RTF is compared byte for byte, so equivalent but differently written RTF
    /// counts as changed.
    /// </summary>
    public static bool Same(IReadOnlyDictionary<string, SectionLyrics> a, IReadOnlyDictionary<string, SectionLyrics> b)
        => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var other) && Same(p.Value, other));
}
