using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;

namespace VelteVo.Reaper.Core;

/// <summary>
/// The app's live appearance settings.
/// </summary>
public sealed class AppSettings : Observable
{
    /// <summary>
    /// Snapshot reads these sizes with the defaults as fallback, and Apply writes the defaults when
    /// a snapshot omits a size.
    /// </summary>
    public const string ShowTimerHeightKey = "showTimerHeight";
    public const double DefaultShowTimerHeight = 66.0;
    public const string ArrangementBarHeightKey = "arrangementBarHeight";
    public const string LyricsBarWidthKey = "lyricsBarWidth";
    public const double DefaultLyricsBarWidth = 280.0;
    public const double DefaultArrangementBarHeight = 46.0;

    private NamedColor _songTitleColor;
    private NamedColor _notesColor;
    private NamedColor _cueColor;
    private SelectionColor _selectionColor;
    private TagColor _tagColor;
    private BackgroundChoice _background;
    private bool _hideSongLength;
    private bool _hideNote1;
    private bool _hideNote2;
    private bool _playbackVignette;
    private List<SongColumn> _columnOrder = new();
    private VelteVo.Reaper.Core.PlaybackTime _playbackTime;
    private bool _alwaysOnTop;
    private bool _showTimer;
    private bool _showTimerAtTop;
    private HashSet<ShowTimerField> _showTimerFields = new();
    private List<ShowTimerField> _showTimerOrder = new();
    private Dictionary<ShowTimerField, NamedColor> _showTimerColors = new();
    private bool _showTimerClockSeconds;
    private HashSet<ShowTimerField> _showTimerHidden = new();
    private bool _countIn;
    private int _countInBars = 1;
    private bool _arrangementBar;
    private bool _arrangementBarAtTop;
    private bool _lyricsBar;
    private bool _lyricsBarOnLeft;
    private string _lyricsAlign = "center";
    private double _lyricsScale = 1.0;
    private bool _lyricsFit;
    private BackgroundImage? _backgroundImage;
    private bool _placingHotkeys;
    private Dictionary<AppAction, Hotkey> _hotkeys = new();
    private Dictionary<AppAction, Hotkey> _hotkeys2 = new();
    private HashSet<AppAction> _disabled = new();
    private Dictionary<AppAction, MidiTrigger> _midiTriggers = new();

    /// <summary>
    /// Fields are assigned directly rather than through the setters, so construction neither writes
    /// them back nor raises changes, apart from the hotkey step at the end.
    /// </summary>
    public AppSettings()
    {
        _songTitleColor = NamedColorExtensions.Parse(Defaults.String(Keys.TitleColor, null));
        // Amber applies only when the key is absent; a stored value goes through Parse as is.
        _notesColor = Defaults.String(Keys.NotesColor, null) is { } note ? NamedColorExtensions.Parse(note) : NamedColor.Amber;
        _cueColor = Defaults.String(Keys.CueColor, null) is { } cue ? NamedColorExtensions.Parse(cue) : NamedColor.Amber;
        _selectionColor = SelectionColorExtensions.Parse(Defaults.String(Keys.SelectionColor, null));
        _tagColor = TagColorExtensions.Parse(Defaults.String(Keys.TagColor, null));
        _background = BackgroundChoiceExtensions.Parse(Defaults.String(Keys.Background, null));
        _hideSongLength = Defaults.Bool(Keys.HideSongLength, false);
        _alwaysOnTop = Defaults.Bool(Keys.AlwaysOnTop, false);
        _hideNote1 = Defaults.Bool(Keys.HideNote1, false);
        _hideNote2 = Defaults.Bool(Keys.HideNote2, false);
        _playbackVignette = Defaults.Bool(Keys.PlaybackVignette, false);
        _columnOrder = ParseColumnOrder(Defaults.String(Keys.ColumnOrder, null));
        _playbackTime = PlaybackTimeExtensions.Parse(Defaults.String(Keys.PlaybackTime, null));
        _showTimer = Defaults.Bool(Keys.ShowTimer, false);
        // Fields are parsed against the stored order key, not the enum, so the set and the order
        // are read from the same save.
        _showTimerFields = ParseShowTimerFields(Defaults.String(Keys.ShowTimerFields, null), Defaults.String(Keys.ShowTimerOrder, null));
        _showTimerOrder = ParseShowTimerOrder(Defaults.String(Keys.ShowTimerOrder, null));
        _showTimerAtTop = Defaults.Bool(Keys.ShowTimerAtTop, false);
        _showTimerColors = ParseShowTimerColors(Defaults.String(Keys.ShowTimerColors, null));
        _showTimerClockSeconds = Defaults.Bool(Keys.ShowTimerClockSeconds, false);
        _showTimerHidden = ParseShowTimerHidden(Defaults.String(Keys.ShowTimerHidden, null));
        _countIn = Defaults.Bool(Keys.CountIn, false);
        // Only 2 survives; any other stored value, 0 or 3 included, becomes 1.
        _countInBars = Defaults.Int(Keys.CountInBars, 1) == 2 ? 2 : 1;
        // The arrangement row is the one strip that defaults to on.
        _arrangementBar = Defaults.Bool(Keys.ArrangementBar, true);
        _arrangementBarAtTop = Defaults.Bool(Keys.ArrangementBarAtTop, false);
        _lyricsBar = Defaults.Bool(Keys.LyricsBar, false);
        _lyricsBarOnLeft = Defaults.Bool(Keys.LyricsBarOnLeft, false);
        _lyricsAlign = Defaults.String(Keys.LyricsAlign, null) ?? "center";
        // A missing key gives 1.0; a stored value is clamped to 0.5–2.0, so a stored 3.0 loads as
        // 2.0.
        _lyricsScale = System.Math.Clamp(Defaults.Has(Keys.LyricsScale) ? Defaults.Double(Keys.LyricsScale, 1.0) : 1.0, 0.5, 2.0);
        _lyricsFit = Defaults.Bool(Keys.LyricsFit, false);
        var settings = LoadBackgroundImageSettings();
        // A stored id that doesn't parse as a GUID is treated as no id.
        var imageId = Defaults.String(Keys.BackgroundImageId, null) is { } raw && System.Guid.TryParse(raw, out var guid) ? guid : (System.Guid?)null;
        _backgroundImage = VelteVo.BackgroundImage.LoadStored(settings, imageId);
        // Decoded once here; later it is re-decoded only when the image id changes.
        BackgroundBitmap = _backgroundImage?.MakeBitmap();
        // Runs last: ApplyHotkeySet persists the result through KeepHotkeys, so every start
        // rewrites the stored hotkey layout in its upgraded, factory-filled form.
        ApplyHotkeySet(DefaultHotkeySet());
    }

