using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;
public sealed partial class EditionView : UserControl, IEditionView
{
    bool _setlistView;
    (Guid, bool)? _setlistFocus;
    readonly Window _host;
    TourOverlay? _tour;
    System.Windows.Threading.DispatcherTimer? _tourTimer;
    readonly IEditionShell _shell;
    readonly SongStore _store;
    readonly AppSettings _settings;
    readonly LiveSync _sync;
    readonly MidiControl _midi;
    readonly WindowLayout _layout;
    ModeChip _modeChip;
    StatusLights _lights;
    PairLamp _pairLamp;
    ColumnHeaderBar _columnBar;
    ShowTimerBar _timerBar;
    ProgressSheet? _scanSheet;
    ProgressSheet? _importSheet;
    bool _rebuilding;
    string? _shownError;
    bool _wasAway;
    OptionsWindow? _optionsPanel;
    long _optionsClosedAt;
    bool _gearClosesOptions;
    bool _linkCheckRunning;
    bool _pointerHidden;
    bool _appearanceCheckQueued;
    bool _menuRevealed;
    bool _altAlone;
    bool _errorQueued;
    private const double ListFade = 12;
    Guid? _scrolledTo;
    EventHandler? _glide;
    private const double ShowPlaybackFade = 0.5;
    RowDrag _drag;
    SongRowControl? _pressRow;
    Point _pressAt;

    /// <summary>
    /// The key's width holds the one-bar/two-bar digit on the ground, not on the glyph.
    /// </summary>
    private const double CountInKeyWidth = 35;

    TextBlock? _countInBars;

    /// <summary>The glyph, with the digit beside it on the one ground.</summary>
    FrameworkElement CountInIcon()
    {
        _countInBars = new TextBlock
        {
            Text = _settings.CountInBars.ToString(),
            FontFamily = RowMetrics.UiFont,
            FontSize = 14.0,
            FontWeight = FontWeights.Normal,
            Width = 9.0,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-5.0, 0, 5, 0)
        };
        Typography.SetNumeralAlignment(_countInBars, FontNumeralAlignment.Tabular);
        RowMetrics.CentreCaps(_countInBars);
        var glyph = Icons.CountIn();
        glyph.Margin = new Thickness(5.5, 0, 5.5, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(glyph);
        row.Children.Add(_countInBars);
        return row;
    }

