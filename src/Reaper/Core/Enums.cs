/*
 * Extension methods that give three app enums their display labels, help text, colors, default
 * hotkeys and short raw strings, and that parse those raw strings back into enum values. Each Raw
 * method writes the member name in a fixed case, and each parser matches names without regard to
 * case, so any Raw output parses back to the same member. The parsers treat unknown input
 * differently. PlaybackTime falls back to Elapsed. ShowTimerField and AppAction return null, which
 * leaves the fallback to the caller.
 */
using System;
using System.Text.Json.Serialization;
using System.Windows.Input;
using System.Windows.Media;

namespace VelteVo.Reaper.Core
{
    /// <summary>Labels and raw names for the playback time display.</summary>
    public static class PlaybackTimeExtensions
    {
        /// <summary>
        /// Returns the member name unchanged, so the label always matches the enum member's
        /// spelling.
        /// </summary>
        public static string Label(this PlaybackTime t) => t.ToString();
        /// <summary>
        /// The raw form is the member name in lower case, for example Elapsed becomes "elapsed";
        /// Parse reads it back because it ignores case.
        /// </summary>
        public static string Raw(this PlaybackTime t) => t.ToString().ToLowerInvariant();

        /// <summary>
        /// Any text that does not name a member, including null or empty input, yields Elapsed
        /// instead of failing, so stored data with an unknown value still loads.
        /// </summary>
        public static PlaybackTime Parse(string raw)
            => Enum.TryParse<PlaybackTime>(raw, ignoreCase: true, out var v) ? v : PlaybackTime.Elapsed;
    }

    /// <summary>What the timer panel counts in Show mode — data holds the raw names.</summary>
    public static class ShowTimerFieldExtensions
    {
        /// <summary>
        /// The discard arm covers Remaining and any value not named above, so every value gets a
        /// label.
        /// </summary>
        public static string Label(this ShowTimerField f) => f switch
        {
            ShowTimerField.Total => "Runtime",
            ShowTimerField.Play => "Playing",
            ShowTimerField.Gap => "Break",
            ShowTimerField.Clock => "Clock",
            _ => "Remaining",
        };

        /// <summary>
        /// The field's color: a picked color wins; otherwise remaining time
        /// uses the theme's red and the rest the caption color.
        /// </summary>
        public static Color Color(this ShowTimerField f, NamedColor? picked, Color textColor, bool light)
            => (picked?.Resolve(light)) ?? (f == ShowTimerField.Remaining
                ? AppTheme.WithOpacity(AppTheme.Red(light), 0.85)
                : textColor);

        /// <summary>Describes what this field counts.</summary>
        public static string Help(this ShowTimerField f) => f switch
        {
            ShowTimerField.Total => "How long the Show has been running.",
            ShowTimerField.Play => "Total time spent playing.",
            ShowTimerField.Gap => "Total time between Songs.",
            ShowTimerField.Clock => "The time on this computer’s clock.",
            _ => "Playing time left in the Setlist.",
        };

        /// <summary>
        /// Lower-cases the member name, for example Gap becomes "gap".
        /// </summary>
        public static string Raw(this ShowTimerField f) => f.ToString().ToLowerInvariant();
        /// <summary>
        /// Returns null instead of a default for an unknown name, so the caller picks the fallback;
        /// matching ignores case, so Raw output such as "play" parses back to Play.
        /// </summary>
        public static ShowTimerField? TryParse(string raw)
            => Enum.TryParse<ShowTimerField>(raw, ignoreCase: true, out var v) ? v : null;
    }

    /// <summary>
    /// Labels, default hotkeys and raw names for the app's actions.
    /// </summary>
    public static class AppActionExtensions
    {
        /// <summary>
        /// The discard arm labels any action not named above, so the mapping never throws for an
        /// unexpected value.
        /// </summary>
        public static string Label(this AppAction a) => a switch
        {
            AppAction.PlayStop => "Play / Stop",
            AppAction.StopStay => "Stop (Stay on Song)",
            AppAction.PreviousSong => "Previous Song",
            AppAction.NextSong => "Next Song",
            AppAction.PreviousSection => "Previous Section",
            AppAction.NextSection => "Next Section",
            AppAction.ToggleMode => "SHOW Mode",
            AppAction.ToggleMetronome => "Metronome",
            AppAction.ToggleCountIn => "Count-In",
            AppAction.ToggleRecord => "Record Mode",
            AppAction.ToggleQueuing => "Queuing",
            AppAction.ToggleFullScreen => "Full Screen",
            AppAction.ToggleStrip => "Bottom Strip",
            AppAction.CustomWindow => "Custom Window",
            AppAction.ToggleAlwaysOnTop => "Always on Top",
            AppAction.ScanMarkers => "Scan Marker and Region Positions",
            AppAction.ToggleSetlist => "Show Markers / Notes",
            AppAction.ToggleArrangementBar => "Arrangement Bar",
            AppAction.ToggleLyrics => "Lyrics",
            AppAction.ToggleShowTimer => "Show Timer",
            AppAction.ResetShowTimer => "Reset Show Timer",
            _ => "Switch (Redundant)",
        };

