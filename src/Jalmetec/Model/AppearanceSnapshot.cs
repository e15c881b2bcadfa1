using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelteVo.Jalmetec.Model;

/// <summary>A complete appearance snapshot that can be saved to and restored from a preset file.</summary>
public sealed class AppearanceSnapshot
{
    /// <summary>null = show / normal size (equivalent of scale 1), so old presets keep their behaviour.</summary>
    [JsonPropertyName("notesScale")]  public double? NotesScale { get; set; }
    /// <summary>
    /// Nullable, so a preset without the field reads back as null rather than an empty colour.
    /// </summary>
    [JsonPropertyName("notesColor")]  public string? NotesColor { get; set; }
    [JsonPropertyName("cueColor")]    public string? CueColor { get; set; }
    [JsonPropertyName("tagColor")]    public string? TagColor { get; set; }
    /// <summary>0..1 screen-width fraction of the song-length block; null = default. Only meaningful with <see cref="HideSongLength"/> off.</summary>
    [JsonPropertyName("lengthFrac")]  public double? LengthFrac { get; set; }
    /// <summary>
    /// Non-null with an initializer, so a preset that lacks the field reads back as "automatic"
    /// rather than null. Unlike the nullable fields, absent and default cannot be told apart here.
    /// </summary>
    [JsonPropertyName("globalColor")] public string GlobalColor { get; set; } = "automatic";
    [JsonPropertyName("titleColor")]  public string TitleColor { get; set; } = "automatic";
    /// <summary>null = show (default), so presets without this field keep the current behaviour. Independent of notesScale.</summary>
    [JsonPropertyName("hideSongLength")] public bool? HideSongLength { get; set; }
    /// <summary>
    /// Nullable, so a preset without the field can be told apart from one that set false.
    /// </summary>
    [JsonPropertyName("hideNote1")]   public bool? HideNote1 { get; set; }
    [JsonPropertyName("hideNote2")]   public bool? HideNote2 { get; set; }
    /// <summary>null = off (default), so older presets keep their behaviour.</summary>
    [JsonPropertyName("playbackVignette")] public bool? PlaybackVignette { get; set; }
    /// <summary>
    /// Missing from the file means the initializer value "standard" is kept, not null.
    /// </summary>
    [JsonPropertyName("selection")]   public string Selection { get; set; } = "standard";
    [JsonPropertyName("background")]  public string Background { get; set; } = "dark";
    /// <summary>
    /// Plain doubles with initializers, so a missing field reads back as 1.0 or 1.18 and never as
    /// 0.
    /// </summary>
    [JsonPropertyName("rowScale")]    public double RowScale { get; set; } = 1.0;
    /// <summary>
    /// The only non-1 default scale here; changing it changes how every preset lacking the field
    /// renders.
    /// </summary>
    [JsonPropertyName("selectedScale")] public double SelectedScale { get; set; } = 1.18;
    /// <summary>Column order left to right, as Column tokens. null or incomplete = default.</summary>
    [JsonPropertyName("columnOrder")] public List<string>? ColumnOrder { get; set; }
    /// <summary>Screen-width fractions of each column, by token. Null / missing = default.</summary>
    [JsonPropertyName("colFracs")]    public Dictionary<string, double>? ColFracs { get; set; }
    /// <summary>0..1 screen-width fraction of the title/marker column.</summary>
    [JsonPropertyName("titleFrac")]   public double TitleFrac { get; set; } = 0.5;
    /// <summary>0..1 screen-width fraction of the note-2 column.</summary>
    [JsonPropertyName("note2Frac")]   public double Note2Frac { get; set; } = 0.9;
    /// <summary>"M:SS" playback counter, or null for none.</summary>
    [JsonPropertyName("playbackTime")] public string? PlaybackTime { get; set; }
    /// <summary>null = off (default), so older presets keep their behaviour.</summary>
    [JsonPropertyName("showTimer")]   public bool? ShowTimer { get; set; }
    /// <summary>Which clock fields are shown: "current", "songEnd", "elapsed", "remaining", "sum".</summary>
    [JsonPropertyName("showTimerFields")] public List<string>? ShowTimerFields { get; set; }
    /// <summary>Display order of the clock fields; same tokens as <see cref="ShowTimerFields"/>.</summary>
    [JsonPropertyName("showTimerOrder")] public List<string>? ShowTimerOrder { get; set; }
    /// <summary>null = bottom (default), so presets without this field keep the current placement.</summary>
    [JsonPropertyName("showTimerAtTop")] public bool? ShowTimerAtTop { get; set; }
    /// <summary>0..1 fraction of the window height; null = default.</summary>
    [JsonPropertyName("showTimerHeight")] public double? ShowTimerHeight { get; set; }
    /// <summary>null = default colours.</summary>
    [JsonPropertyName("showTimerColors")] public string? ShowTimerColors { get; set; }
    /// <summary>null or false = HH:MM (default); true extends each clock field to hh:mm:ss.</summary>
    [JsonPropertyName("showTimerClockSeconds")] public bool? ShowTimerClockSeconds { get; set; }
    /// <summary>Ids of the hidden clock regions; null = none hidden (default), so older presets keep their behaviour.</summary>
    [JsonPropertyName("showTimerHidden")] public List<string>? ShowTimerHidden { get; set; }
    /// <summary>null = off (default), so older presets keep their behaviour.</summary>
    [JsonPropertyName("countIn")]     public bool? CountIn { get; set; }
    /// <summary>Number of count-in bars; null = default.</summary>
    [JsonPropertyName("countInBars")] public int? CountInBars { get; set; }
    /// <summary>null = off (default). The song's arrangement bar.</summary>
    [JsonPropertyName("arrangementBar")] public bool? ArrangementBar { get; set; }
    /// <summary>null = at bottom (default).</summary>
    [JsonPropertyName("arrangementBarAtTop")] public bool? ArrangementBarAtTop { get; set; }
    /// <summary>0..1 fraction of the window height; null = default.</summary>
    [JsonPropertyName("arrangementBarHeight")] public double? ArrangementBarHeight { get; set; }
    /// <summary>null = off (default). The current note1 as a large column on one side.</summary>
    [JsonPropertyName("lyricsBar")]  public bool? LyricsBar { get; set; }
    /// <summary>null or false = right (default); true puts it on the left.</summary>
    [JsonPropertyName("lyricsBarOnLeft")] public bool? LyricsBarOnLeft { get; set; }
    /// <summary>0..1 fraction of the window width; null = default.</summary>
    [JsonPropertyName("lyricsBarWidth")] public double? LyricsBarWidth { get; set; }
    /// <summary>Alignment of the note1 text in its column; null = default.</summary>
    [JsonPropertyName("lyricsAlign")] public string? LyricsAlign { get; set; }
    /// <summary>Relative size of the note1 text within the column; null = default.</summary>
    [JsonPropertyName("lyricsScale")] public double? LyricsScale { get; set; }
    /// <summary>null or false = the text flows on; true shrinks it so the whole note1 fits the column.</summary>
    [JsonPropertyName("lyricsFit")]   public bool? LyricsFit { get; set; }
    /// <summary>A custom host window frame; null keeps the built-in one, so existing presets are untouched.</summary>
    [JsonPropertyName("customWindow")] public WindowFrameBox? CustomWindow { get; set; }
    /// <summary>null = none. The background image.</summary>
    [JsonPropertyName("backgroundImage")] public BackgroundImage? BackgroundImage { get; set; }
    /// <summary>Hotkeys of this preset; null = none, so existing presets keep their behaviour.</summary>
    [JsonPropertyName("hotkeys")]     public HotkeySet? Hotkeys { get; set; }
}