    void WireCountInKey()
    {
        CountInButton.Click += (_, _) =>
        {
            // An Alt-click switches between one and two bars and leaves count-in on or off as it
            // is.
            ToggleCountIn(Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));
            Apply();
        };
        CountInButton.ContextMenuOpening += (_, e) =>
        {
            // Cancelling the opening shows no menu outside Check mode or while the listener lock
            // holds. ToggleCountIn uses the same guard.
            if (_store.CurrentMode != SongStore.Mode.Check || SongStore.ListenerLocked)
            {
                e.Handled = true;
                return;
            }
            var menu = CountInButton.ContextMenu;
            // The menu is rebuilt on every opening so its check mark follows the current bar
            // count.
            menu.Items.Clear();
            foreach (var bars in new[] { 1, 2 })
            {
                var item = new MenuItem { Header = bars == 1 ? "One Bar" : "Two Bars", IsChecked = _settings.CountInBars == bars };
                item.Click += (_, _) =>
                {
                    _settings.CountInBars = bars;
                    Apply();
                };
                menu.Items.Add(item);
            }
        };
        // The opening handler clears and refills this menu, so the button needs a menu before it
        // first opens.
        CountInButton.ContextMenu = new ContextMenu();
        // The template, and so Ground, exists only once the key has loaded.
        CountInButton.Loaded += (_, _) => WidenCountInKey();
    }

    /// <summary>
    /// Widen the key's ground to the key's width once its template is applied. ApplyTemplate is idempotent, so this runs at Loaded
    /// and is safe to re-run.
    /// </summary>
    void WidenCountInKey()
    {
        CountInButton.ApplyTemplate();
        // A template without a part named Ground leaves the width as it is.
        var ground = (CountInButton.Template?.FindName("Ground", CountInButton)) as System.Windows.Controls.Border;
        if (ground is not null) ground.Width = CountInKeyWidth;
    }
    void ToggleCountIn(bool bars = false)
    {
        if (_store.CurrentMode != SongStore.Mode.Check || SongStore.ListenerLocked) return;
        if (bars) _settings.CountInBars = _settings.CountInBars == 1 ? 2 : 1;
        else _settings.CountIn = !_settings.CountIn;
    }
    void ApplyCountInKey()
    {
        if (_icons.TryGetValue(CountInButton, out var icon)) icon.Opacity = _settings.CountIn ? 1.0 : 0.45;
        // Null until CountInIcon has built the digit.
        if (_countInBars != null) _countInBars.Text = _settings.CountInBars.ToString();
        CountInButton.IsEnabled = !SongStore.ListenerLocked;
        CountInButton.ToolTip = Tooltip(AppAction.ToggleCountIn);
        // A null count means no count-in. It is null when count-in is off or the mode is not
        // Check, whatever bar count is saved.
        _store.CountInBars = _settings.CountIn && _store.CurrentMode == SongStore.Mode.Check ? _settings.CountInBars : null;
        // A change in the digit can change the toolbar's width.
        QueueToolbarMinimum();
    }
    /// <summary>The bar's floor is the sum of its parts' floors: the fixed atoms it always packs. The mode chip counts only where it shows.</summary>
    bool _toolbarMinimumQueued;
    void QueueToolbarMinimum()
    {
        // Many changes in one pass share one settle. Loaded priority runs it after layout has
        // measured the DesiredSize values it reads.
        if (_toolbarMinimumQueued) return;
        _toolbarMinimumQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // The flag clears before settling, so a settle that queues again is not dropped.
            _toolbarMinimumQueued = false;
            SettleToolbarMinimum();
        });
    }
    void SettleToolbarMinimum()
    {
        // 644 is the least width the window keeps while the lyrics column shows. With the column
        // off there is no floor.
        var lyricsFloor = _settings.LyricsBar ? Math.Ceiling(644.0) : 0.0;
        if (_store.CurrentMode != SongStore.Mode.Check)
        {
            // Outside Check mode only the lyrics floor applies. It is set even before load, and
            // only when it moves by a pixel or more.
            if (Math.Abs(MinWidth - lyricsFloor) >= 1) MinWidth = lyricsFloor;
            return;
        }
        // DesiredSize means nothing before the first layout.
        if (!IsLoaded) return;
        double utility = 0;
        foreach (UIElement child in UtilityKeys.Children)
            if (child.Visibility != Visibility.Collapsed) utility += child.DesiredSize.Width;
        var own = ToolbarHost.Padding.Left + ToolbarHost.Padding.Right
            + (ModeChipHost.Visibility == Visibility.Collapsed ? 0 : ModeChipHost.DesiredSize.Width)
            + PairLampHost.Margin.Left + PairLampHost.Margin.Right + _pairLamp.LeastWidth
            + utility + UtilityKeys.Margin.Left + UtilityKeys.Margin.Right
            + StatusLightsHost.Margin.Left + StatusLightsHost.Margin.Right + _lights.LeastWidth;
        // This rounds up to a whole pixel and never goes below the lyrics floor. For example,
        // 611.3 with lyrics shown gives max(612, 644) = 644.
        own = Math.Max(Math.Ceiling(own), lyricsFloor);
        // A minimum is a property, where the reads above are layout: only a change reaches it.
        if (own > 0 && Math.Abs(own - MinWidth) >= 1) MinWidth = own;
    }
    /// <summary>Build the lyrics column: the bar with its side frame and the resize grip.</summary>
    void BuildLyricsBar()
    {
        _lyricsContent.Children.Add(_lyricsBar);
        _lyricsContent.Children.Add(_lyricsFrame);
        _lyricsContent.Children.Add(_arrangementBar.MakeResizeGrip());
        _lyricsBar.StateNow = LyricsState;
        _lyricsBar.Changed = (key, rtf, align) => _store.SetLyrics(key, rtf, align);
        _lyricsBar.Aligned = (key, align) =>
        {
            _settings.LyricsAlign = align;
            _store.SetLyricsAlign(key, align);
        };
        // Undo is recorded only for a real change while editing is open, and before the setting
        // moves.
        _lyricsBar.FitChanged = on => { if (!_store.EditingLocked && on != _settings.LyricsFit) { _store.RecordUndo(false); _settings.LyricsFit = on; } };
        _lyricsBar.SectionScaled = (key, scale, align) => _store.SetLyricsScale(key, scale, align);
        _lyricsBar.Unpinched = key => _store.ClearLyricsScale(key);
        _lyricsBar.MoveRequested = left => { if (!_store.EditingLocked && left != _settings.LyricsBarOnLeft) { _store.RecordUndo(false); _settings.LyricsBarOnLeft = left; } };
        _lyricsBar.WidthNow = static () => Defaults.Double("lyricsBarWidth", 280);
        _lyricsBar.WidthChanged = width => { _store.RecordUndo(true); Defaults.Set("lyricsBarWidth", width); LayoutLyricsWidth(); };
        _lyricsBar.ResizeEnded = () => _settings.BumpLayout();
        // The pattern binds before &&, so only N, O, Q and S reach PerformMenuShortcut.
        _lyricsBar.WindowShortcut = (key, modifiers) => key is Key.N or Key.O or Key.Q or Key.S && PerformMenuShortcut(key, modifiers);
        // The column is fitted again whenever the panel row changes size.
        PanelArea.SizeChanged += (_, _) => LayoutLyricsWidth();
    }
    /// <summary>The selected song's lyrics state, read when the bar asks for it.</summary>
    LyricsBarState LyricsState()
    {
        var light = _settings.Background.IsLight();
        // With no song selected, the key and entry are both null.
        var key = _store.CurrentSong is { } s ? _store.LyricsKey(s) : null;
        return new LyricsBarState
        {
            Key = key,
            Entry = key is null ? null : _store.LyricsEntry(key),
            Edit = !_store.EditingLocked,
            LastAlign = _settings.LyricsAlign,
            Scale = _settings.LyricsScale,
            Fit = _settings.LyricsFit,
            OnLeft = _settings.LyricsBarOnLeft,
            Ink = _settings.DefaultInk,
            Rule = RowMetrics.DividerColor(light),
            RuleWidth = RowMetrics.DividerThickness,
            Palette = new ColorChoiceList<(string Label, Color? Fill)>(NamedColor.All.Where(c => c.Kind != NamedColorKind.Gray)
                .Select(c => (c.Label(), (Color?)c.Resolve(light))).ToList())
        };
    }
    void ToggleLyrics()
    {
        if (SongStore.ListenerLocked) return;
        _settings.LyricsBar = !_settings.LyricsBar;
    }
    void ApplyLyricsKey()
    {
        _icons[LyricsButton].Opacity = _settings.LyricsBar ? 1.0 : 0.45;
        LyricsButton.IsEnabled = !SongStore.ListenerLocked;
        LyricsButton.ToolTip = Tooltip(AppAction.ToggleLyrics);
    }
    /// <summary>
    /// A plain Tab hands the keyboard to the lyrics bar when it shows, the setlist is off and editing is open.
    /// </summary>
    bool TabToLyrics(System.Windows.Input.Key key)
    {
        // Any modifier, Shift+Tab included, leaves Tab to normal focus movement.
        if (key != System.Windows.Input.Key.Tab || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None
            || SetlistOn || !_settings.LyricsBar || _store.EditingLocked) return false;
        _lyricsBar.TakeKeyboard(true);
        return true;
    }
    /// <summary>Show the lyrics column on the bar's chosen side and hide the other.</summary>
    void LayoutLyricsBar(BackgroundChoice background)
    {
        var shown = _settings.LyricsBar ? (_settings.LyricsBarOnLeft ? LyricsPanelLeft : LyricsPanelRight) : null;
        // Showing or hiding the column changes the window's floor.
        QueueToolbarMinimum();
        foreach (var panel in new[] { LyricsPanelLeft, LyricsPanelRight })
            if (panel != shown)
            {
                // A WPF element has only one parent, and the same lyrics content moves between the
                // two panels, so the hidden side gives it up before the shown side takes it. This
                // loop must run before the attach below.
                if (panel.Child is not null) panel.Child = null;
                if (panel.Visibility != Visibility.Collapsed) panel.Visibility = Visibility.Collapsed;
            }
        // With the column off, both panels are now hidden.
        if (shown is not { } shownPanel) return;
        StylePanel(shownPanel, _lyricsFrame, background);
        if (!ReferenceEquals(shownPanel.Child, _lyricsContent)) shownPanel.Child = _lyricsContent;
        if (shownPanel.Visibility != Visibility.Visible) shownPanel.Visibility = Visibility.Visible;
        LayoutLyricsWidth();
        _lyricsBar.Refresh();
    }
    /// <summary>The saved width, fitted to the spare room, with the list moved aside to make room for the column.</summary>
    void LayoutLyricsWidth()
    {
        var panel = (LyricsPanelLeft.Visibility == Visibility.Visible ? LyricsPanelLeft : LyricsPanelRight.Visibility == Visibility.Visible ? LyricsPanelRight : null);
        if (panel is null) return;
        var onLeft = ReferenceEquals(panel, LyricsPanelLeft);
        // The spare is the panel row less the insets (10 each side).
        var available = PanelArea.ActualWidth - 20;
        var saved = Defaults.Double("lyricsBarWidth", 280);
        var width = LyricsBar.WidthIn(available, saved, 8);
        // A NaN width is Auto, so the first layout always sets it. After that, only changes over
        // half a pixel are written.
        if (Math.Abs(panel.Width - width) > 0.5 || double.IsNaN(panel.Width)) panel.Width = width;
        var inset = 10.0;
        panel.Margin = onLeft ? new Thickness(inset, 0, 0, inset) : new Thickness(0, 0, inset, inset);
        // For example, a 280 width gives 10 + 280 + 8 = 298 as the list's margin on the column's
        // side.
        var beside = inset + width + 8;
        var listMargin = onLeft ? new Thickness(beside, 0, inset, inset) : new Thickness(inset, 0, beside, inset);
        if (ListPanel.Margin != listMargin) ListPanel.Margin = listMargin;
    }
    /// <summary>True when the setlist replaces the note grid in this window.</summary>
    bool SetlistOn => _setlistView && _store.CurrentMode == SongStore.Mode.Check;
    /// <summary>Toggle the setlist view; leaving it drops the focus.</summary>
    void ToggleSetlist()
    {
        if (_store.CurrentMode != SongStore.Mode.Check || SongStore.ListenerLocked) return;
        _setlistView = !_setlistView;
        // Leaving the view clears the focus, so reopening it shows no ring.
        if (!_setlistView) _setlistFocus = null;
    }
    /// <summary>Open the setlist view once an import has asked for its editor.</summary>
    void OpenSetlistAfterImport()
    {
        // The request is used up even when the view cannot open, so it never fires on a later
        // pass.
        if (!_store.SetlistEditorRequested) return;
        _store.SetlistEditorRequested = false;
        // If the view is already open, nothing changes and there is no Apply.
        if (_store.CurrentMode != SongStore.Mode.Check || SongStore.ListenerLocked || _setlistView) return;
        _setlistView = true;
        Apply();
    }
    /// <summary>Drop the view and its focus.</summary>
    void ResetSetlistView()
    {
        _setlistView = false;
        _setlistFocus = null;
    }
    /// <summary>
    /// The setlist sheet's columns: title and the two notes, with the length beside them.
    /// </summary>
    List<SongColumn> SetlistColumns()
    {
        var columns = new List<SongColumn> { SongColumn.Title, SongColumn.Note1, SongColumn.Note2 };
        // The setting hides the length column.
        if (!_settings.HideSongLength) columns.Add(SongColumn.Length);
        return columns;
    }
    /// <summary>A locator's label: its number, with its name when it has one.</summary>
    static string SetlistLabel(SongStore.SetlistLocator l) => l.Name.Length == 0 ? $"{l.Number}" : $"{l.Number} · {l.Name}";
    /// <summary>The grid's song for an id, however the order sorts now.</summary>
    Song? SetlistSong(Guid id)
    {
        // Returns null when the id is no longer in the list.
        foreach (var s in _store.Songs) if (s.Id == id) return s;
        return null;
    }
    /// <summary>One end stop's box: the song's start marker, or its end marker when end is set.</summary>
    SetlistBox SetlistBoxFor(Song song, bool end, IReadOnlyList<SongStore.SetlistLocator> locators)
    {
        string label;
        // No Backing Track wins over any end marker. A marker number with no matching locator
        // shows as the bare number.
        if (end) label = song.NoPlayback ? "No Backing Track" : song.LengthEndMarker is { } n
            ? locators.Where(l => l.Number == n).Select(SetlistLabel).FirstOrDefault() ?? $"{n}" : "None";
        else label = locators.Where(l => l.Number == song.Marker).Select(SetlistLabel).FirstOrDefault() ?? $"{song.Marker}";
        var light = _settings.IsLightBackground;
        // The plate is the toolbar's brush laid over the panel colour.
        var plate = System.Windows.Application.Current.TryFindResource("ToolbarPlate") as Brush ?? Brushes.Transparent;
        // A plate that is not a solid brush cannot be blended, so the panel colour is used alone.
        var ground = plate is SolidColorBrush solid
            ? AppTheme.Over(solid.Color, _settings.Background.PanelColor()) : _settings.Background.PanelColor();
        var key = (song.Id, end);
        // Boxes are cached by song id and side, so the Pressed handler is wired once per box and
        // the box survives rebuilds.
        if (!_setlistBoxes.TryGetValue(key, out var box))
        {
            box = new SetlistBox();
            var id = song.Id;
            box.Pressed += b => { _setlistFocus = (id, end); OpenSetlistMenu(b, id, end); ShowSetlistFocus(); };
            _setlistBoxes[key] = box;
        }
        var ink = light ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White;
        box.Update(
            label,
            RowMetrics.Solid(AppTheme.WithOpacity(ink, RowMetrics.MacInk), ground), RowMetrics.SecondaryInk(light, ground),
            plate, RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.10164), ground),
            focused: _setlistFocus is { } f && f == key, enabled: !SongStore.ListenerLocked);
        // Marks this box as used in the current pass. PruneSetlistBoxes drops every unmarked box,
        // so it must run only after every SetlistBoxFor call of a rebuild.
        _setlistBoxesShown.Add(key);
        return box.Detached();
    }
    /// <summary>Repaint the focus ring on every box in place.</summary>
    void ShowSetlistFocus()
    {
        foreach (var ((id, end), box) in _setlistBoxes) box.SetFocused(_setlistFocus is { } f && f == (id, end));
    }
    /// <summary>Drop the boxes no song uses anymore.</summary>
    void PruneSetlistBoxes()
    {
        // The keys are copied first because a dictionary cannot be changed while its keys are
        // enumerated.
        foreach (var k in _setlistBoxes.Keys.Where(k => !_setlistBoxesShown.Contains(k)).ToList()) _setlistBoxes.Remove(k);
        // Cleared so the next pass starts with no box marked.
        _setlistBoxesShown.Clear();
    }
}