    // MARK: Cues

    /// Color for manual cues.
    public NamedColor CueColor
    {
        get => _cueColor;
        set { if (Set(ref _cueColor, value)) Defaults.Set(Keys.CueColor, value.Raw()); }
    }

    // MARK: Notes

    /// Song title display (app-wide default; a song's title color choice overrides it).
    public NamedColor SongTitleColor
    {
        get => _songTitleColor;
        set { if (Set(ref _songTitleColor, value)) Defaults.Set(Keys.TitleColor, value.Raw()); }
    }

    /// Color for Note 1 and Note 2.
    public NamedColor NotesColor
    {
        get => _notesColor;
        set { if (Set(ref _notesColor, value)) Defaults.Set(Keys.NotesColor, value.Raw()); }
    }

    /// The app-wide color for the selected row's background (used when a song hasn't chosen its own).
    public SelectionColor SelectionColor
    {
        get => _selectionColor;
        set { if (Set(ref _selectionColor, value)) Defaults.Set(Keys.SelectionColor, value.Raw()); }
    }

    /// The app-wide color for the indicator marking the current song's tag (the bar beside the tag menu; a song's
    /// tag-color choice overrides it where shown).
    public TagColor TagColor
    {
        get => _tagColor;
        set { if (Set(ref _tagColor, value)) Defaults.Set(Keys.TagColor, value.Raw()); }
    }

    /// The backdrop behind the performance-mode song list.
    public BackgroundChoice Background
    {
        get => _background;
        set { if (Set(ref _background, value)) Defaults.Set(Keys.Background, value.Raw()); }
    }

    /// Hide each song's total length, so singers can't see how long a song runs.
    public bool HideSongLength
    {
        get => _hideSongLength;
        set { if (Set(ref _hideSongLength, value)) Defaults.Set(Keys.HideSongLength, value); }
    }

    /// Keep the performance-mode window above other windows.
    public bool AlwaysOnTop
    {
        get => _alwaysOnTop;
        set { if (Set(ref _alwaysOnTop, value)) Defaults.Set(Keys.AlwaysOnTop, value); }
    }

    /// Hide the Note 1 column for everyone — performance view and editor alike — so it shows as an empty gap.
    public bool HideNote1
    {
        get => _hideNote1;
        set { if (Set(ref _hideNote1, value)) Defaults.Set(Keys.HideNote1, value); }
    }

    /// Hide the Note 2 column for everyone — performance view and editor alike — so it shows as an empty gap.
    public bool HideNote2
    {
        get => _hideNote2;
        set { if (Set(ref _hideNote2, value)) Defaults.Set(Keys.HideNote2, value); }
    }

    /// Shade the row section that has already been played with a vignette (soft around the near edge by default,
    /// stronger as the cursor moves further ahead).
    public bool PlaybackVignette
    {
        get => _playbackVignette;
        set { if (Set(ref _playbackVignette, value)) Defaults.Set(Keys.PlaybackVignette, value); }
    }

    /// How the playback position is shown.
    public PlaybackTime PlaybackTime
    {
        get => _playbackTime;
        set { if (Set(ref _playbackTime, value)) Defaults.Set(Keys.PlaybackTime, value.Raw()); }
    }

    /// Column display order (default + drag reorder).
    public IReadOnlyList<SongColumn> ColumnOrder => _columnOrder;

    private void SetColumnOrder(List<SongColumn> order)
    {
        // An unchanged order is neither written nor announced.
        if (_columnOrder.SequenceEqual(order)) return;
        _columnOrder = order;
        Defaults.Set(Keys.ColumnOrder, string.Join(",", order.Select(c => c.Raw())));
        Raise(nameof(ColumnOrder));
    }

    /// Move `column` to `target`'s position (nil → end) — the drag-reorder drop.
    public void MoveColumn(SongColumn column, SongColumn? target)
    {
        // Dropping a column on itself does nothing.
        if (column == target) return;
        // The column is removed before the target is looked up, so the drop lands just before the
        // target in the shortened list. Example: A,B,C,D moving A onto C gives B,A,C,D; moving D
        // onto B gives A,D,B,C.
        var order = _columnOrder.Where(c => c != column).ToList();
        // A null target, or one not in the list, appends the column at the end.
        if (target is { } t && order.IndexOf(t) is var i && i >= 0) { order.Insert(i, column); }
        else order.Add(column);
        SetColumnOrder(order);
    }

    /// Persisted column order. The stored order wins for the columns it lists; known columns missing from it
    /// (new in an update, or never saved in this order) are appended in definition order.
    public static List<SongColumn> ParseColumnOrder(string? raw)
    {
        // Unknown names are dropped and each known column missing from the list is appended in
        // enum order; null or empty gives the plain definition order.
        var parsed = (raw ?? string.Empty).Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(SongColumnExtensions.TryParse).Where(c => c.HasValue).Select(c => c!.Value).ToList();
        foreach (var c in System.Enum.GetValues<SongColumn>()) if (!parsed.Contains(c)) parsed.Add(c);
        return parsed;
    }

    /// Show the small running timer under the song list, driven by the active song's playhead.
    public bool ShowTimer
    {
        get => _showTimer;
        set { if (Set(ref _showTimer, value)) Defaults.Set(Keys.ShowTimer, value); }
    }

    /// The timer fields shown — show/hide set applied per song by the per-card timer chip.
    public IReadOnlySet<ShowTimerField> ShowTimerFields => _showTimerFields;

    /// The timer's display order — the per-card timer menu's Move commands update it.
    public IReadOnlyList<ShowTimerField> ShowTimerOrder => _showTimerOrder;

    /// Per-song timers the user has hidden.
    public IReadOnlySet<ShowTimerField> ShowTimerHidden => _showTimerHidden;

    /// Hide one timer for the active song until the show is reset.
    public void HideShowTimerField(ShowTimerField field)
    {
        // A field can be hidden only when it isn't hidden yet, fewer than all but one fields are
        // hidden, and another shown field stays visible. Example: with five fields a fourth may be
        // hidden, never a fifth.
        if (!CanHideShowTimerField(field)) return;
        _showTimerHidden.Add(field);
        SaveShowTimerHidden();
    }

