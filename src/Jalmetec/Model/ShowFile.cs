using System.Text.Json.Serialization;

namespace VelteVo.Jalmetec.Model;

/// <summary>
/// A saved show. Besides its content, every file carries format stamps:
///
///   format         identifies the file format.
///
///   formatVersion  the schema generation the writer used.
///
///   minimumReader  the oldest reader that can read this file at all.
/// </summary>
public sealed class ShowFile
{
    /// The daw value this workstation writes.
    public const string DawIdentifier = "jalmetec";

    /// The format id, and the older ids still recognised as this format.
    public const string FormatMarker = "veltevo.show";
    /// <summary>
    /// IsLegacy accepts all three ids, so a file carrying any of them is not legacy.
    /// </summary>
    public const string PreviousFormatMarker = "xdaww.show";
    public const string XdawFormatMarker = "xdaw.show";

    /// The schema generation this version reads and writes.
    public const int  CurrentVersion = 12;
    /// <summary>
    /// This is what this version writes as minimumReader: any reader from generation 1 on can open
    /// its files.
    /// </summary>
    public const int  CurrentMinimumReader = 1;

    /// The display name of a known workstation, or null when it is not known.
    public static string DawName(string daw) => daw switch
    {
        "logic" => "Logic Pro",
        DawIdentifier => "Jalmetec Live",
        "reaper" => "REAPER",
        _ => null,
    };

    /// Which workstation wrote the file.
    [JsonPropertyName("daw")]
    public string Daw { get; set; }

    /// Which file format this is. Absent on files written before the stamp existed.
    [JsonPropertyName("format")]
    public string Format { get; set; }

    /// The schema generation the writer used.
    [JsonPropertyName("formatVersion")]
    public int? FormatVersion { get; set; }

    /// The oldest reader that can read this file at all. Absent is read as 1.
    [JsonPropertyName("minimumReader")]
    public int? MinimumReader { get; set; }

    /// True when the file carries no format stamp or one that is not among this format's ids.
    [JsonIgnore]
    public bool IsLegacy =>
        Format == null || (Format != FormatMarker && Format != XdawFormatMarker && Format != PreviousFormatMarker);

    /// Whether this version can read the file, judged from the stamps alone.
    ///
    /// Fine       — nothing newer than this version in it
    /// Incomplete — it reads, but the writer used a newer schema; something may be uninterpreted
    /// Unreadable — its minimumReader is beyond this version
    public enum Readability { Fine, Incomplete, Unreadable }

    /// <summary>
    /// Derived from the stamps and never saved.
    /// </summary>
    [JsonIgnore]
    public Readability Reads
    {
        get
        {
            // Checked before the version, so a file failing both is Unreadable. MinimumReader is
            // compared with CurrentVersion, not CurrentMinimumReader. Absent is taken as 1, so a
            // file without it never lands here.
            if ((MinimumReader ?? 1) > CurrentVersion) return Readability.Unreadable;
            // Absent is taken as 0, so unstamped files are Fine. Example: formatVersion 14 with
            // minimumReader 5 gives Incomplete, while minimumReader 13 gives Unreadable.
            if ((FormatVersion ?? 0)  > CurrentVersion) return Readability.Incomplete;
            return Readability.Fine;
        }
    }

    /// The appearance, carried with the show.
    [JsonPropertyName("appearance")]
    public AppearanceSnapshot Appearance { get; set; }

    /// Positions per marker, keyed by marker number.
    [JsonPropertyName("markerPositions")]
    public Dictionary<int, int> MarkerPositions { get; set; }

    /// Marker positions in beats, keyed by marker number.
    [JsonPropertyName("markerBeats")]
    public Dictionary<int, double> MarkerBeats { get; set; }

    /// Marker names, keyed by marker number.
    [JsonPropertyName("markerNames")]
    public Dictionary<int, string> MarkerNames { get; set; }

    /// Section names and colours, keyed by section.
    [JsonPropertyName("sectionNames")]
    public Dictionary<int, string> SectionNames { get; set; }

    [JsonPropertyName("sectionColors")]
    public Dictionary<int, string> SectionColors { get; set; }

    /// Lyrics stored by section.
    [JsonPropertyName("lyrics")]
    public Dictionary<string, SectionLyrics> Lyrics { get; set; }

    /// Time signature changes, keyed by bar index.
    [JsonPropertyName("meterBefore")]
    public Dictionary<int, List<double>> MeterBefore { get; set; }

    /// <summary>
    /// Nullable, so an absent value stays distinct from false.
    /// </summary>
    [JsonPropertyName("mixedMeter")]
    public bool? MixedMeter { get; set; }

    /// The subtitle printed under the setlist's heading.
    [JsonPropertyName("setlistSubtitle")]
    public string SetlistSubtitle { get; set; }

    /// How the setlist PDF is to be printed: page size, orientation, and which song details go on it.
    /// Absent in files written before this existed.
    [JsonPropertyName("setlistPDF")]
    public SetlistPdfSettings SetlistPdf { get; set; }

    /// The window geometry for this show, or null where unknown.
    [JsonPropertyName("windowFrame")]
    public WindowFrameRecord WindowFrame { get; set; }

    /// Whether queuing is on for this show. Absent in files written before this existed.
    [JsonPropertyName("queuing")]
    public bool? Queuing { get; set; }

    /// The songs of the show, in order.
    [JsonPropertyName("songs")]
    public List<Song> Songs { get; set; } = new();
}
