/*
 * Keeps the app's appearance, timer-strip, lyrics, background-image and hotkey preferences in
 * memory. The constructor loads each one from the Defaults store, and every change is written
 * back. Simple values go through Observable's Set and are saved only when Set reports a change.
 * Lists and sets (column order, timer fields, their order, hidden fields, per-field colors) are
 * replaced or mutated, saved as sorted or ordered comma-joined strings, and announced with Raise
 * by hand. Hotkeys live in four collections that ApplyHotkeySet rebuilds and that are saved as one
 * JSON set. Snapshot and Apply move the whole appearance to and from an AppearanceSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core;

/// <summary>Appearance and playback preferences. Each property raises a change when its value differs and
/// writes the new value to Defaults.</summary>
public sealed class AppSettings : Observable
{
    /// <summary>
    /// Storage key names for the settings below. The constructor reads by these exact strings, so
    /// renaming one leaves a value saved under the old name unread.
    /// </summary>
    private static class Keys
    {
        public const string CueColor            = "settings.cueColor";
        public const string TitleColor          = "settings.titleColor";
        public const string NotesColor          = "settings.notesColor";
        public const string SelectionColor      = "settings.selectionColor";
        public const string TagColor            = "settings.tagColor";
        public const string Background          = "settings.background";
        public const string HideSongLength      = "settings.hideSongLength";
        public const string AlwaysOnTop         = "settings.alwaysOnTop";
        public const string HideNote1           = "settings.hideNote1";
        public const string HideNote2           = "settings.hideNote2";
        public const string PlaybackVignette    = "settings.playbackVignette";
        public const string ColumnOrder         = "settings.columnOrder";
        public const string PlaybackTime        = "settings.playbackTime";
        public const string ShowTimer           = "settings.showTimer";
        public const string ShowTimerFields     = "settings.showTimerFields";
        public const string ShowTimerOrder      = "settings.showTimerOrder";
        public const string ShowTimerAtTop      = "settings.showTimerAtTop";
        public const string ShowTimerColors     = "settings.showTimerColors";
        public const string ShowTimerClockSeconds = "settings.showTimerClockSeconds";
        public const string ShowTimerHidden     = "settings.showTimerHidden";
        public const string CountIn             = "settings.countIn";
        public const string CountInBars         = "settings.countInBars";
        public const string ArrangementBar      = "settings.arrangementBar";
        public const string ArrangementBarAtTop = "settings.arrangementBarAtTop";
        public const string LyricsBar           = "settings.lyricsBar";
        public const string LyricsBarOnLeft     = "settings.lyricsBarOnLeft";
        public const string LyricsAlign         = "settings.lyricsAlign";
        public const string LyricsScale         = "settings.lyricsScale";
        public const string LyricsFit           = "settings.lyricsFit";
        public const string BackgroundImageId   = "settings.backgroundImage.id";
        public const string BackgroundImageFit  = "settings.backgroundImage.fit";
        public const string BackgroundImageOpacity = "settings.backgroundImage.opacity";
        public const string BackgroundImageBlur = "settings.backgroundImage.blur";
        public const string BackgroundImageRowFill = "settings.backgroundImage.rowFill";
    }

    public AppSettings()
    {
        // Unlike notes and cue below, the title color is parsed even when nothing is stored, so
        // its first-run value is whatever NamedColorExtensions.Parse returns for a missing string.
        _songTitleColor = NamedColorExtensions.Parse(Defaults.String(Keys.TitleColor));
        // Notes and cue start at Amber when no value is stored, the same value ResetToDefaults
        // gives them.
        _notesColor = Defaults.String(Keys.NotesColor) is { } notes ? NamedColorExtensions.Parse(notes) : NamedColor.Amber;
        _cueColor = Defaults.String(Keys.CueColor) is { } cue ? NamedColorExtensions.Parse(cue) : NamedColor.Amber;
        _selectionColor = SelectionColorExtensions.Parse(Defaults.String(Keys.SelectionColor));
        _tagColor = TagColorExtensions.Parse(Defaults.String(Keys.TagColor));
        _background = BackgroundChoiceExtensions.Parse(Defaults.String(Keys.Background));
        _hideSongLength = Defaults.Bool(Keys.HideSongLength, false);
        _alwaysOnTop = Defaults.Bool(Keys.AlwaysOnTop, false);
        _hideNote1 = Defaults.Bool(Keys.HideNote1, false);
        _hideNote2 = Defaults.Bool(Keys.HideNote2, false);
        _playbackVignette = Defaults.Bool(Keys.PlaybackVignette, false);
        _columnOrder = ParseColumnOrder(Defaults.String(Keys.ColumnOrder));
        _playbackTime = PlaybackTimeExtensions.Parse(Defaults.String(Keys.PlaybackTime));
        _showTimer = Defaults.Bool(Keys.ShowTimer, false);
        // The stored order is passed as the list of known fields, so a field added after the field
        // set was saved starts switched on (see ParseShowTimerFields).
        _showTimerFields = ParseShowTimerFields(Defaults.String(Keys.ShowTimerFields), Defaults.String(Keys.ShowTimerOrder));
        _showTimerOrder = ParseShowTimerOrder(Defaults.String(Keys.ShowTimerOrder));
        _showTimerAtTop = Defaults.Bool(Keys.ShowTimerAtTop, false);
        _showTimerColors = ParseShowTimerColors(Defaults.String(Keys.ShowTimerColors));
        _showTimerClockSeconds = Defaults.Bool(Keys.ShowTimerClockSeconds, false);
        _showTimerHidden = ParseShowTimerHidden(Defaults.String(Keys.ShowTimerHidden));
        _countIn = Defaults.Bool(Keys.CountIn, false);
        // Only 2 survives. Any other stored number, for example 0 or 3, loads as 1, the same rule
        // the CountInBars setter applies.
        _countInBars = Defaults.Int(Keys.CountInBars, 1) == 2 ? 2 : 1;
        _arrangementBar = Defaults.Bool(Keys.ArrangementBar, true);
        _arrangementBarAtTop = Defaults.Bool(Keys.ArrangementBarAtTop, false);
        _lyricsBar = Defaults.Bool(Keys.LyricsBar, false);
        _lyricsBarOnLeft = Defaults.Bool(Keys.LyricsBarOnLeft, false);
        _lyricsAlign = Defaults.String(Keys.LyricsAlign) ?? "center";
        // A stored scale is clamped to 0.5..2, so a stored 3.0 loads as 2 and 0.1 loads as 0.5.
        _lyricsScale = Math.Clamp(ReadDoubleOrFallback(Keys.LyricsScale, 1), 0.5, 2);
        _lyricsFit = Defaults.Bool(Keys.LyricsFit, false);
        // A missing or unparsable id becomes null. It is handed to LoadStored together with the
        // styling values read from their own keys.
        Guid? storedImageId = Guid.TryParse(Defaults.String(Keys.BackgroundImageId), out var imageId) ? imageId : null;
        _backgroundImage = VelteVo.BackgroundImage.LoadStored(LoadBackgroundImageSettings(), storedImageId);
        // Decoded once here; afterwards SetBackgroundImage decodes again only when the image's Id
        // changes.
        BackgroundBitmap = _backgroundImage?.MakeBitmap();
        // Hotkeys are built from the user's stored set, or an empty set, topped up with factory
        // keys. ApplyHotkeySet then writes the result back through KeepHotkeys.
        ApplyHotkeySet(DefaultHotkeySet());
    }

    private NamedColor _songTitleColor;
    /// <summary>Saved to storage whenever it changes, so the choice outlives a relaunch.</summary>
    public NamedColor SongTitleColor { get => _songTitleColor;
        // Defaults is written only when Set reports that the value changed; enums are stored as
        // their Raw string. Every simple property below follows this pattern.
        set { if (Set(ref _songTitleColor, value, nameof(SongTitleColor))) Defaults.Set(Keys.TitleColor, value.Raw()); } }

    private NamedColor _cueColor;
    public NamedColor CueColor { get => _cueColor;
        set { if (Set(ref _cueColor, value, nameof(CueColor))) Defaults.Set(Keys.CueColor, value.Raw()); } }

    private NamedColor _notesColor;
    public NamedColor NotesColor { get => _notesColor;
        set { if (Set(ref _notesColor, value, nameof(NotesColor))) Defaults.Set(Keys.NotesColor, value.Raw()); } }

    private SelectionColor _selectionColor;
    public SelectionColor SelectionColor { get => _selectionColor;
        set { if (Set(ref _selectionColor, value, nameof(SelectionColor))) Defaults.Set(Keys.SelectionColor, value.Raw()); } }

    private TagColor _tagColor;
    public TagColor TagColor { get => _tagColor;
        set { if (Set(ref _tagColor, value, nameof(TagColor))) Defaults.Set(Keys.TagColor, value.Raw()); } }

    private BackgroundChoice _background;
    public BackgroundChoice Background { get => _background;
        set { if (Set(ref _background, value, nameof(Background))) Defaults.Set(Keys.Background, value.Raw()); } }

    private bool _hideSongLength;
    public bool HideSongLength { get => _hideSongLength;
        set { if (Set(ref _hideSongLength, value, nameof(HideSongLength))) Defaults.Set(Keys.HideSongLength, value); } }

    private bool _hideNote1;
    public bool HideNote1 { get => _hideNote1;
        set { if (Set(ref _hideNote1, value, nameof(HideNote1))) Defaults.Set(Keys.HideNote1, value); } }

    private bool _hideNote2;
    public bool HideNote2 { get => _hideNote2;
        set { if (Set(ref _hideNote2, value, nameof(HideNote2))) Defaults.Set(Keys.HideNote2, value); } }

    private bool _playbackVignette;
    public bool PlaybackVignette { get => _playbackVignette;
        set { if (Set(ref _playbackVignette, value, nameof(PlaybackVignette))) Defaults.Set(Keys.PlaybackVignette, value); } }

    private PlaybackTime _playbackTime;
    public PlaybackTime PlaybackTime { get => _playbackTime;
        set { if (Set(ref _playbackTime, value, nameof(PlaybackTime))) Defaults.Set(Keys.PlaybackTime, value.Raw()); } }

    private bool _alwaysOnTop;
    public bool AlwaysOnTop { get => _alwaysOnTop;
        set { if (Set(ref _alwaysOnTop, value, nameof(AlwaysOnTop))) Defaults.Set(Keys.AlwaysOnTop, value); } }

    // The song-table column order. It's managed as a list (drag moves an entry), so it doesn't use Set()'s
    // setter - SetColumnOrder stores it and raises the event itself.
    private List<SongColumn> _columnOrder = [];
    /// <summary>
    /// Read-only view. The order changes only through SetColumnOrder, which callers reach by way of
    /// MoveColumn, ResetToDefaults or ApplyInner.
    /// </summary>
    public IReadOnlyList<SongColumn> ColumnOrder => _columnOrder;

    // Stores the order and raises the change, unless nothing moved.
    private void SetColumnOrder(List<SongColumn> order)
    {
        // SequenceEqual compares position by position, so dropping a column back where it was
        // writes nothing and raises nothing.
        if (_columnOrder.SequenceEqual(order)) return;
        // The list is replaced rather than edited in place, so a reference obtained earlier from
        // ColumnOrder keeps showing the previous order.
        _columnOrder = order;
        Defaults.Set(Keys.ColumnOrder, string.Join(",", order.Select(c => c.Raw())));
        Raise(nameof(ColumnOrder));
    }

    /// <summary>Move <paramref name="column"/> just before <paramref name="target"/> (null drops it at the end).</summary>
    public void MoveColumn(SongColumn column, SongColumn? target)
    {
        // Dropping a column onto itself is a no-op.
        if (column == target) return;
        // The column is removed before the target is looked up, so the insert index refers to the
        // shortened list. With [A,B,C,D], moving D before B gives [A,B,C], where B is at index 1,
        // and then [A,D,B,C]. Moving A before C gives [B,A,C,D].
        var order = ColumnOrder.Where(c => c != column).ToList();
        // When the target is null, or missing from the list, the column goes to the end.
        if (target is { } t && order.IndexOf(t) is var i && i >= 0) order.Insert(i, column);
        else order.Add(column);
        SetColumnOrder(order);
    }

    /// <summary>Stored order parses here; anything unknown drops out, any column not stored goes
    /// on the end - so columns are never lost and a new one appears without resetting the user's order.</summary>
    public static List<SongColumn> ParseColumnOrder(string? raw)
    {
        // Empty entries and names that TryParse rejects are dropped, so the string "x,,y" with y
        // unknown keeps only x.
        var order = (raw ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(SongColumnExtensions.TryParse).Where(c => c.HasValue).Select(c => c!.Value).ToList();
        // Columns not yet in the list are appended in enum declaration order, which makes a null
        // or empty string give the full declaration order.
        foreach (var c in Enum.GetValues<SongColumn>()) if (!order.Contains(c)) order.Add(c);
        return order;
    }

    private bool _showTimer;
    public bool ShowTimer { get => _showTimer;
        set { if (Set(ref _showTimer, value, nameof(ShowTimer))) Defaults.Set(Keys.ShowTimer, value); } }

    /// <summary>
    /// Fields the user has switched on. The separate hidden set records fields taken off the strip,
    /// and a field is actually shown only when it is on and not hidden.
    /// </summary>
    private HashSet<ShowTimerField> _showTimerFields = [];

    public IReadOnlySet<ShowTimerField> ShowTimerFields => _showTimerFields;

    /// <summary>
    /// Display order along the strip. After parsing it contains every field, whether or not that
    /// field is on.
    /// </summary>
    private List<ShowTimerField> _showTimerOrder = [];

    public IReadOnlyList<ShowTimerField> ShowTimerOrder => _showTimerOrder;

    // Fields taken off the strip.
    private HashSet<ShowTimerField> _showTimerHidden = [];

    public IReadOnlySet<ShowTimerField> ShowTimerHidden => _showTimerHidden;

    /// <summary>
    /// Does nothing when CanHideShowTimerField refuses. Otherwise the field is added, saved and
    /// raised.
    /// </summary>
    public void HideShowTimerField(ShowTimerField field)
    {
        // The rule allows at most one fewer hidden field than there are fields. With five fields,
        // hiding is allowed while fewer than four are hidden, and LeavesOneOn must still find
        // another visible field.
        if (!CanHideShowTimerField(field)) return;
        _showTimerHidden.Add(field);
        SaveShowTimerHidden();
    }

    /// <summary>
    /// A field can come off the strip unless it's already off or hiding it would leave the strip empty.
    /// </summary>
    public bool CanHideShowTimerField(ShowTimerField field) =>
        !_showTimerHidden.Contains(field) && _showTimerHidden.Count < Enum.GetValues<ShowTimerField>().Length - 1 && LeavesOneOn(field);

    /// <summary>A field can always be switched on; switching it off must leave another one shown.</summary>
    public bool CanToggleShowTimerField(ShowTimerField field) =>
        !_showTimerFields.Contains(field) || LeavesOneOn(field);

    /// <summary>
    /// Remove returns false for a field that was not hidden, so nothing is saved or raised in that
    /// case.
    /// </summary>
    public void UnhideShowTimerField(ShowTimerField field)
    {
        if (!_showTimerHidden.Remove(field)) return;
        SaveShowTimerHidden();
    }

    /// <summary>
    /// True when some field other than `without` is switched on and not hidden. With {A,B} on and B
    /// hidden, LeavesOneOn(A) is false, so A can be neither hidden nor toggled off.
    /// </summary>
    private bool LeavesOneOn(ShowTimerField without) => _showTimerFields.Any(f => f != without && !_showTimerHidden.Contains(f));

    private void SaveShowTimerHidden()
    {
        // Sorted ordinally so the same set always produces the same string, whatever order the
        // HashSet enumerates in.
        Defaults.Set(Keys.ShowTimerHidden, string.Join(",",
            _showTimerHidden.Select(f => f.Raw()).OrderBy(s => s, StringComparer.Ordinal)));
        Raise(nameof(ShowTimerHidden));
    }

    /// <summary>
    /// Empty and unknown entries are dropped and repeats collapse into the set. A null or empty
    /// string gives an empty set, meaning nothing is hidden.
    /// </summary>
    private static HashSet<ShowTimerField> ParseShowTimerHidden(string? raw) =>
        (raw ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(ShowTimerFieldExtensions.TryParse).Where(f => f.HasValue).Select(f => f!.Value).ToHashSet();

    private bool _countIn;
    public bool CountIn { get => _countIn;
        set { if (Set(ref _countIn, value, nameof(CountIn))) Defaults.Set(Keys.CountIn, value); } }

    /// <summary>One or two bars of count; any other value counts as one.</summary>
    private int _countInBars = 1;
    public int CountInBars { get => _countInBars;
        // The value is normalised before Set, so setting 5 becomes 1. If the current value is
        // already 1, Set sees no change and nothing is written. The normalised field is what gets
        // stored.
        set { if (Set(ref _countInBars, value == 2 ? 2 : 1, nameof(CountInBars))) Defaults.Set(Keys.CountInBars, _countInBars); } }

    private bool _showTimerAtTop;
    public bool ShowTimerAtTop { get => _showTimerAtTop;
        set { if (Set(ref _showTimerAtTop, value, nameof(ShowTimerAtTop))) Defaults.Set(Keys.ShowTimerAtTop, value); } }

    /// <summary>
    /// These height and width keys have no property here. This class reads them only in Snapshot,
    /// falling back to the constants, and writes them in ApplyInner.
    /// </summary>
    public const string ShowTimerHeightKey = "showTimerHeight";
    public const double DefaultShowTimerHeight = 66;

    public const string ArrangementBarHeightKey = "arrangementBarHeight";
    public const double DefaultArrangementBarHeight = 46;

    public const string LyricsBarWidthKey = "lyricsBarWidth";
    public const double DefaultLyricsBarWidth = 280;

    private bool _arrangementBar;
    public bool ArrangementBar { get => _arrangementBar;
        set { if (Set(ref _arrangementBar, value, nameof(ArrangementBar))) Defaults.Set(Keys.ArrangementBar, value); } }

    private bool _arrangementBarAtTop;
    public bool ArrangementBarAtTop { get => _arrangementBarAtTop;
        set { if (Set(ref _arrangementBarAtTop, value, nameof(ArrangementBarAtTop))) Defaults.Set(Keys.ArrangementBarAtTop, value); } }

    private bool _lyricsBar;
    public bool LyricsBar { get => _lyricsBar;
        set { if (Set(ref _lyricsBar, value, nameof(LyricsBar))) Defaults.Set(Keys.LyricsBar, value); } }

    private bool _lyricsBarOnLeft;
    public bool LyricsBarOnLeft { get => _lyricsBarOnLeft;
        set { if (Set(ref _lyricsBarOnLeft, value, nameof(LyricsBarOnLeft))) Defaults.Set(Keys.LyricsBarOnLeft, value); } }

    private string _lyricsAlign = "center";
    public string LyricsAlign { get => _lyricsAlign;
        // Any string is accepted; "center" is the value used when nothing is stored or supplied.
        set { if (Set(ref _lyricsAlign, value, nameof(LyricsAlign))) Defaults.Set(Keys.LyricsAlign, value); } }

    private double _lyricsScale = 1;
    public double LyricsScale { get => _lyricsScale;
        // The setter stores the value as given; the 0.5..2 range is applied only in the
        // constructor's load and in ApplyInner.
        set { if (Set(ref _lyricsScale, value, nameof(LyricsScale))) Defaults.Set(Keys.LyricsScale, value); } }

    private bool _lyricsFit;
    public bool LyricsFit { get => _lyricsFit;
        set { if (Set(ref _lyricsFit, value, nameof(LyricsFit))) Defaults.Set(Keys.LyricsFit, value); } }

    /// <summary>
    /// The backing field is declared further down, next to MoveShowTimerField.
    /// </summary>
    public bool ShowTimerClockSeconds { get => _showTimerClockSeconds;
        set { if (Set(ref _showTimerClockSeconds, value, nameof(ShowTimerClockSeconds))) Defaults.Set(Keys.ShowTimerClockSeconds, value); } }

    /// <summary>
    /// Holds entries only for fields with their own color. A field without an entry uses Automatic,
    /// because both SetShowTimerColor and ParseShowTimerColors drop that value.
    /// </summary>
    private Dictionary<ShowTimerField, NamedColor> _showTimerColors = [];

    public IReadOnlyDictionary<ShowTimerField, NamedColor> ShowTimerColors => _showTimerColors;

    /// <summary>
    /// A field's own color. Automatic clears the field's entry.
    /// </summary>
    public void SetShowTimerColor(ShowTimerField field, NamedColor color)
    {
        // Choosing Automatic removes the entry, so the dictionary never holds Automatic.
        if (color == NamedColor.Automatic) _showTimerColors.Remove(field);
        else _showTimerColors[field] = color;
        // Written and raised on every call, even when the color was already set.
        Defaults.Set(Keys.ShowTimerColors, ShowTimerColorsString(_showTimerColors));
        Raise(nameof(ShowTimerColors));
    }

    /// <summary>
    /// Each entry becomes "field:color", and the pairs are sorted ordinally so equal dictionaries
    /// always serialise to the same string.
    /// </summary>
    public static string ShowTimerColorsString(IReadOnlyDictionary<ShowTimerField, NamedColor> colors) =>
        string.Join(",", colors.Select(p => p.Key.Raw() + ":" + p.Value.Raw()).OrderBy(s => s, StringComparer.Ordinal));

    public static Dictionary<ShowTimerField, NamedColor> ParseShowTimerColors(string? raw)
    {
        var colors = new Dictionary<ShowTimerField, NamedColor>();
        foreach (var part in (raw ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // A part that does not split into exactly two pieces, or whose field name is unknown,
            // is skipped. A later part for the same field overwrites an earlier one.
            var kv = part.Split(':');
            if (kv.Length != 2 || ShowTimerFieldExtensions.TryParse(kv[0]) is not {} field) continue;
            var color = NamedColorExtensions.Parse(kv[1]);
            // Automatic results are left out, so a parsed dictionary matches what
            // SetShowTimerColor would have built.
            if (color != NamedColor.Automatic) colors[field] = color;
        }
        return colors;
    }

    private bool _showTimerClockSeconds;

    /// <summary>Where a field sits along the strip.</summary>
    public void MoveShowTimerField(ShowTimerField field, int index)
    {
        // A field not in the order list is ignored, although the parse step always puts every
        // field in.
        var from = _showTimerOrder.IndexOf(field);
        if (from < 0) return;
        var order = _showTimerOrder.ToList();
        order.RemoveAt(from);
        // The index counts positions in the list without the moved field and is clamped to
        // 0..Count. With [A,B,C,D], moving A to 2 gives [B,C,D] and then [B,C,A,D]. An index of 99
        // clamps to 3, which puts A at the end.
        order.Insert(Math.Clamp(index, 0, order.Count), field);
        // If nothing moved, nothing is written or raised.
        if (order.SequenceEqual(_showTimerOrder)) return;
        SetShowTimerOrder(order);
    }

    /// <summary>
    /// Replaces, saves and raises with no equality check, so callers check for a change first when
    /// they need to.
    /// </summary>
    private void SetShowTimerOrder(List<ShowTimerField> order)
    {
        _showTimerOrder = order;
        Defaults.Set(Keys.ShowTimerOrder, string.Join(",", order.Select(f => f.Raw())));
        Raise(nameof(ShowTimerOrder));
    }

    public static List<ShowTimerField> ParseShowTimerOrder(string? raw)
    {
        // Follows the same rules as ParseColumnOrder: unknown names drop out and missing fields
        // are appended in declaration order.
        var order = (raw ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(ShowTimerFieldExtensions.TryParse).Where(f => f.HasValue).Select(f => f!.Value).ToList();
        foreach (var f in Enum.GetValues<ShowTimerField>()) if (!order.Contains(f)) order.Add(f);
        return order;
    }

    public void ToggleShowTimerField(ShowTimerField field)
    {
        // Switching a field on is always allowed. Switching it off is refused when no other
        // visible field would remain, and in that case nothing is saved.
        if (_showTimerFields.Contains(field))
        {
            if (!CanToggleShowTimerField(field)) return;
            _showTimerFields.Remove(field);
        }
        else _showTimerFields.Add(field);
        SaveShowTimerFields();
    }

    /// <summary>
    /// One button walks the clock through its states: on without seconds, on with seconds, then off
    /// (unless that would leave nothing shown).
    /// </summary>
    public void CycleShowTimerClock()
    {
        // Off goes to on without seconds. The seconds flag is cleared through its setter, so it is
        // saved on its own before the field set is saved.
        if (!_showTimerFields.Contains(ShowTimerField.Clock))
        {
            ShowTimerClockSeconds = false;
            _showTimerFields.Add(ShowTimerField.Clock);
            SaveShowTimerFields();
            return;
        }
        // On without seconds goes to on with seconds; the field set itself does not change.
        if (!ShowTimerClockSeconds) { ShowTimerClockSeconds = true; return; }
        ShowTimerClockSeconds = false;
        // On with seconds loses the seconds. When the clock is the only visible field it stays on,
        // so the next press turns seconds on again and the cycle runs between those two states.
        if (!LeavesOneOn(ShowTimerField.Clock)) return;
        _showTimerFields.Remove(ShowTimerField.Clock);
        SaveShowTimerFields();
    }

    /// <summary>
    /// Sorted ordinally, like the hidden set, so the stored string is stable.
    /// </summary>
    private void SaveShowTimerFields()
    {
        Defaults.Set(Keys.ShowTimerFields, string.Join(",",
            _showTimerFields.Select(f => f.Raw()).OrderBy(s => s, StringComparer.Ordinal)));
        Raise(nameof(ShowTimerFields));
    }

    public static HashSet<ShowTimerField> ParseShowTimerFields(string? raw, string? knownFrom)
    {
        var parsed = (raw ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(ShowTimerFieldExtensions.TryParse).Where(f => f.HasValue).Select(f => f!.Value).ToHashSet();
        // When no field can be parsed, every field is switched on. This covers first run and
        // unreadable data.
        if (parsed.Count == 0)
        {
            var all = new HashSet<ShowTimerField>();
            foreach (var f in Enum.GetValues<ShowTimerField>()) all.Add(f);
            return all;
        }
        // A field missing from the known list is newer than the stored choice, so it starts on.
        var known = (knownFrom ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(ShowTimerFieldExtensions.TryParse).Where(f => f.HasValue).Select(f => f!.Value).ToHashSet();
        // With fields "a" stored, the order "a,b" stored, and the enum now holding a, b and c: c
        // is new and comes on, while b was known and stays off. With no stored order every field
        // counts as new, so all of them come on.
        foreach (var f in Enum.GetValues<ShowTimerField>()) if (!known.Contains(f)) parsed.Add(f);
        return parsed;
    }

    private BackgroundImage? _backgroundImage;
    public BackgroundImage? BackgroundImage => _backgroundImage;

    /// <summary>The stored image decoded once, rather than once per window that wants to paint it.</summary>
    public BitmapSource? BackgroundBitmap { get; private set; }

    public void SetBackgroundImage(BackgroundImage? image)
    {
        // Compares Ids with null allowed, so null to null is no change, while null to an image (or
        // the reverse) is a change.
        var changedImage = image?.Id != _backgroundImage?.Id;
        // The object is stored even when the Id matches, so a same-Id image brings its own
        // Settings with it.
        _backgroundImage = image;
        // Only a different image needs decoding and storing; the other settings just restyle it.
        if (changedImage)
        {
            BackgroundBitmap = image?.MakeBitmap();
            // Receives null when the image is cleared.
            VelteVo.BackgroundImage.WriteStored(image);
        }
        // Settings are saved on every call. For a null image this only removes the id key.
        SaveBackgroundImageSettings();
        Raise(nameof(BackgroundImage));
    }

    /// <summary>Restyles the shown background without decoding it again.</summary>
    public void SetBackgroundImageSettings(BackgroundImageSettings s)
    {
        // With no image the call is ignored and the settings are not stored.
        if (_backgroundImage is null) return;
        // Edits the held object in place. Snapshot hands out a Copy, so snapshots already taken
        // are not affected.
        _backgroundImage.Settings = s;
        SaveBackgroundImageSettings();
        Raise(nameof(BackgroundImage));
    }

    private void SaveBackgroundImageSettings()
    {
        // Clearing removes only the id. The fit, opacity, blur and row-fill keys stay and are read
        // back by LoadBackgroundImageSettings the next time.
        if (_backgroundImage is null)
        {
            Defaults.Remove(Keys.BackgroundImageId);
            return;
        }
        Defaults.Set(Keys.BackgroundImageId, _backgroundImage.Id.ToString("D"));
        // Fit is saved as its lower-case enum name; loading parses it ignoring case.
        Defaults.Set(Keys.BackgroundImageFit, _backgroundImage.Settings.Fit.ToString().ToLowerInvariant());
        Defaults.Set(Keys.BackgroundImageOpacity, _backgroundImage.Settings.Opacity);
        Defaults.Set(Keys.BackgroundImageBlur, _backgroundImage.Settings.Blur);
        Defaults.Set(Keys.BackgroundImageRowFill, _backgroundImage.Settings.RowFill);
    }

    private static BackgroundImageSettings LoadBackgroundImageSettings()
    {
        var s = new BackgroundImageSettings();
        // A missing or unknown fit keeps the default from BackgroundImageSettings. Each number
        // below is read only when its key exists, so an absent key also keeps that default.
        if (Enum.TryParse<BackgroundFit>(Defaults.String(Keys.BackgroundImageFit), true, out var fit))
            s.Fit = fit;
        if (Defaults.Has(Keys.BackgroundImageOpacity)) s.Opacity = Defaults.Double(Keys.BackgroundImageOpacity, s.Opacity);
        if (Defaults.Has(Keys.BackgroundImageBlur)) s.Blur = Defaults.Double(Keys.BackgroundImageBlur, s.Blur);
        if (Defaults.Has(Keys.BackgroundImageRowFill)) s.RowFill = Defaults.Double(Keys.BackgroundImageRowFill, s.RowFill);
        return s;
    }

    /// <summary>
    /// Passed to every Resolve call below and to AppTheme. When Resolve returns null, the color
    /// falls back to DefaultInk.
    /// </summary>
    public bool IsLightBackground => Background.IsLight();

    /// <summary>The window's foreground - the theme's ink.</summary>
    public Color TextColor => DefaultInk;

    /// <summary>The theme's ink for the current background.</summary>
    public Color DefaultInk => AppTheme.DefaultInk(IsLightBackground);

    /// <summary>The title's color, falling back to the theme's ink.</summary>
    public Color TitleColor => SongTitleColor.Resolve(IsLightBackground) ?? DefaultInk;

    /// <summary>The notes' color, falling back to the theme's ink.</summary>
    public Color NoteInk => NotesColor.Resolve(IsLightBackground) ?? DefaultInk;

    /// <summary>The cues' color, falling back to the theme's ink.</summary>
    public Color CueInk => CueColor.Resolve(IsLightBackground) ?? DefaultInk;

    /// <summary>
    /// True only while ApplyHotkeySet empties and refills the collections; KeepHotkeys writes
    /// nothing while it is set.
    /// </summary>
    private bool _placingHotkeys;

    private void KeepHotkeys()
    {
        // Serialises the entire current set as JSON under one key on every change.
        if (!_placingHotkeys) Defaults.Set(HotkeyDefaultsKey, CurrentHotkeySet().ToJson());
    }

    /// <summary>
    /// When Parse returns null the property is null. Otherwise the stored set receives the same
    /// upgrade steps ApplyHotkeySet applies, except for WithFactoryKeys. The JSON is read and
    /// parsed again each time the property is used.
    /// </summary>
    public const string HotkeyDefaultsKey = "veltevo.hotkeyDefaults.v1";
    /// <summary>The user's saved set, brought up to date the same way an applied set is.</summary>
    public static HotkeySet? StoredHotkeyDefaults =>
        HotkeySet.Parse(Defaults.String(HotkeyDefaultsKey))?.WithMetronomeKey().WithNewKeyDefaults().WithLyricsKey(FactoryKey).WithShowScanTopKeys(FactoryKey);

    /// <summary>An action's factory hotkey, or null for an unknown action.</summary>
    private static HotkeyRecord? FactoryKey(string raw) =>
        AppActionExtensions.TryParse(raw) is { } action ? HotkeyRecord.From(action.DefaultHotkey()) : null;

    /// <summary>
    /// The raw names of every AppAction, which WithFactoryKeys uses to fill in actions the set
    /// lacks.
    /// </summary>
    private static IEnumerable<string> AllActions => Enum.GetValues<AppAction>().Select(a => a.Raw());

    public HotkeySet DefaultHotkeySet()
    {
        // Starts from the user's stored set when there is one, otherwise an empty set. KeyDefaults
        // is given the same value CurrentHotkeySet writes.
        var factory = (StoredHotkeyDefaults ?? new()).WithFactoryKeys(AllActions, FactoryKey);
        factory.KeyDefaults = 4;
        return factory;
    }

    /// <summary>
    /// Builds a set from the four live collections. Actions without an override are absent from
    /// Hotkeys.
    /// </summary>
    public HotkeySet CurrentHotkeySet() => new()
    {
        Hotkeys = _hotkeys.ToDictionary(p => p.Key.Raw(), p => HotkeyRecord.From(p.Value)),
        Hotkeys2 = _hotkeys2.ToDictionary(p => p.Key.Raw(), p => HotkeyRecord.From(p.Value)),
        Disabled = [.. _disabled.Select(a => a.Raw())],
        Midi = _midiTriggers.ToDictionary(p => p.Key.Raw(), p => MidiRecord.From(p.Value)),
        KeyDefaults = 4
    };

    public void ApplyHotkeySet(HotkeySet set)
    {
        // Every incoming set gets the same chain of additions, whether it comes from storage or
        // from elsewhere.
        set = set.WithMetronomeKey().WithNewKeyDefaults().WithLyricsKey(FactoryKey).WithShowScanTopKeys(FactoryKey).WithFactoryKeys(AllActions, FactoryKey);

        _placingHotkeys = true;
        // New empty collections replace the old ones, so anything the set does not mention is
        // dropped rather than kept.
        _hotkeys = [];
        _hotkeys2 = [];
        _disabled = [];
        _midiTriggers = [];
        // An entry is skipped when its action name fails TryParse or its record yields no Hotkey.
        // The same applies to the secondary, disabled and MIDI lists.
        foreach (var (actionString, record) in set.Hotkeys)
            if (AppActionExtensions.TryParse(actionString) is { } action && record.ToHotkey() is { } hk) _hotkeys[action] = hk;
        foreach (var (actionString, record) in set.Hotkeys2)
            if (AppActionExtensions.TryParse(actionString) is { } action && record.ToHotkey() is { } hk) _hotkeys2[action] = hk;
        foreach (var actionString in set.Disabled)
            if (AppActionExtensions.TryParse(actionString) is { } action) _disabled.Add(action);
        foreach (var (actionString, record) in set.Midi)
            if (AppActionExtensions.TryParse(actionString) is { } action && record.ToTrigger() is { } trigger) _midiTriggers[action] = trigger;
        // The flag is cleared before KeepHotkeys so the applied set is actually stored.
        _placingHotkeys = false;
        KeepHotkeys();
        // Raises the method names so anything keyed on those names refreshes all hotkey lookups at
        // once.
        Raise(nameof(Hotkey)); Raise(nameof(SecondaryHotkey)); Raise(nameof(IsHotkeyEnabled)); Raise(nameof(MidiTriggerFor));
    }

    /// <summary>
    /// Removes only the stored set; the hotkeys in memory stay as they are until the next
    /// ApplyHotkeySet.
    /// </summary>
    public static void ClearStoredHotkeyDefaults() => Defaults.Remove(HotkeyDefaultsKey);

    /// <summary>Null when the action's hotkey is switched off.</summary>
    public Hotkey? Hotkey(AppAction action) => _disabled.Contains(action) ? null : DisplayHotkey(action);

    /// <summary>
    /// Looks in the user's overrides first, then the stored set's primary record, then the action's
    /// factory key. It never returns null and ignores whether the action is disabled.
    /// </summary>
    public Hotkey DisplayHotkey(AppAction action)
    {
        if (_hotkeys.TryGetValue(action, out var hk)) return hk;
        if (StoredHotkeyDefaults?.Hotkeys.TryGetValue(action.Raw(), out var record) == true && record.ToHotkey() is { } stored) return stored;
        return action.DefaultHotkey();
    }

    /// <summary>
    /// Secondary keys have no fallback: no entry means no secondary key.
    /// </summary>
    public Hotkey? SecondaryHotkey(AppAction action) => _hotkeys2.TryGetValue(action, out var hk) ? hk : null;
    public bool IsHotkeyEnabled(AppAction action) => !_disabled.Contains(action);

    /// <summary>
    /// A disabled action matches nothing. An enabled one matches on its displayed primary key or on
    /// its secondary key.
    /// </summary>
    public bool KeyboardMatches(AppAction action, Key key, ModifierKeys modifiers) =>
        IsHotkeyEnabled(action) && (DisplayHotkey(action).Matches(key, modifiers) ||
                                    _hotkeys2.TryGetValue(action, out var second) && second.Matches(key, modifiers));

    /// <summary>
    /// Only secondary keys count here, and only for enabled actions.
    /// </summary>
    public bool BackgroundMatches(AppAction action, Key key, ModifierKeys modifiers) =>
        IsHotkeyEnabled(action) && _hotkeys2.TryGetValue(action, out var second) && second.Matches(key, modifiers);
    /// <summary>
    /// True when at least one action has a secondary key and is enabled.
    /// </summary>
    public bool HasBackgroundHotkeys => _hotkeys2.Keys.Any(IsHotkeyEnabled);

    /// <summary>
    /// Writes the whole set to storage and raises on every call.
    /// </summary>
    public void SetHotkey(Hotkey hk, AppAction action) { _hotkeys[action] = hk; KeepHotkeys(); Raise(nameof(Hotkey)); }
    public void SetSecondaryHotkey(Hotkey? hk, AppAction action)
    {
        // Null removes the secondary key.
        if (hk.HasValue) _hotkeys2[action] = hk.Value; else _hotkeys2.Remove(action);
        KeepHotkeys(); Raise(nameof(SecondaryHotkey));
    }
    /// <summary>
    /// Enabling removes the action from the disabled set and disabling adds it; both save and
    /// raise.
    /// </summary>
    public void SetHotkeyEnabled(bool on, AppAction action) { if (on) _disabled.Remove(action); else _disabled.Add(action); KeepHotkeys(); Raise(nameof(IsHotkeyEnabled)); }
    /// <summary>
    /// For each action this leaves the factory primary stored as an explicit override, no secondary
    /// key, the action enabled and no MIDI trigger. Each of the four calls saves the full set, so
    /// storage is written four times per action.
    /// </summary>
    public void ResetAppHotkeys() { foreach (var action in Enum.GetValues<AppAction>()) { SetHotkey(action.DefaultHotkey(), action); SetSecondaryHotkey(null, action); SetHotkeyEnabled(true, action); SetMidiTrigger(null, action); } }

    /// <summary>
    /// User primary keys. An action missing here falls back through DisplayHotkey.
    /// </summary>
    private Dictionary<AppAction, Hotkey> _hotkeys = [];
    /// <summary>
    /// Secondary keys, which the background and keyboard matchers use.
    /// </summary>
    private Dictionary<AppAction, Hotkey> _hotkeys2 = [];
    /// <summary>
    /// Actions whose keys are switched off.
    /// </summary>
    private HashSet<AppAction> _disabled = [];
    /// <summary>
    /// MIDI trigger per action; the reverse lookup is done by ActionForMidi.
    /// </summary>
    private Dictionary<AppAction, MidiTrigger> _midiTriggers = [];

    public MidiTrigger? MidiTriggerFor(AppAction action) =>
        _midiTriggers.TryGetValue(action, out var trigger) ? trigger : null;

    public void SetMidiTrigger(MidiTrigger? trigger, AppAction action)
    {
        // Null removes the mapping.
        if (trigger is { } t) _midiTriggers[action] = t; else _midiTriggers.Remove(action);
        KeepHotkeys();
        Raise(nameof(MidiTriggerFor));
    }

    /// <summary>The action a MIDI trigger is mapped to, if any.</summary>
    public AppAction? ActionForMidi(MidiTrigger trigger)
    {
        // A linear scan. If two actions share a trigger, the first one the loop reaches wins.
        foreach (var (action, t) in _midiTriggers)
            if (t.Equals(trigger)) return action;
        return null;
    }

    /// <summary>Every setting back to the way a fresh install starts. Hotkeys are left alone.</summary>
    public void ResetToDefaults()
    {
        // Each property setter writes only on change. The collections below are replaced and then
        // saved and raised explicitly.
        SongTitleColor = NamedColor.Automatic;
        CueColor = NamedColor.Amber;
        NotesColor = NamedColor.Amber;
        SelectionColor = Core.SelectionColor.Standard;
        TagColor = Core.TagColor.Red;
        Background = BackgroundChoice.Dark;
        HideSongLength = false;
        HideNote1 = false;
        HideNote2 = false;
        PlaybackVignette = false;
        PlaybackTime = PlaybackTime.Elapsed;

        // Enum declaration order, the same order ParseColumnOrder produces from an empty string.
        SetColumnOrder([.. Enum.GetValues<SongColumn>()]);

        ShowTimer = false;
        // All fields on, in declaration order, with none hidden further down.
        _showTimerFields = [.. Enum.GetValues<ShowTimerField>()];
        SaveShowTimerFields();
        SetShowTimerOrder([.. Enum.GetValues<ShowTimerField>()]);
        ShowTimerAtTop = false;
        ArrangementBar = true;
        ArrangementBarAtTop = false;
        LyricsBar = false;
        LyricsBarOnLeft = false;
        LyricsAlign = "center";
        LyricsScale = 1;
        LyricsFit = false;
        ShowTimerClockSeconds = false;
        _showTimerHidden = [];
        SaveShowTimerHidden();
        CountIn = false;
        CountInBars = 1;

        // Stored as an empty string, which ParseShowTimerColors reads back as no colors.
        _showTimerColors = [];
        Defaults.Set(Keys.ShowTimerColors, string.Empty);
        Raise(nameof(ShowTimerColors));

        // Clears the image and its id. The stored styling keys remain, as
        // SaveBackgroundImageSettings leaves them.
        SetBackgroundImage(null);
    }

    // The window's size and place - carried in a show only when saving the custom window is switched on
    // and a custom size is stored.
    public static WindowFrameBox? CustomWindowFrameForShow() =>
        Defaults.Bool("saveCustomWindow", false) && Defaults.Has("customWinW")
            ? new WindowFrameBox { X = Defaults.Double("customWinX"), Y = Defaults.Double("customWinY"),
                                   Width = Defaults.Double("customWinW"), Height = Defaults.Double("customWinH") }
            : null;

    public static void ApplyCustomWindowFromShow(WindowFrameBox? box)
    {
        // A null box leaves the stored window untouched. The "saveCustomWindow" switch is never
        // changed here.
        if (box is null) return;
        Defaults.Set("customWinX", box.X);
        Defaults.Set("customWinY", box.Y);
        Defaults.Set("customWinW", box.Width);
        Defaults.Set("customWinH", box.Height);
    }

    /// <summary>
    /// GlobalColor is always Automatic and Hotkeys is always null, so a snapshot never carries
    /// hotkeys. Layout numbers are read with their fallbacks. Field lists are sorted for stable
    /// output, an empty hidden set becomes null, and the background image is copied.
    /// </summary>
    public AppearanceSnapshot Snapshot() => new AppearanceSnapshot
    {
        GlobalColor = NamedColor.Automatic.Raw(), CueColor = CueColor.Raw(), TitleColor = SongTitleColor.Raw(),
        Selection = SelectionColor.Raw(), Background = Background.Raw(),
        RowScale = ReadDoubleOrFallback("rowScale", 1.43), SelectedScale = ReadDoubleOrFallback("selectedScale", 1.0),
        TitleFrac = ReadDoubleOrFallback("titleFrac", 0.50), Note2Frac = ReadDoubleOrFallback("note2Frac", 0.90),
        NotesScale = ReadDoubleOrFallback("notesScale", 1.325), NotesColor = NotesColor.Raw(), TagColor = TagColor.Raw(),
        LengthFrac = ReadDoubleOrFallback("lengthFrac", 0.62),
        HideSongLength = HideSongLength, HideNote1 = HideNote1, HideNote2 = HideNote2,
        PlaybackVignette = PlaybackVignette,
        ColumnOrder = [.. _columnOrder.Select(c => c.Raw())],
        ColFracs = Enum.GetValues<SongColumn>().ToDictionary(c => c.Raw(), c => ReadDoubleOrFallback($"colFrac.{c.Raw()}", c.DefaultFraction())),
        PlaybackTime = PlaybackTime.Raw(),
        ShowTimer = ShowTimer, ShowTimerFields = [.. _showTimerFields.Select(f => f.Raw()).OrderBy(s => s, StringComparer.Ordinal)],
        ShowTimerOrder = [.. _showTimerOrder.Select(f => f.Raw())],
        ShowTimerAtTop = ShowTimerAtTop, ShowTimerHeight = ReadDoubleOrFallback(ShowTimerHeightKey, DefaultShowTimerHeight), ShowTimerColors = ShowTimerColorsString(_showTimerColors),
        ShowTimerClockSeconds = ShowTimerClockSeconds,
        ShowTimerHidden = _showTimerHidden.Count == 0 ? null : [.. _showTimerHidden.Select(f => f.Raw()).OrderBy(s => s, StringComparer.Ordinal)],
        CountIn = CountIn, CountInBars = CountInBars,
        ArrangementBar = ArrangementBar, ArrangementBarAtTop = ArrangementBarAtTop, ArrangementBarHeight = ReadDoubleOrFallback(ArrangementBarHeightKey, DefaultArrangementBarHeight),
        LyricsBar = LyricsBar, LyricsBarOnLeft = LyricsBarOnLeft, LyricsBarWidth = ReadDoubleOrFallback(LyricsBarWidthKey, DefaultLyricsBarWidth),
        LyricsAlign = LyricsAlign, LyricsScale = LyricsScale, LyricsFit = LyricsFit,
        Hotkeys = null,
        CustomWindow = CustomWindowFrameForShow(),
        BackgroundImage = _backgroundImage?.Copy()
    };

    /// <summary>
    /// Fires after a snapshot has been applied, so UI keyed on the settings can resync.
    /// </summary>
    public event Action? AppearanceReplaced;

    /// <summary>True while a snapshot is being applied.</summary>
    public bool IsApplying { get; private set; }

    public void Apply(AppearanceSnapshot s)
    {
        // IsApplying stays true while ApplyInner runs, so change handlers can tell a bulk apply
        // from a single edit. The finally block resets it even if ApplyInner throws.
        IsApplying = true;
        try { ApplyInner(s); }
        finally { IsApplying = false; }
        // Fires only after a successful apply, because an exception leaves the method before this
        // line.
        AppearanceReplaced?.Invoke();
    }

    private void ApplyInner(AppearanceSnapshot s)
    {
        // Colors are parsed from the snapshot's raw strings with the same parsers the constructor
        // uses.
        CueColor = NamedColorExtensions.Parse(s.CueColor);
        SongTitleColor = NamedColorExtensions.Parse(s.TitleColor);
        NotesColor = NamedColorExtensions.Parse(s.NotesColor);
        SelectionColor = SelectionColorExtensions.Parse(s.Selection);
        TagColor = TagColorExtensions.Parse(s.TagColor);
        Background = BackgroundChoiceExtensions.Parse(s.Background);
        // Missing booleans take their fresh-install values, the same ones ResetToDefaults uses.
        HideSongLength = s.HideSongLength ?? false;
        HideNote1 = s.HideNote1 ?? false;
        HideNote2 = s.HideNote2 ?? false;
        PlaybackVignette = s.PlaybackVignette ?? false;
        // The list is joined and reparsed, so unknown names drop out and missing columns are
        // appended.
        SetColumnOrder(ParseColumnOrder(s.ColumnOrder is { } order ? string.Join(",", order) : null));

        PlaybackTime = PlaybackTimeExtensions.Parse(s.PlaybackTime);

        ShowTimer = s.ShowTimer ?? false;
        // The snapshot's own order serves as the known list, so fields newer than the snapshot
        // come on.
        _showTimerFields = ParseShowTimerFields(s.ShowTimerFields is { } fs ? string.Join(",", fs) : null, s.ShowTimerOrder is { } o ? string.Join(",", o) : null);
        SaveShowTimerFields();
        SetShowTimerOrder(ParseShowTimerOrder(s.ShowTimerOrder is { } fo ? string.Join(",", fo) : null));
        ShowTimerAtTop = s.ShowTimerAtTop ?? false;
        ShowTimerClockSeconds = s.ShowTimerClockSeconds ?? false;
        _showTimerHidden = ParseShowTimerHidden(s.ShowTimerHidden is { } hs ? string.Join(",", hs) : null);
        SaveShowTimerHidden();
        CountIn = s.CountIn ?? false;
        // The setter normalises any value other than 2 to 1.
        CountInBars = s.CountInBars ?? 1;

        ArrangementBar = s.ArrangementBar ?? true;
        ArrangementBarAtTop = s.ArrangementBarAtTop ?? false;

        LyricsBar = s.LyricsBar ?? false;
        LyricsBarOnLeft = s.LyricsBarOnLeft ?? false;
        LyricsAlign = s.LyricsAlign ?? "center";
        // Clamped like the stored value: 0.2 becomes 0.5 and 4 becomes 2.
        LyricsScale = Math.Clamp(s.LyricsScale ?? 1.0, 0.5, 2.0);
        LyricsFit = s.LyricsFit ?? false;

        // Reparsed to drop unknown fields and Automatic entries, then stored in the canonical
        // sorted form rather than as received.
        _showTimerColors = ParseShowTimerColors(s.ShowTimerColors);
        Defaults.Set(Keys.ShowTimerColors, ShowTimerColorsString(_showTimerColors));
        Raise(nameof(ShowTimerColors));

        // Only takes effect when the snapshot carries a window frame.
        ApplyCustomWindowFromShow(s.CustomWindow);

        // Copied so later restyling of the live image does not reach back into the snapshot.
        SetBackgroundImage(s.BackgroundImage?.Copy());

        // Always written, so a snapshot without a height still replaces a custom height with the
        // default.
        Defaults.Set(ShowTimerHeightKey, s.ShowTimerHeight ?? DefaultShowTimerHeight);
        Defaults.Set(ArrangementBarHeightKey, s.ArrangementBarHeight ?? DefaultArrangementBarHeight);
        Defaults.Set(LyricsBarWidthKey, s.LyricsBarWidth ?? DefaultLyricsBarWidth);

        // A snapshot is a full transfer of appearance: every scale key is written, missing values with
        // their defaults, so a sender's default still replaces a receiver's custom value.
        Defaults.Set("rowScale", s.RowScale);
        Defaults.Set("selectedScale", s.SelectedScale);
        Defaults.Set("titleFrac", s.TitleFrac);
        Defaults.Set("note2Frac", s.Note2Frac);
        Defaults.Set("notesScale", s.NotesScale ?? 1.325);
        Defaults.Set("lengthFrac", s.LengthFrac ?? 0.62);
        // Each column takes the snapshot's fraction when present, otherwise its default fraction.
        foreach (var c in Enum.GetValues<SongColumn>())
            Defaults.Set($"colFrac.{c.Raw()}", s.ColFracs is not null && s.ColFracs.TryGetValue(c.Raw(), out var d) ? d : c.DefaultFraction());
        // Bumped once after every layout key above is written, so layouts re-read them all
        // together.
        LayoutRevision++; Raise(nameof(LayoutRevision));
    }

    /// <summary>Bumped when stored layout values change outside the property setters, so layouts re-run.</summary>
    public int LayoutRevision { get; private set; }
    /// <summary>
    /// For code that writes layout keys directly and needs layouts to re-run.
    /// </summary>
    public void BumpLayout() { LayoutRevision++; Raise(nameof(LayoutRevision)); }

    /// <summary>
    /// Checks Has first, so an absent key returns the fallback; a present key is read through
    /// Defaults.Double with the same fallback.
    /// </summary>
    internal static double ReadDoubleOrFallback(string key, double fallback) => !Defaults.Has(key) ? fallback : Defaults.Double(key, fallback);
}