    /// Whether one timer can be hidden for the active song: it's shown, others remain, and turning it off
    /// leaves at least one field on.
    public bool CanHideShowTimerField(ShowTimerField field) =>
        !_showTimerHidden.Contains(field)
        && _showTimerHidden.Count < System.Enum.GetValues<ShowTimerField>().Length - 1
        && LeavesOneOn(field);

    /// Whether one timer can be toggled show/hide here — either to re-show it, or to hide it only when that
    /// leaves the others and another field available.
    public bool CanToggleShowTimerField(ShowTimerField field) =>
        !_showTimerFields.Contains(field) || LeavesOneOn(field);

    /// Show a timer the user hid for the active song.
    public void UnhideShowTimerField(ShowTimerField field)
    {
        // Unhiding a field that wasn't hidden writes nothing and raises nothing.
        if (!_showTimerHidden.Remove(field)) return;
        SaveShowTimerHidden();
    }

    /// Whether toggling `field` off leaves at least one shown field (considering the editor picker too).
    private bool LeavesOneOn(ShowTimerField without) =>
        _showTimerFields.Any(f => f != without && !_showTimerHidden.Contains(f));

    private void SaveShowTimerHidden()
    {
        // Sorted ordinally so the same set always stores the same string, whatever order the
        // HashSet enumerates in.
        Defaults.Set(Keys.ShowTimerHidden, string.Join(",", _showTimerHidden.Select(f => f.Raw()).OrderBy(s => s, System.StringComparer.Ordinal)));
        Raise(nameof(ShowTimerHidden));
    }

    private static HashSet<ShowTimerField> ParseShowTimerHidden(string? raw) =>
        (raw ?? string.Empty).Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(ShowTimerFieldExtensions.TryParse).Where(f => f.HasValue).Select(f => f!.Value).ToHashSet();

    /// Count the song in before play from the top — the selected song's pickup cycle (bar −2 → −1 → start).
    public bool CountIn
    {
        get => _countIn;
        set { if (Set(ref _countIn, value)) Defaults.Set(Keys.CountIn, value); }
    }

    /// How many bars the Count chip's click waits for — 1 or 2 (used when Count is on).
    public int CountInBars
    {
        get => _countInBars;
        // Any value but 2 is stored as 1, and Set compares the coerced value, so setting 5 while
        // at 1 changes nothing.
        set { if (Set(ref _countInBars, value == 2 ? 2 : 1)) Defaults.Set(Keys.CountInBars, _countInBars); }
    }

    /// Which edge the small running timer docks to.
    public bool ShowTimerAtTop
    {
        get => _showTimerAtTop;
        set { if (Set(ref _showTimerAtTop, value)) Defaults.Set(Keys.ShowTimerAtTop, value); }
    }

    /// The Reaper-style song position row under the song list — bar/beat cursor, section, slash chords.
    public bool ArrangementBar
    {
        get => _arrangementBar;
        set { if (Set(ref _arrangementBar, value)) Defaults.Set(Keys.ArrangementBar, value); }
    }

    /// Which edge the arrangement row docks to.
    public bool ArrangementBarAtTop
    {
        get => _arrangementBarAtTop;
        set { if (Set(ref _arrangementBarAtTop, value)) Defaults.Set(Keys.ArrangementBarAtTop, value); }
    }

    /// Big playback lyrics on a column at the side of the screen.
    public bool LyricsBar
    {
        get => _lyricsBar;
        set { if (Set(ref _lyricsBar, value)) Defaults.Set(Keys.LyricsBar, value); }
    }

    /// Which edge the lyrics column docks to.
    public bool LyricsBarOnLeft
    {
        get => _lyricsBarOnLeft;
        set { if (Set(ref _lyricsBarOnLeft, value)) Defaults.Set(Keys.LyricsBarOnLeft, value); }
    }

    /// The lyrics text's alignment — "left", "center" or "right" (default center).
    public string LyricsAlign
    {
        get => _lyricsAlign;
        set { if (Set(ref _lyricsAlign, value)) Defaults.Set(Keys.LyricsAlign, value); }
    }

    /// The lyrics text size (1 = 100%).
    public double LyricsScale
    {
        get => _lyricsScale;
        set { if (Set(ref _lyricsScale, value)) Defaults.Set(Keys.LyricsScale, value); }
    }

    /// Fit the whole lyric block into the remaining area instead of scrolling it (overflowing lines get "…").
    public bool LyricsFit
    {
        get => _lyricsFit;
        set { if (Set(ref _lyricsFit, value)) Defaults.Set(Keys.LyricsFit, value); }
    }

    /// Whether the live clock shows seconds.
    public bool ShowTimerClockSeconds
    {
        get => _showTimerClockSeconds;
        set
        {
            if (Set(ref _showTimerClockSeconds, value)) Defaults.Set(Keys.ShowTimerClockSeconds, value);
        }
    }

    /// Per-field text colors for the show timer (only overrides; missing → per-song/automatic color).
    public IReadOnlyDictionary<ShowTimerField, NamedColor> ShowTimerColors => _showTimerColors;

    /// Set (or clear, with Automatic) one timer field's text color.
    public void SetShowTimerColor(ShowTimerField field, NamedColor color)
    {
        // Automatic is never kept as an override; it removes the entry, matching the parser, which
        // drops Automatic too.
        if (color == NamedColor.Automatic) _showTimerColors.Remove(field);
        else _showTimerColors[field] = color;
        // The whole map is written and raised on every call, even when the color was already set.
        Defaults.Set(Keys.ShowTimerColors, ShowTimerColorsString(_showTimerColors));
        Raise(nameof(ShowTimerColors));
    }

    /// "field:color" pairs, sorted — the persisted form (also sent in snapshots).
    public static string ShowTimerColorsString(IReadOnlyDictionary<ShowTimerField, NamedColor> colors) =>
        string.Join(",", colors.Select(p => p.Key.Raw() + ":" + p.Value.Raw()).OrderBy(s => s, System.StringComparer.Ordinal));

