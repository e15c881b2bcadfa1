using System.Text.Json.Serialization;

namespace VelteVo.Reaper.Model;

/// <summary>
/// The portable show format: the show's songs, their markers, regions,
/// lyrics and export settings.
/// </summary>
/// <remarks>
/// Every file carries <see cref="Daw"/>, <see cref="Format"/>,
/// <see cref="FormatVersion"/> and <see cref="MinimumReader"/> as its
/// envelope; <see cref="IsLegacy"/> and <see cref="Reads"/> evaluate it.
/// </remarks>
public sealed class ShowFile
{
    /// <summary>
    /// <see cref="Daw"/> value for show files written by this app.
    /// </summary>
    public const string DawIdentifier = "reaper";

    /// <summary>
    /// <see cref="Format"/> value VelteVo writes.
    /// </summary>
    public const string FormatMarker = "veltevo.show";

    /// <summary>
    /// A marker from before the project was renamed, still accepted.
    /// </summary>
    public const string PreviousFormatMarker = "xdaww.show";

    /// <summary>
    /// Another earlier marker, still accepted.
    /// </summary>
    public const string XdawFormatMarker = "xdaw.show";

    /// <summary>
    /// The portable format version this build writes.
    /// </summary>
    public const int CurrentVersion = 12;

    /// <summary>
    /// The lowest portable format version a reader needs for files this build
    /// writes.
    /// </summary>
    public const int CurrentMinimumReader = 1;

    /// <summary>
    /// The display name for a <see cref="Daw"/> value; null for unknown values.
    /// </summary>
    public static string? DawName(string daw) => daw switch
    {
        "logic" => "Logic Pro",
        "jalmetec" => "Jalmetec Live",
        "reaper" => "REAPER",
        _ => null,
    };

    /// <summary>
    /// Which DAW the show was written for.
    /// </summary>
    [JsonPropertyName("daw")]
    public string? Daw { get; set; }

    /// <summary>
    /// The producing project's format marker, e.g. "veltevo.show".
    /// </summary>
    [JsonPropertyName("format")]
    public string? Format { get; set; }

    /// <summary>
    /// The portable format version the file was written with. A value above
    /// <see cref="CurrentVersion"/> means the file may hold data this build
    /// does not know.
    /// </summary>
    [JsonPropertyName("formatVersion")]
    public int? FormatVersion { get; set; }

    /// <summary>
    /// The lowest portable format version a reader needs. Above
    /// <see cref="CurrentVersion"/> means this build cannot read the file.
    /// </summary>
    [JsonPropertyName("minimumReader")]
    public int? MinimumReader { get; set; }

    /// <summary>
    /// True for a file without one of this project's format markers.
    /// </summary>
    [JsonIgnore]
    public bool IsLegacy =>
        Format is null
        || (Format != FormatMarker
            && Format != XdawFormatMarker
            && Format != PreviousFormatMarker);

    /// <summary>
    /// How far <em>this app</em> understands the file, judged from its
    /// envelope. A missing version counts as readable.
    /// </summary>
    [JsonIgnore]
    public Readability Reads =>
        MinimumReader is null or <= CurrentVersion
            ? FormatVersion is null or <= CurrentVersion
                ? Readability.Fine
                : Readability.Incomplete
            : Readability.Unreadable;

    /// <summary>
    /// How far <em>this app</em> understands a show file.
    /// </summary>
    public enum Readability
    {
        /// <summary>
        /// The envelope shows nothing this build cannot use.
        /// </summary>
        Fine,

        /// <summary>
        /// <see cref="FormatVersion"/> above <see cref="CurrentVersion"/>:
        /// the file was read with the unknown properties ignored.
        /// </summary>
        Incomplete,

        /// <summary>
        /// <see cref="MinimumReader"/> above <see cref="CurrentVersion"/>.
        /// </summary>
        Unreadable,
    }

    /// <summary>
    /// The presentation the show list window uses for this document.
    /// </summary>
    [JsonPropertyName("appearance")]
    public AppearanceSnapshot? Appearance { get; set; }

    /// <summary>
    /// Marker positions by marker ID.
    /// </summary>
    [JsonPropertyName("markerPositions")]
    public Dictionary<int, int>? MarkerPositions { get; set; }

    /// <summary>
    /// Marker names by marker ID.
    /// </summary>
    [JsonPropertyName("markerNames")]
    public Dictionary<int, string>? MarkerNames { get; set; }

    /// <summary>
    /// Section names by section ID.
    /// </summary>
    [JsonPropertyName("sectionNames")]
    public Dictionary<int, string>? SectionNames { get; set; }

    /// <summary>
    /// Section colors by section ID; null is no color.
    /// </summary>
    [JsonPropertyName("sectionColors")]
    public Dictionary<int, string?>? SectionColors { get; set; }

    /// <summary>
    /// Lyric documents by address.
    /// </summary>
    [JsonPropertyName("lyrics")]
    public Dictionary<string, SectionLyrics>? Lyrics { get; set; }

    /// <summary>
    /// Region spans by region ID.
    /// </summary>
    [JsonPropertyName("regionPositions")]
    public Dictionary<int, VelteVo.Reaper.Core.RegionSpan>? RegionPositions { get; set; }

    /// <summary>
    /// Region names by region ID.
    /// </summary>
    [JsonPropertyName("regionNames")]
    public Dictionary<int, string>? RegionNames { get; set; }

    /// <summary>
    /// The subtitle for this document's PDF setlist export: one line under
    /// the title. Null means never saved.
    /// </summary>
    [JsonPropertyName("setlistSubtitle")]
    public string? SetlistSubtitle { get; set; }

    /// <summary>
    /// Everything the setlist PDF export is set to, so a copy can be
    /// regenerated from the document alone. Null means never saved.
    /// </summary>
    [JsonPropertyName("setlistPDF")]
    public SetlistPdfSettings? SetlistPdf { get; set; }

    /// <summary>
    /// The show list window's last frame, so the show reopens where it was
    /// closed.
    /// </summary>
    [JsonPropertyName("windowFrame")]
    public WindowFrameRecord? WindowFrame { get; set; }

    /// <summary>
    /// The Queuing switch state; null when the show does not carry one.
    /// </summary>
    [JsonPropertyName("queuing")]
    public bool? Queuing { get; set; }

    /// <summary>
    /// The songs and note rows in playback order.
    /// </summary>
    [JsonPropertyName("songs")]
    public List<Song> Songs { get; set; } = [];
}
