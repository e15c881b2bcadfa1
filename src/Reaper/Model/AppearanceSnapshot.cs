/*
 * Holds a flat JSON object of appearance settings and playback overrides that System.Text.Json
 * reads and writes under the camelCase key on each property. Most members are nullable, so an
 * absent key reads back as null and stays distinct from a set value. The look members from
 * GlobalColor to Note2Frac are not nullable and carry initializers instead, and those initializers
 * stand whenever their keys are missing. No logic runs here: the nested HotkeySet, WindowFrameBox
 * and BackgroundImage values go through their own types' serialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelteVo.Reaper.Model;

/// <summary>
/// Playback colour and timer overrides, plus a whole-window look
/// snapshot: column layout, the background look, notes-space and
/// vignette settings, interface colours, and the hotkeys.
/// </summary>
public sealed class AppearanceSnapshot
{
    /// <summary>
    /// Null means the snapshot carries no value for that setting, so a partial payload can set a
    /// few overrides and leave the rest untouched.
    /// </summary>
    [JsonPropertyName("notesScale")] public double? NotesScale { get; set; }
    [JsonPropertyName("notesColor")] public string? NotesColor { get; set; }
    [JsonPropertyName("cueColor")] public string? CueColor { get; set; }
    [JsonPropertyName("tagColor")] public string? TagColor { get; set; }
    [JsonPropertyName("lengthFrac")] public double? LengthFrac { get; set; }
    [JsonPropertyName("hideSongLength")] public bool? HideSongLength { get; set; }
    [JsonPropertyName("hideNote1")] public bool? HideNote1 { get; set; }
    [JsonPropertyName("hideNote2")] public bool? HideNote2 { get; set; }
    [JsonPropertyName("playbackVignette")] public bool? PlaybackVignette { get; set; }
    // Whole-window look. Mode/colour values are raw strings.
    [JsonPropertyName("columnOrder")] public List<string>? ColumnOrder { get; set; }
    /// <summary>
    /// Both the string keys and the double values are taken as read, with no range or key check
    /// here.
    /// </summary>
    [JsonPropertyName("colFracs")] public Dictionary<string, double>? ColFracs { get; set; }
    /// <summary>
    /// Each initializer is the value a snapshot ends up with when its key is absent; for example, a
    /// payload lacking "rowScale" yields RowScale 1.0.
    /// </summary>
    [JsonPropertyName("globalColor")] public string GlobalColor { get; set; } = "automatic";
    [JsonPropertyName("titleColor")] public string TitleColor { get; set; } = "automatic";
    [JsonPropertyName("selection")] public string Selection { get; set; } = "standard";
    [JsonPropertyName("background")] public string Background { get; set; } = "dark";
    [JsonPropertyName("rowScale")] public double RowScale { get; set; } = 1.0;
    [JsonPropertyName("selectedScale")] public double SelectedScale { get; set; } = 1.18;
    [JsonPropertyName("titleFrac")] public double TitleFrac { get; set; } = 0.50;
    [JsonPropertyName("note2Frac")] public double Note2Frac { get; set; } = 0.90;
    /// <summary>
    /// The timer, count-in, arrangement bar and lyrics bar groups below are all nullable, so any
    /// subset of their fields may be present.
    /// </summary>
    [JsonPropertyName("playbackTime")] public string? PlaybackTime { get; set; }
    [JsonPropertyName("showTimer")] public bool? ShowTimer { get; set; }
    [JsonPropertyName("showTimerFields")] public List<string>? ShowTimerFields { get; set; }
    [JsonPropertyName("showTimerOrder")] public List<string>? ShowTimerOrder { get; set; }
    [JsonPropertyName("showTimerAtTop")] public bool? ShowTimerAtTop { get; set; }
    [JsonPropertyName("showTimerHeight")] public double? ShowTimerHeight { get; set; }
    [JsonPropertyName("showTimerColors")] public string? ShowTimerColors { get; set; } // raw
    [JsonPropertyName("showTimerClockSeconds")] public bool? ShowTimerClockSeconds { get; set; }
    [JsonPropertyName("showTimerHidden")] public List<string>? ShowTimerHidden { get; set; }
    [JsonPropertyName("countIn")] public bool? CountIn { get; set; }
    [JsonPropertyName("countInBars")] public int? CountInBars { get; set; }
    [JsonPropertyName("arrangementBar")] public bool? ArrangementBar { get; set; }
    [JsonPropertyName("arrangementBarAtTop")] public bool? ArrangementBarAtTop { get; set; }
    [JsonPropertyName("arrangementBarHeight")] public double? ArrangementBarHeight { get; set; }
    [JsonPropertyName("lyricsBar")] public bool? LyricsBar { get; set; }
    [JsonPropertyName("lyricsBarOnLeft")] public bool? LyricsBarOnLeft { get; set; }
    [JsonPropertyName("lyricsBarWidth")] public double? LyricsBarWidth { get; set; }
    [JsonPropertyName("lyricsAlign")] public string? LyricsAlign { get; set; }
    [JsonPropertyName("lyricsScale")] public double? LyricsScale { get; set; }
    [JsonPropertyName("lyricsFit")] public bool? LyricsFit { get; set; }
    /// <summary>
    /// Each nested object stays null when its key is absent.
    /// </summary>
    [JsonPropertyName("hotkeys")] public HotkeySet? Hotkeys { get; set; }
    [JsonPropertyName("customWindow")] public WindowFrameBox? CustomWindow { get; set; }
    [JsonPropertyName("backgroundImage")] public BackgroundImage? BackgroundImage { get; set; }
}