    /// Parse the persisted form, dropping unknown keys and Automatic (an override must be a real color).
    public static Dictionary<ShowTimerField, NamedColor> ParseShowTimerColors(string? raw)
    {
        var dict = new Dictionary<ShowTimerField, NamedColor>();
        foreach (var pair in (raw ?? string.Empty).Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // A pair needs exactly one colon and a known field name, else it is skipped; a later
            // pair for the same field replaces an earlier one.
            var parts = pair.Split(':');
            if (parts.Length != 2 || ShowTimerFieldExtensions.TryParse(parts[0]) is not { } field) continue;
            var color = NamedColorExtensions.Parse(parts[1]);
            if (color != NamedColor.Automatic) dict[field] = color;
        }
        return dict;
    }

    /// Move a timer earlier/later in the order (clamped) — used by the drag handle and the per-card menu.
    public void MoveShowTimerField(ShowTimerField field, int index)
    {
        int from = _showTimerOrder.IndexOf(field);
        if (from < 0) return;
        var order = _showTimerOrder.ToList();
        order.RemoveAt(from);
        // The index is a position in the list after the field is taken out, clamped to 0..Count.
        // Example: with four fields, moving the first to index 10 clamps to 3 and puts it last.
        order.Insert(System.Math.Clamp(index, 0, order.Count), field);
        // A move that leaves the order as it was writes nothing and raises nothing.
        if (order.SequenceEqual(_showTimerOrder)) return;
        SetShowTimerOrder(order);
    }

    private void SetShowTimerOrder(List<ShowTimerField> order)
    {
        _showTimerOrder = order;
        Defaults.Set(Keys.ShowTimerOrder, string.Join(",", order.Select(f => f.Raw())));
        Raise(nameof(ShowTimerOrder));
    }

    /// Persisted order; known fields missing from it (added in an update) are appended in declaration order.
    public static List<ShowTimerField> ParseShowTimerOrder(string? raw)
    {
        var parsed = (raw ?? string.Empty).Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(ShowTimerFieldExtensions.TryParse).Where(f => f.HasValue).Select(f => f!.Value).ToList();
        // Fields missing from the stored list are appended; null or empty gives declaration order.
        foreach (var f in System.Enum.GetValues<ShowTimerField>()) if (!parsed.Contains(f)) parsed.Add(f);
        return parsed;
    }

    /// Show or hide one timer field, keeping at least one shown.
    public void ToggleShowTimerField(ShowTimerField field)
    {
        // Showing a field is always allowed; hiding goes through CanToggleShowTimerField so at
        // least one shown, unhidden field remains.
        if (_showTimerFields.Contains(field))
        {
            if (!CanToggleShowTimerField(field)) return;
            _showTimerFields.Remove(field);
        }
        else _showTimerFields.Add(field);
        SaveShowTimerFields();
    }

    /// Cycle the Clock field: off → on → on + seconds → back to off.
    public void CycleShowTimerClock()
    {
        // Turning Clock on always starts without seconds, whatever was stored.
        if (!_showTimerFields.Contains(ShowTimerField.Clock))
        {
            ShowTimerClockSeconds = false;
            _showTimerFields.Add(ShowTimerField.Clock);
            SaveShowTimerFields();
        }
        else if (!ShowTimerClockSeconds) ShowTimerClockSeconds = true;
        else
        {
            // Seconds are cleared before the removal check, so when Clock is the only visible
            // field the cycle falls back to plain Clock instead of staying on seconds.
            ShowTimerClockSeconds = false;
            // Clock stays on if removing it would leave no visible field.
            if (!LeavesOneOn(ShowTimerField.Clock)) return;
            _showTimerFields.Remove(ShowTimerField.Clock);
            SaveShowTimerFields();
        }
    }

    private void SaveShowTimerFields()
    {
        // Same sorted form as the hidden set, so the stored string depends only on the set's
        // contents.
        Defaults.Set(Keys.ShowTimerFields, string.Join(",", _showTimerFields.Select(f => f.Raw()).OrderBy(s => s, System.StringComparer.Ordinal)));
        Raise(nameof(ShowTimerFields));
    }

    /// Parse the persisted set. `knownFrom` is the order key (independent of whether the stored set key decoded);
    /// a known field missing from it is one added in an update → treated as shown. A set-key value that
    /// decodes to nothing acts as if unset — all shown.
    public static HashSet<ShowTimerField> ParseShowTimerFields(string? raw, string? knownFrom)
    {
        var set = (raw ?? string.Empty).Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(ShowTimerFieldExtensions.TryParse).Where(f => f.HasValue).Select(f => f!.Value).ToHashSet();
        // A stored value that names no known field acts like no value: all fields shown, so the
        // timer is never left empty.
        if (set.Count == 0) return System.Enum.GetValues<ShowTimerField>().ToHashSet();
        // The order key doubles as the list of fields this save already knew about. Any field
        // missing from it counts as new and is added shown, so a field only stays hidden while the
        // order key lists it; with no order key stored, every field comes back shown. Example: set
        // "A", order "A,B", enum A, B, C gives {A, C}.
        var known = (knownFrom ?? string.Empty).Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(ShowTimerFieldExtensions.TryParse).Where(f => f.HasValue).Select(f => f!.Value).ToHashSet();
        foreach (var f in System.Enum.GetValues<ShowTimerField>()) if (!known.Contains(f)) set.Add(f);
        return set;
    }

    /// The performance-mode background image — at most one, with its own presentation settings.
    public BackgroundImage? BackgroundImage => _backgroundImage;

    /// The decoded image for the window backdrop; nil when there is no image.
    public BitmapSource? BackgroundBitmap { get; private set; }

    public void SetBackgroundImage(BackgroundImage? image)
    {
        // Only a change of image id re-decodes the bitmap and rewrites the stored image; null to
        // null counts as unchanged, and the same id with new settings skips both.
        bool changed = image?.Id != _backgroundImage?.Id;
        _backgroundImage = image;
        if (changed)
        {
            BackgroundBitmap = image?.MakeBitmap();
            VelteVo.BackgroundImage.WriteStored(image);
        }
        // Settings are saved and the change raised on every call, changed or not.
        SaveBackgroundImageSettings();
        Raise(nameof(BackgroundImage));
    }

    /// Store new presentation settings for the current image (cheap — no bitmap re-decode).
    public void SetBackgroundImageSettings(BackgroundImageSettings s)
    {
        // With no image the new settings are dropped; nothing is saved or raised.
        if (_backgroundImage is null) return;
        _backgroundImage.Settings = s;
        SaveBackgroundImageSettings();
        Raise(nameof(BackgroundImage));
    }