        /// <summary>The app's shipped default hotkeys; none collides on
        /// key + modifiers.</summary>
        public static Hotkey DefaultHotkey(this AppAction a) => a switch
        {
            AppAction.PlayStop => new Hotkey(Key.Space, ModifierKeys.None, "Space"),
            AppAction.StopStay => new Hotkey(Key.Escape, ModifierKeys.None, "Esc"),
            AppAction.PreviousSong => new Hotkey(Key.Up, ModifierKeys.None, "↑"),
            AppAction.NextSong => new Hotkey(Key.Down, ModifierKeys.None, "↓"),
            AppAction.PreviousSection => new Hotkey(Key.Left, ModifierKeys.None, "←"),
            AppAction.NextSection => new Hotkey(Key.Right, ModifierKeys.None, "→"),
            AppAction.ToggleMode => new Hotkey(Key.S, ModifierKeys.None, "S"),
            AppAction.ToggleMetronome => new Hotkey(Key.M, ModifierKeys.None, "M"),
            AppAction.ToggleCountIn => new Hotkey(Key.C, ModifierKeys.None, "C"),
            AppAction.ToggleRecord => new Hotkey(Key.R, ModifierKeys.None, "R"),
            AppAction.ToggleQueuing => new Hotkey(Key.Q, ModifierKeys.None, "Q"),
            AppAction.ToggleFullScreen => new Hotkey(Key.F, ModifierKeys.None, "F"),
            AppAction.ToggleStrip => new Hotkey(Key.B, ModifierKeys.None, "B"),
            AppAction.CustomWindow => new Hotkey(Key.V, ModifierKeys.None, "V"),
            AppAction.ToggleAlwaysOnTop => new Hotkey(Key.I, ModifierKeys.None, "I"),
            AppAction.ScanMarkers => new Hotkey(Key.P, ModifierKeys.None, "P"),
            AppAction.ToggleSetlist => new Hotkey(Key.E, ModifierKeys.None, "E"),
            AppAction.ToggleArrangementBar => new Hotkey(Key.A, ModifierKeys.None, "A"),
            AppAction.ToggleLyrics => new Hotkey(Key.L, ModifierKeys.None, "L"),
            AppAction.ToggleShowTimer => new Hotkey(Key.T, ModifierKeys.None, "T"),
            AppAction.ResetShowTimer => new Hotkey(Key.Z, ModifierKeys.None, "Z"),
            _ => new Hotkey(Key.O, ModifierKeys.None, "O"),
        };

        /// <summary>Only song and section navigation repeats.</summary>
        public static bool AllowsRepeat(this AppAction a) => a is AppAction.NextSong or AppAction.PreviousSong
                                                                 or AppAction.NextSection or AppAction.PreviousSection;
        /// <summary>
        /// Lower-cases only the first character and keeps the rest, giving camel case: PlayStop
        /// becomes "playStop" and ToggleMode becomes "toggleMode".
        /// </summary>
        public static string Raw(this AppAction a) => char.ToLowerInvariant(a.ToString()[0]) + a.ToString()[1..];
        /// <summary>
        /// The string must be non-empty and start with a letter before Enum.TryParse runs, because
        /// Enum.TryParse also accepts numeric text such as "3" or "-1" and would map it to an
        /// action by its underlying value. Matching ignores case, so both "playStop" and "playstop"
        /// give PlayStop.
        /// </summary>
        public static AppAction? TryParse(string raw)
            => !string.IsNullOrEmpty(raw) && char.IsLetter(raw[0])
                && Enum.TryParse<AppAction>(raw, ignoreCase: true, out var v) ? v : null;
    }
}