    private void SaveBackgroundImageSettings()
    {
        // Clearing the image removes only the id key; fit, opacity, blur and row fill stay stored
        // and are loaded again at the next startup.
        if (_backgroundImage is null)
        {
            Defaults.Remove(Keys.BackgroundImageId);
            return;
        }
        // "D" is the hyphenated form, which Guid.TryParse in the constructor reads back.
        Defaults.Set(Keys.BackgroundImageId, _backgroundImage.Id.ToString("D"));
        // Stored lowercase; the load parses case-insensitively, so both agree.
        Defaults.Set(Keys.BackgroundImageFit, _backgroundImage.Settings.Fit.ToString().ToLowerInvariant());
        Defaults.Set(Keys.BackgroundImageOpacity, _backgroundImage.Settings.Opacity);
        Defaults.Set(Keys.BackgroundImageBlur, _backgroundImage.Settings.Blur);
        Defaults.Set(Keys.BackgroundImageRowFill, _backgroundImage.Settings.RowFill);
    }

    private static BackgroundImageSettings LoadBackgroundImageSettings()
    {
        var s = new BackgroundImageSettings();
        // Each value is read only when its key exists; a missing key keeps the
        // BackgroundImageSettings default.
        if (System.Enum.TryParse<BackgroundFit>(Defaults.String(Keys.BackgroundImageFit, null), true, out var fit))
            s.Fit = fit;
        if (Defaults.Has(Keys.BackgroundImageOpacity)) s.Opacity = Defaults.Double(Keys.BackgroundImageOpacity, s.Opacity);
        if (Defaults.Has(Keys.BackgroundImageBlur)) s.Blur = Defaults.Double(Keys.BackgroundImageBlur, s.Blur);
        if (Defaults.Has(Keys.BackgroundImageRowFill)) s.RowFill = Defaults.Double(Keys.BackgroundImageRowFill, s.RowFill);
        return s;
    }

    // MARK: Appearance

    /// Whether the current backdrop is one of the light ones, so the default
    /// white/black ink follows the backdrop instead of the OS appearance.
    public bool IsLightBackground => BackgroundChoiceExtensions.IsLight(Background);

    /// <summary>
    /// The same value as DefaultInk.
    /// </summary>
    public System.Windows.Media.Color TextColor => DefaultInk;

    /// Baseline ink for song text that isn't overridden — black over light backgrounds, white over dark ones.
    public System.Windows.Media.Color DefaultInk => AppTheme.DefaultInk(IsLightBackground);

    /// Ink for song titles; an unset song color uses the baseline ink.
    public System.Windows.Media.Color TitleColor => SongTitleColor
        .Resolve(IsLightBackground) is { } c ? c : DefaultInk;

    /// <summary>
    /// When Resolve gives no color, notes fall back to the baseline ink, like titles.
    /// </summary>
    public System.Windows.Media.Color NoteInk => NotesColor
        .Resolve(IsLightBackground) is { } c ? c : DefaultInk;

    /// <summary>
    /// Cues fall back to the baseline ink the same way.
    /// </summary>
    public System.Windows.Media.Color CueInk => CueColor
        .Resolve(IsLightBackground) is { } c ? c : DefaultInk;

    /// <summary>
    /// Persisted key name; changing it leaves saved layouts unread.
    /// </summary>
    public const string HotkeyDefaultsKey = "veltevo.hotkeyDefaults.v1";

    /// <summary>
    /// While _placingHotkeys is set nothing is written, so ApplyHotkeySet stores only the finished
    /// set.
    /// </summary>
    private void KeepHotkeys()
    {
        if (!_placingHotkeys) Defaults.Set(HotkeyDefaultsKey, CurrentHotkeySet().ToJson());
    }

    /// <summary>
    /// Parses the stored JSON on every read and runs the same upgrade chain as ApplyHotkeySet,
    /// minus the factory fill; DisplayHotkey reads it on each lookup.
    /// </summary>
    public static HotkeySet? StoredHotkeyDefaults =>
        HotkeySet.Parse(Defaults.String(HotkeyDefaultsKey, null))?.WithMetronomeKey().WithNewKeyDefaults()
            .WithLyricsKey(FactoryKey).WithShowScanTopKeys(FactoryKey);

    /// <summary>
    /// A name that no longer maps to an action gives no record.
    /// </summary>
    private static HotkeyRecord? FactoryKey(string raw) =>
        AppActionExtensions.TryParse(raw) is { } action ? HotkeyRecord.From(action.DefaultHotkey()) : null;

    private static IEnumerable<string> AllActions => System.Enum.GetValues<AppAction>().Select(a => a.Raw());

    /// Factory keys applied over the stored saved layout.
    public HotkeySet DefaultHotkeySet()
    {
        // Without a stored layout the factory keys fill an empty set. KeyDefaults gets the same
        // value CurrentHotkeySet writes.
        var layout = StoredHotkeyDefaults ?? new HotkeySet();
        var factory = layout.WithFactoryKeys(AllActions, FactoryKey);
        factory.KeyDefaults = 4;
        return factory;
    }

    public HotkeySet CurrentHotkeySet() => new()
    {
        Hotkeys = _hotkeys.ToDictionary(p => p.Key.Raw(), p => HotkeyRecord.From(p.Value)),
        Hotkeys2 = _hotkeys2.ToDictionary(p => p.Key.Raw(), p => HotkeyRecord.From(p.Value)),
        Disabled = [.. _disabled.Select(a => a.Raw())],
        Midi = _midiTriggers.ToDictionary(p => p.Key.Raw(), p => MidiRecord.From(p.Value)),
        KeyDefaults = 4,
    };

    public void ApplyHotkeySet(HotkeySet set)
    {
        // Every incoming set, stored or received, passes through the same upgrade steps before
        // use.
        set = set.WithMetronomeKey().WithNewKeyDefaults().WithLyricsKey(FactoryKey).WithShowScanTopKeys(FactoryKey)
            .WithFactoryKeys(AllActions, FactoryKey);

        // The four maps are rebuilt from scratch; action names that don't parse and records that
        // don't convert are dropped.
        _placingHotkeys = true;
        _hotkeys = new();
        _hotkeys2 = new();
        _disabled = new();
        _midiTriggers = new();
        foreach (var (key, rec) in set.Hotkeys)
            if (AppActionExtensions.TryParse(key) is { } a1 && rec.ToHotkey() is { } hk) _hotkeys[a1] = hk;
        foreach (var (key, rec) in set.Hotkeys2)
            if (AppActionExtensions.TryParse(key) is { } a2 && rec.ToHotkey() is { } hk2) _hotkeys2[a2] = hk2;
        foreach (var raw in set.Disabled)
            if (AppActionExtensions.TryParse(raw) is { } a3) _disabled.Add(a3);
        foreach (var (key, rec) in set.Midi)
            if (AppActionExtensions.TryParse(key) is { } am && rec.ToTrigger() is { } t) _midiTriggers[am] = t;
        _placingHotkeys = false;
        // One write after the rebuild, with the flag already cleared.
        KeepHotkeys();
        Raise(nameof(Hotkey));
        Raise(nameof(SecondaryHotkey));
        Raise(nameof(IsHotkeyEnabled));
        Raise(nameof(MidiTriggerFor));
    }

    public static void ClearStoredHotkeyDefaults() => Defaults.Remove(HotkeyDefaultsKey);

    /// The effective hotkey for an action: its custom assignment, else its default; none while disabled.
    public Hotkey? Hotkey(AppAction action) => _disabled.Contains(action) ? null : DisplayHotkey(action);

    /// The key as shown in the Keyboard settings — disabled included (they need re-setting too).
    public Hotkey DisplayHotkey(AppAction action) =>
        _hotkeys.TryGetValue(action, out var k) ? k
        : StoredHotkeyDefaults?.Hotkeys.TryGetValue(action.Raw(), out var stored) == true && stored.ToHotkey() is { } s ? s
        : action.DefaultHotkey();

    /// The action's extra hotkey, if any.
    public Hotkey? SecondaryHotkey(AppAction action) => _hotkeys2.TryGetValue(action, out var k) ? k : null;

    /// Whether the action's hotkeys fire at all.
    public bool IsHotkeyEnabled(AppAction action) => !_disabled.Contains(action);

    /// <summary>
    /// A disabled action never matches. The primary key is DisplayHotkey's result (custom key, else
    /// stored layout's, else factory); the secondary key matches too.
    /// </summary>
    public bool KeyboardMatches(AppAction action, Key key, ModifierKeys modifiers) =>
        IsHotkeyEnabled(action) && (DisplayHotkey(action).Matches(key, modifiers) || (_hotkeys2.TryGetValue(action, out var k) && k.Matches(key, modifiers)));

    /// Whether an action's hotkey fires while VelteVo is unfocused — a background hotkey action.
    public bool BackgroundMatches(AppAction action, Key key, ModifierKeys modifiers) =>
        IsHotkeyEnabled(action) && _hotkeys2.TryGetValue(action, out var k) && k.Matches(key, modifiers);

    /// Whether any enabled background hotkey exists.
    public bool HasBackgroundHotkeys => _hotkeys2.Keys.Any(IsHotkeyEnabled);

    /// <summary>
    /// No equality check: every call persists the whole set and raises.
    /// </summary>
    public void SetHotkey(Hotkey hk, AppAction action)
    {
        _hotkeys[action] = hk;
        KeepHotkeys();
        Raise(nameof(Hotkey));
    }

    public void SetSecondaryHotkey(Hotkey? hk, AppAction action)
    {
        if (hk is { } h) _hotkeys2[action] = h; else _hotkeys2.Remove(action);
        KeepHotkeys();
        Raise(nameof(SecondaryHotkey));
    }

    public void SetHotkeyEnabled(bool on, AppAction action)
    {
        if (on) _disabled.Remove(action); else _disabled.Add(action);
        KeepHotkeys();
        Raise(nameof(IsHotkeyEnabled));
    }

    /// Restore default keys + enabled for every setable action.
    public void ResetAppHotkeys()
    {
        // Each call persists the whole set, so a reset writes it four times per action. The
        // factory key becomes an explicit assignment, so afterwards the stored layout's keys no
        // longer show through DisplayHotkey.
        foreach (var action in System.Enum.GetValues<AppAction>())
        {
            SetHotkey(action.DefaultHotkey(), action);
            SetSecondaryHotkey(null, action);
            SetHotkeyEnabled(true, action);
            SetMidiTrigger(null, action);
        }
    }

    // ---- MIDI (CC/note) triggers ----

    /// An action's optional MIDI trigger.
    public MidiTrigger? MidiTriggerFor(AppAction action) => _midiTriggers.TryGetValue(action, out var t) ? t : null;

    public void SetMidiTrigger(MidiTrigger? trigger, AppAction action)
    {
        if (trigger is { } t) _midiTriggers[action] = t; else _midiTriggers.Remove(action);
        KeepHotkeys();
        Raise(nameof(MidiTriggerFor));
    }

    /// The action whose MIDI trigger equals the received message.
    public AppAction? ActionForMidi(MidiTrigger trigger)
    {
        // If two actions share a trigger, the first in dictionary enumeration order wins.
        foreach (var (action, t) in _midiTriggers) if (t.Equals(trigger)) return action;
        return null;
    }

    // MARK: Reset

    /// Restore every performance setting to its first-run default: colors and the selection indicator back to
    /// their defaults (title Automatic, cue and notes Amber, selection standard, tag color red), backdrop back to Dark,
    /// the timer off, length visible.
    public void ResetToDefaults()
    {
        SongTitleColor = NamedColor.Automatic;
        CueColor = NamedColor.Amber;
        NotesColor = NamedColor.Amber;
        SelectionColor = SelectionColor.Standard;
        TagColor = TagColor.Red;
        Background = BackgroundChoice.Dark;
        HideSongLength = false;
        HideNote1 = false;
        HideNote2 = false;
        PlaybackVignette = false;
        PlaybackTime = VelteVo.Reaper.Core.PlaybackTime.Elapsed;
        SetColumnOrder(System.Enum.GetValues<SongColumn>().ToList());
        ShowTimer = false;
        // Assigned directly, outside ToggleShowTimerField's at-least-one rule; the full set always
        // meets it.
        _showTimerFields = System.Enum.GetValues<ShowTimerField>().ToHashSet();
        SaveShowTimerFields();
        SetShowTimerOrder(System.Enum.GetValues<ShowTimerField>().ToList());
        ShowTimerAtTop = false;
        ArrangementBar = true;
        ArrangementBarAtTop = false;
        LyricsBar = false;
        LyricsBarOnLeft = false;
        LyricsAlign = "center";
        LyricsScale = 1.0;
        LyricsFit = false;
        ShowTimerClockSeconds = false;
        // The hidden set is emptied and saved, so every field is visible again.
        _showTimerHidden = new();
        SaveShowTimerHidden();
        CountIn = false;
        CountInBars = 1;
        _showTimerColors = new();
        // An empty string parses back to an empty map, so no override survives a restart.
        Defaults.Set(Keys.ShowTimerColors, string.Empty);
        Raise(nameof(ShowTimerColors));
        // Clears the image too; its presentation keys stay stored.
        SetBackgroundImage(null);
    }

    /// The stored window frame to restore when a show is opened; nil when saving it is off or nothing has been
    /// saved yet.
    public static WindowFrameBox? CustomWindowFrameForShow()
    {
        // Needs both the save flag and a stored width; a missing X, Y or height reads as 0.
        if (!Defaults.Bool("saveCustomWindow", false) || !Defaults.Has("customWinW")) return null;
        return new WindowFrameBox
        {
            X = Defaults.Double("customWinX", 0), Y = Defaults.Double("customWinY", 0),
            Width = Defaults.Double("customWinW", 0), Height = Defaults.Double("customWinH", 0),
        };
    }

    /// Adopt a window frame from a received show: save it under the same keys a window close writes.
    /// null → leave the stored frame untouched.
    public static void ApplyCustomWindowFromShow(WindowFrameBox? box)
    {
        // A null frame leaves the stored frame as is, and the saveCustomWindow flag is never
        // changed here.
        if (box is null) return;
        Defaults.Set("customWinX", box.X);
        Defaults.Set("customWinY", box.Y);
        Defaults.Set("customWinW", box.Width);
        Defaults.Set("customWinH", box.Height);
    }

    // MARK: Show snapshot (sent to the Live display)

    /// The appearance part of the snapshot sent to the live display.
    public AppearanceSnapshot Snapshot() => new()
    {
        GlobalColor = NamedColor.Automatic.Raw(), CueColor = CueColor.Raw(), TitleColor = SongTitleColor.Raw(),
        Selection = SelectionColor.Raw(), Background = Background.Raw(),
        RowScale = ReadDoubleOrFallback("rowScale", 1.43), SelectedScale = ReadDoubleOrFallback("selectedScale", 1.0), TitleFrac = ReadDoubleOrFallback("titleFrac", 0.5), Note2Frac = ReadDoubleOrFallback("note2Frac", 0.9),
        NotesScale = ReadDoubleOrFallback("notesScale", 1.325), NotesColor = NotesColor.Raw(), TagColor = TagColor.Raw(),
        LengthFrac = ReadDoubleOrFallback("lengthFrac", 0.62), HideSongLength = HideSongLength, HideNote1 = HideNote1, HideNote2 = HideNote2,
        PlaybackVignette = PlaybackVignette,
        ColumnOrder = _columnOrder.Select(c => c.Raw()).ToList(),
        ColFracs = System.Enum.GetValues<SongColumn>().ToDictionary(c => c.Raw(), c => ReadDoubleOrFallback("colFrac." + c.Raw(), c.DefaultFraction())),
        PlaybackTime = PlaybackTime.Raw(), ShowTimer = ShowTimer,
        ShowTimerFields = _showTimerFields.Select(f => f.Raw()).OrderBy(s => s, System.StringComparer.Ordinal).ToList(),
        ShowTimerOrder = _showTimerOrder.Select(f => f.Raw()).ToList(),
        ShowTimerAtTop = ShowTimerAtTop,
        ShowTimerHeight = ReadDoubleOrFallback(ShowTimerHeightKey, DefaultShowTimerHeight),
        ShowTimerColors = ShowTimerColorsString(_showTimerColors), ShowTimerClockSeconds = ShowTimerClockSeconds,
        ShowTimerHidden = _showTimerHidden.Count == 0 ? null : _showTimerHidden.Select(f => f.Raw()).OrderBy(s => s, System.StringComparer.Ordinal).ToList(),
        CountIn = CountIn, CountInBars = CountInBars,
        ArrangementBar = ArrangementBar, ArrangementBarAtTop = ArrangementBarAtTop,
        ArrangementBarHeight = ReadDoubleOrFallback(ArrangementBarHeightKey, DefaultArrangementBarHeight),
        LyricsBar = LyricsBar, LyricsBarOnLeft = LyricsBarOnLeft, LyricsBarWidth = ReadDoubleOrFallback(LyricsBarWidthKey, DefaultLyricsBarWidth),
        LyricsAlign = LyricsAlign, LyricsScale = LyricsScale, LyricsFit = LyricsFit,
        // Hotkeys are not sent.
        Hotkeys = null,
        // The performance window's last size/position rides along only while saving it is on.
        CustomWindow = CustomWindowFrameForShow(),
        BackgroundImage = _backgroundImage?.Copy(),
    };

    // MARK: Applying a received snapshot (the Live display's side)

    /// True while a received appearance snapshot is being applied in bulk — the host suppresses its per-change
    /// push on that value-change burst.
    public bool IsApplying { get; private set; }

    /// Fires once per received appearance snapshot, after the bulk apply — the host repaints the performance
    /// backdrop from the now-applied settings.
    public event System.Action? AppearanceReplaced;

    /// Apply the appearance part of a received snapshot to this live display. Hotkeys are not applied.
    /// A missing field falls back to its default.
    public void Apply(AppearanceSnapshot s)
    {
        // IsApplying is cleared in finally even if applying throws; in that case
        // AppearanceReplaced doesn't fire.
        IsApplying = true;
        try { ApplyInner(s); } finally { IsApplying = false; }
        AppearanceReplaced?.Invoke();
    }

    private void ApplyInner(AppearanceSnapshot s)
    {
        CueColor = NamedColorExtensions.Parse(s.CueColor);
        SongTitleColor = NamedColorExtensions.Parse(s.TitleColor);
        NotesColor = NamedColorExtensions.Parse(s.NotesColor);
        SelectionColor = SelectionColorExtensions.Parse(s.Selection);
        TagColor = TagColorExtensions.Parse(s.TagColor);
        Background = BackgroundChoiceExtensions.Parse(s.Background);
        HideSongLength = s.HideSongLength ?? false;
        HideNote1 = s.HideNote1 ?? false;
        HideNote2 = s.HideNote2 ?? false;
        PlaybackVignette = s.PlaybackVignette ?? false;
        // The received list is joined into the persisted comma form so the same parser drops
        // unknown names and appends missing columns.
        SetColumnOrder(ParseColumnOrder(s.ColumnOrder is { } co ? string.Join(",", co) : null));
        PlaybackTime = PlaybackTimeExtensions.Parse(s.PlaybackTime);
        ShowTimer = s.ShowTimer ?? false;
        // Parsed against the received order, as the constructor does against the stored one; a
        // snapshot without an order brings every field back shown.
        _showTimerFields = ParseShowTimerFields(s.ShowTimerFields is { } sf ? string.Join(",", sf) : null, s.ShowTimerOrder is { } so ? string.Join(",", so) : null);
        SaveShowTimerFields();
        SetShowTimerOrder(ParseShowTimerOrder(s.ShowTimerOrder is { } order ? string.Join(",", order) : null));
        ShowTimerAtTop = s.ShowTimerAtTop ?? false;
        ShowTimerClockSeconds = s.ShowTimerClockSeconds ?? false;
        _showTimerHidden = ParseShowTimerHidden(s.ShowTimerHidden is { } sh ? string.Join(",", sh) : null);
        SaveShowTimerHidden();
        CountIn = s.CountIn ?? false;
        // The setter turns anything but 2 into 1.
        CountInBars = s.CountInBars ?? 1;
        ArrangementBar = s.ArrangementBar ?? true;
        ArrangementBarAtTop = s.ArrangementBarAtTop ?? false;
        LyricsBar = s.LyricsBar ?? false;
        LyricsBarOnLeft = s.LyricsBarOnLeft ?? false;
        LyricsAlign = s.LyricsAlign ?? "center";
        // Clamped as at startup; the LyricsScale setter itself takes any value.
        LyricsScale = System.Math.Clamp(s.LyricsScale ?? 1.0, 0.5, 2.0);
        LyricsFit = s.LyricsFit ?? false;
        _showTimerColors = ParseShowTimerColors(s.ShowTimerColors);
        Defaults.Set(Keys.ShowTimerColors, ShowTimerColorsString(_showTimerColors));
        Raise(nameof(ShowTimerColors));
        ApplyCustomWindowFromShow(s.CustomWindow);
        SetBackgroundImage(s.BackgroundImage?.Copy());
        // The sizes below go straight into Defaults without per-key change notices; listeners
        // learn of them through LayoutRevision.
        Defaults.Set(ShowTimerHeightKey, s.ShowTimerHeight ?? DefaultShowTimerHeight);
        Defaults.Set(ArrangementBarHeightKey, s.ArrangementBarHeight ?? DefaultArrangementBarHeight);
        Defaults.Set(LyricsBarWidthKey, s.LyricsBarWidth ?? DefaultLyricsBarWidth);
        Defaults.Set("rowScale", s.RowScale);
        Defaults.Set("selectedScale", s.SelectedScale);
        Defaults.Set("titleFrac", s.TitleFrac);
        Defaults.Set("note2Frac", s.Note2Frac);
        Defaults.Set("notesScale", s.NotesScale ?? 1.325);
        Defaults.Set("lengthFrac", s.LengthFrac ?? 0.62);
        // A missing map, or a column missing from it, writes that column's default fraction.
        foreach (var c in System.Enum.GetValues<SongColumn>()) Defaults.Set("colFrac." + c.Raw(), s.ColFracs?.TryGetValue(c.Raw(), out var f) == true ? f : c.DefaultFraction());
        LayoutRevision++;
        Raise(nameof(LayoutRevision));
    }

    /// The song-list layout revision — bumped on layout changes so the list re-fits to its viewport and the
    /// row-snap re-initializes.
    public int LayoutRevision { get; private set; }

    public void BumpLayout()
    {
        LayoutRevision++;
        Raise(nameof(LayoutRevision));
    }

    /// <summary>
    /// Checks Has first so an absent key yields the caller's fallback.
    /// </summary>
    internal static double ReadDoubleOrFallback(string key, double fallback) =>
        Defaults.Has(key) ? Defaults.Double(key, fallback) : fallback;

    /// <summary>
    /// These strings are the persisted names; renaming one loses the value saved under it.
    /// </summary>
    private static class Keys
    {
        public const string CueColor = "settings.cueColor";
        public const string TitleColor = "settings.titleColor";
        public const string NotesColor = "settings.notesColor";
        public const string SelectionColor = "settings.selectionColor";
        public const string TagColor = "settings.tagColor";
        public const string Background = "settings.background";
        public const string HideSongLength = "settings.hideSongLength";
        public const string AlwaysOnTop = "settings.alwaysOnTop";
        public const string HideNote1 = "settings.hideNote1";
        public const string HideNote2 = "settings.hideNote2";
        public const string PlaybackVignette = "settings.playbackVignette";
        public const string ColumnOrder = "settings.columnOrder";
        public const string PlaybackTime = "settings.playbackTime";
        public const string ShowTimer = "settings.showTimer";
        public const string ShowTimerFields = "settings.showTimerFields";
        public const string ShowTimerOrder = "settings.showTimerOrder";
        public const string ShowTimerAtTop = "settings.showTimerAtTop";
        public const string ShowTimerColors = "settings.showTimerColors";
        public const string ShowTimerClockSeconds = "settings.showTimerClockSeconds";
        public const string ShowTimerHidden = "settings.showTimerHidden";
        public const string CountIn = "settings.countIn";
        public const string CountInBars = "settings.countInBars";
        public const string ArrangementBar = "settings.arrangementBar";
        public const string ArrangementBarAtTop = "settings.arrangementBarAtTop";
        public const string LyricsBar = "settings.lyricsBar";
        public const string LyricsBarOnLeft = "settings.lyricsBarOnLeft";
        public const string LyricsAlign = "settings.lyricsAlign";
        public const string LyricsScale = "settings.lyricsScale";
        public const string LyricsFit = "settings.lyricsFit";
        public const string BackgroundImageId = "settings.backgroundImage.id";
        public const string BackgroundImageFit = "settings.backgroundImage.fit";
        public const string BackgroundImageOpacity = "settings.backgroundImage.opacity";
        public const string BackgroundImageBlur = "settings.backgroundImage.blur";
        public const string BackgroundImageRowFill = "settings.backgroundImage.rowFill";
    }
}
