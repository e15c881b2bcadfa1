using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Views;

public sealed partial class EditionView : UserControl, IEditionView
{
    private System.Windows.Controls.TextBlock _countInBars;

    private const double CountInKeyWidth = 35;             // wide enough for the bar-count readout beside the pulse

    private bool _toolbarMinimumQueued;           // one measure per layout turn, however many keys a change touches

    private bool _setlistView;
    private (Guid Id, bool End)? _setlistFocus;
    private readonly Window _host;
    private TourOverlay _tour;
    private System.Windows.Threading.DispatcherTimer _tourTimer;
    private readonly IEditionShell _shell;
    private readonly SongStore _store;
    private readonly AppSettings _settings;
    private readonly ReaperSync _sync;
    private readonly MidiControl _midi;
    private readonly WindowLayout _layout;
    private ModeChip _modeChip;
    private StatusLights _lights;
    private PairLamp _pairLamp;
    private ColumnHeaderBar _columnBar;
    private ShowTimerBar _timerBar;
    private ProgressSheet _scanSheet;
    private ProgressSheet _importSheet;
    private bool _rebuilding;
    private string _shownError;
    private bool _wasAway;
    private OptionsWindow _optionsPanel;
    private long _optionsClosedAt;
    private bool _gearClosesOptions;
    private bool _linkCheckRunning;
    private bool _pointerHidden;
    private bool _appearanceCheckQueued;
    private bool _menuRevealed;
    private bool _altAlone;
    private bool _errorQueued;
    private const double ListFade = 12;
    private Guid? _scrolledTo;
    private EventHandler _glide;
    private const double ShowPlaybackFade = 0.5;
    private RowDrag _drag;
    private SongRowControl _pressRow;
    private Point _pressAt;

    private System.Windows.FrameworkElement CountInIcon()
    {
        _countInBars = new System.Windows.Controls.TextBlock
        {
            Text = _settings.CountInBars.ToString(), FontFamily = RowMetrics.UiFont, FontSize = 14,
            FontWeight = System.Windows.FontWeights.Normal,
            Width = 9, TextAlignment = System.Windows.TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(-5, 0, 5, 0),
        };
        // Tabular digits keep 1 and 2 the same width in the fixed 9px slot, so the key doesn't
        // shift when the count changes.
        System.Windows.Documents.Typography.SetNumeralAlignment(_countInBars, System.Windows.FontNumeralAlignment.Tabular);
        RowMetrics.CentreCaps(_countInBars);
        var bars = Icons.CountIn();
        bars.Margin = new System.Windows.Thickness(5.5, 0, 5.5, 0);
        var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        panel.Children.Add(bars);
        panel.Children.Add(_countInBars);
        return panel;
    }

    private void WireCountInKey()
    {
        CountInButton.Click += (_, _) => { ToggleCountIn((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0); Apply(); };
        CountInButton.ContextMenuOpening += (_, e) =>
        {
            // Handled stops the menu opening outside edition mode or while the listener is locked.
            if (_store.CurrentMode != VelteVo.Reaper.Core.SongStore.Mode.Check || VelteVo.Reaper.Core.SongStore.ListenerLocked) { e.Handled = true; return; }
            var menu = CountInButton.ContextMenu;
            menu.Items.Clear();
            // Rebuilt on every opening so the check mark follows the current count. Each item's
            // handler captures its own bars value.
            foreach (var bars in new[] { 1, 2 })
            {
                var item = new MenuItem { Header = bars == 1 ? "One Bar" : "Two Bars", IsChecked = _settings.CountInBars == bars };
                item.Click += (_, _) => { _settings.CountInBars = bars; Apply(); };
                menu.Items.Add(item);
            }
        };
        // The opening handler clears and refills this menu, so it has to exist before the first
        // right-click.
        CountInButton.ContextMenu = new System.Windows.Controls.ContextMenu();
        CountInButton.Loaded += (_, _) => WidenCountInKey();
    }

    /// widens the key's Ground so the count fits beside its pulse
    private void WidenCountInKey()
    {
        // The template parts don't exist until the template is applied, so FindName would return
        // null without this.
        CountInButton.ApplyTemplate();
        // If the template has no Border named Ground, the key keeps its template width.
        if ((CountInButton.Template?.FindName("Ground", CountInButton) as System.Windows.Controls.Border) is { } ground) ground.Width = CountInKeyWidth;
    }

    // the key's action: Alt steps the bar count instead, 1 <-> 2
    private void ToggleCountIn(bool stepBars = false)
    {
        if (_store.CurrentMode != VelteVo.Reaper.Core.SongStore.Mode.Check || VelteVo.Reaper.Core.SongStore.ListenerLocked) return;
        // Any count other than 1 steps to 1.
        if (stepBars) _settings.CountInBars = _settings.CountInBars == 1 ? 2 : 1;
        else _settings.CountIn = !_settings.CountIn;
    }

    private void ApplyCountInKey()
    {
        if (_icons.TryGetValue(CountInButton, out var icon)) icon.Opacity = _settings.CountIn ? 1.0 : 0.45;
        if (_countInBars is not null) _countInBars.Text = _settings.CountInBars.ToString();                   // reads live whatever the state
        CountInButton.IsEnabled = !VelteVo.Reaper.Core.SongStore.ListenerLocked;
        CountInButton.ToolTip = Tooltip(VelteVo.Reaper.Core.AppAction.ToggleCountIn);
        // the bars the playback counts in, only while counting in and in edition mode
        _store.CountInBars = _settings.CountIn && _store.CurrentMode == VelteVo.Reaper.Core.SongStore.Mode.Check ? _settings.CountInBars : null;
        // The count digit can change the key's width, so the toolbar floor is measured again.
        QueueToolbarMinimum();
    }

    private void QueueToolbarMinimum()
    {
        if (_toolbarMinimumQueued) return;   // one pass already waiting
        _toolbarMinimumQueued = true;
        // Loaded priority runs after the pending layout pass, so the DesiredSize values summed
        // below are current. The flag is cleared before measuring so a change made during the pass
        // can queue another.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _toolbarMinimumQueued = false;
            SettleToolbarMinimum();
        });
    }

    private void SettleToolbarMinimum()
    {
        // the floor of the window: the toolbar's content width, and the lyrics panels' page
        double floor = _settings.LyricsBar ? System.Math.Ceiling(644.0) : 0;
        if (_store.CurrentMode != SongStore.Mode.Check)
        {
            // Outside edition mode the toolbar doesn't count, only the lyrics floor. The 1px
            // tolerance keeps sub-pixel noise from resetting MinWidth and relaying out the window.
            if (System.Math.Abs(MinWidth - floor) >= 1) MinWidth = floor;
            return;
        }
        // Before load, every DesiredSize is zero, so measuring would shrink the minimum.
        if (!IsLoaded) return;
        double keys = 0;
        // Only collapsed keys are skipped; a hidden key still takes room and is counted.
        foreach (UIElement child in UtilityKeys.Children)
            if (child.Visibility != Visibility.Collapsed) keys += child.DesiredSize.Width;
        // For example, padding 8+8, chip 60, lamp margins 6+6 and least width 40, keys 320, key
        // margins 4+4, lights margins 6+6 and least width 150 sum to 618; with the lyrics bar on
        // the floor of 644 wins.
        double toolbarWidth = ToolbarHost.Padding.Left + ToolbarHost.Padding.Right
            + (ModeChipHost.Visibility == Visibility.Collapsed ? 0 : ModeChipHost.DesiredSize.Width)
            + PairLampHost.Margin.Left + PairLampHost.Margin.Right + _pairLamp.LeastWidth
            + keys + UtilityKeys.Margin.Left + UtilityKeys.Margin.Right
            + StatusLightsHost.Margin.Left + StatusLightsHost.Margin.Right + _lights.LeastWidth;
        double width = System.Math.Max(System.Math.Ceiling(toolbarWidth), floor);
        // A zero width leaves MinWidth as it was.
        if (width > 0 && System.Math.Abs(width - MinWidth) >= 1) MinWidth = width;
    }

    #region lyrics bar

    private void BuildLyricsBar()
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
        _lyricsBar.FitChanged = on =>
        {
            if (_store.EditingLocked || on == _settings.LyricsFit) return;
            // The undo point is recorded before the setting changes, so undo restores the previous
            // fit. Repeats of the current value record nothing.
            _store.RecordUndo(false);
            _settings.LyricsFit = on;
        };
        _lyricsBar.SectionScaled = (key, scale, align) => _store.SetLyricsScale(key, scale, align);
        _lyricsBar.Unpinched = key => _store.ClearLyricsScale(key);
        _lyricsBar.MoveRequested = left =>
        {
            if (_store.EditingLocked || left == _settings.LyricsBarOnLeft) return;
            _store.RecordUndo(false);
            _settings.LyricsBarOnLeft = left;
        };
        // the width read through the same default the page's layout pass uses, so the grip's own clamp matches what's on screen
        _lyricsBar.WidthNow = () => Defaults.Double(AppSettings.LyricsBarWidthKey, AppSettings.DefaultLyricsBarWidth);
        _lyricsBar.WidthChanged = width =>
        {
            _store.RecordUndo(true);
            Defaults.Set(AppSettings.LyricsBarWidthKey, width);
            // The panel resizes live during the drag; the full page layout waits for ResizeEnded.
            LayoutLyricsWidth();
        };
        _lyricsBar.ResizeEnded = () => _settings.BumpLayout();          // the whole page sizes itself to the bar one last time, on release
        // the window's menu shortcuts on N, O, Q and S pass through from the bar
        _lyricsBar.WindowShortcut = (key, modifiers) => (key is System.Windows.Input.Key.N or System.Windows.Input.Key.O or System.Windows.Input.Key.Q or System.Windows.Input.Key.S) && PerformMenuShortcut(key, modifiers);
        PanelArea.SizeChanged += (_, _) => LayoutLyricsWidth();                 // the drag's clamp tracks the window
    }

    /// the bar's whole state, read at layout passes and at edit time
    private LyricsBarState LyricsState()
    {
        var light = VelteVo.Reaper.Core.BackgroundChoiceExtensions.IsLight(_settings.Background);
        // With no current song, the key and entry are both null.
        var key = _store.CurrentSong is { } current ? _store.LyricsKey(current) : null;
        return new LyricsBarState
        {
            Key = key,
            Entry = key is null ? null : _store.LyricsEntry(key),
            Edit = !_store.EditingLocked,
            LastAlign = _settings.LyricsAlign, Scale = _settings.LyricsScale, Fit = _settings.LyricsFit, OnLeft = _settings.LyricsBarOnLeft,
            Ink = _settings.DefaultInk,
            Rule = RowMetrics.DividerColor(light), RuleWidth = RowMetrics.DividerThickness,
            // every named colour but the greys, resolved for the current light
            Palette = new ColorChoiceList<(string, Color?)>(NamedColor.All.Where(c => c.Kind != NamedColorKind.Gray).Select(c => (c.Label(), c.Resolve(light))).ToList()),
        };
    }

    private void ToggleLyrics()
    {
        if (VelteVo.Reaper.Core.SongStore.ListenerLocked) return;
        _settings.LyricsBar = !_settings.LyricsBar;
    }

    private void ApplyLyricsKey()
    {
        _icons[LyricsButton].Opacity = _settings.LyricsBar ? 1.0 : 0.45;
        LyricsButton.IsEnabled = !VelteVo.Reaper.Core.SongStore.ListenerLocked;
        LyricsButton.ToolTip = Tooltip(VelteVo.Reaper.Core.AppAction.ToggleLyrics);
    }

    private bool TabToLyrics(System.Windows.Input.Key key)
    {
        // Only a bare Tab moves into the bar; Shift+Tab and other chords pass on.
        if (key != System.Windows.Input.Key.Tab || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return false;
        if (SetlistOn || !_settings.LyricsBar || _store.EditingLocked) return false;
        _lyricsBar.TakeKeyboard(true);
        return true;
    }

    private void LayoutLyricsBar(VelteVo.Reaper.Core.BackgroundChoice background)
    {
        var show = _settings.LyricsBar ? (_settings.LyricsBarOnLeft ? LyricsPanelLeft : LyricsPanelRight) : null;
        // Queued before the early return, so hiding the bar also drops the lyrics floor.
        QueueToolbarMinimum();                       // the lyrics panels' floor is one page, so the bar's state settles the window floor too
        foreach (var side in new[] { LyricsPanelLeft, LyricsPanelRight })
            if (!ReferenceEquals(side, show))        // hidden and emptied
            {
                if (side.Child is not null) side.Child = null;
                if (side.Visibility != Visibility.Collapsed) side.Visibility = Visibility.Collapsed;
            }
        if (show is not { } panel) return;
        StylePanel(panel, _lyricsFrame, background);
        if (!ReferenceEquals(panel.Child, _lyricsContent)) panel.Child = _lyricsContent;
        if (panel.Visibility != Visibility.Visible) panel.Visibility = Visibility.Visible;
        LayoutLyricsWidth();
        _lyricsBar.Refresh();
    }

    private void LayoutLyricsWidth()
    {
        var panel = LyricsPanelLeft.Visibility == Visibility.Visible ? LyricsPanelLeft
                 : LyricsPanelRight.Visibility == Visibility.Visible ? LyricsPanelRight : null;
        if (panel is null) return;
        bool onLeft = ReferenceEquals(panel, LyricsPanelLeft);
        const double gap = 10;
        // With PanelArea 1000 wide, 980 is available; a wanted 280 that fits gives a list margin
        // of 10 + 280 + 8 = 298 on the bar's side.
        double available = PanelArea.ActualWidth - 2 * gap;
        double wanted = Defaults.Double(AppSettings.LyricsBarWidthKey, AppSettings.DefaultLyricsBarWidth);
        double width = LyricsBar.WidthIn(available, wanted, 8);
        // A NaN Width is WPF's Auto, so the first pass always sets it; after that, only changes
        // over half a pixel are applied.
        if (System.Math.Abs(panel.Width - width) > 0.5 || double.IsNaN(panel.Width)) panel.Width = width;
        panel.Margin = onLeft ? new Thickness(gap, 0, 0, gap) : new Thickness(0, 0, gap, gap);
        // the list panel clears the bar on its side
        double clear = gap + width + 8;
        var margin = onLeft ? new Thickness(clear, 0, gap, gap) : new Thickness(gap, 0, clear, gap);
        if (ListPanel.Margin != margin) ListPanel.Margin = margin;
    }

    #endregion

    private bool SetlistOn => _setlistView && _store.CurrentMode == SongStore.Mode.Check;

    // The key's action - the setlist editor view toggling on a key. Edition mode only.
    private void ToggleSetlist()
    {
        if (_store.CurrentMode != VelteVo.Reaper.Core.SongStore.Mode.Check || VelteVo.Reaper.Core.SongStore.ListenerLocked) return;
        _setlistView = !_setlistView;
        // leaving the setlist editor drops the focused box
        if (!_setlistView) _setlistFocus = null;
    }

    // An import that asked for the setlist editor opens it once, in edition mode.
    private void OpenSetlistAfterImport()
    {
        // The request is cleared before the checks, so it is spent even when the editor can't open
        // now.
        if (!_store.SetlistEditorRequested) return;
        _store.SetlistEditorRequested = false;
        if (_store.CurrentMode != VelteVo.Reaper.Core.SongStore.Mode.Check || VelteVo.Reaper.Core.SongStore.ListenerLocked || _setlistView) return;
        _setlistView = true;
        Apply();
    }

    private void ResetSetlistView()
    {
        _setlistView = false;
        _setlistFocus = null;
    }

    // the setlist editor's columns - the length only when song lengths are shown
    private List<SongColumn> SetlistColumns()
    {
        var columns = new List<VelteVo.Reaper.Core.SongColumn> { VelteVo.Reaper.Core.SongColumn.Title, VelteVo.Reaper.Core.SongColumn.Note1, VelteVo.Reaper.Core.SongColumn.Note2 };
        if (!_settings.HideSongLength) columns.Add(VelteVo.Reaper.Core.SongColumn.Length);
        return columns;
    }

    // a marker or region's label: its number, R-prefixed for a region, and its name when it has one
    private static string SetlistLabel(SongStore.SetlistLocator l)
        => l.IsRegion ? (l.Name.Length == 0 ? $"R{l.Number}" : $"R{l.Number} · {l.Name}") : (l.Name.Length == 0 ? $"{l.Number}" : $"{l.Number} · {l.Name}");

    // the setlist's song by id
    private Song? SetlistSong(Guid id)
    {
        // The first song with the id wins; null when none matches.
        foreach (var song in _store.Songs) if (song.Id == id) return song;
        return null;
    }

    // A song's start or end box in the setlist editor, made once per slot and refreshed on every pass.
    private SetlistBox SetlistBoxFor(Song song, bool end, IReadOnlyList<SongStore.SetlistLocator> locators)
    {
        string text;
        if (end)
        {
            // the end box names the song's end marker, else "None"; a song without playback has no backing track
            text = !song.NoPlayback
                ? (song.LengthEndMarker is { } n ? locators.Where(l => l.Number == n).Select(SetlistLabel).FirstOrDefault() ?? $"{n}" : "None")
                : "No Backing Track";
        }
        else if (song.Kind == SongKind.Region)
            text = _store.SetlistRegions.Where(l => l.Number == song.Marker).Select(SetlistLabel).FirstOrDefault() ?? $"R{song.Marker}";
        else
            text = locators.Where(l => l.Number == song.Marker).Select(SetlistLabel).FirstOrDefault() ?? $"{song.Marker}";   // the project's marker, else its number
        var light = _settings.IsLightBackground;
        // the toolbar plate over the panel colour is the ground the box's colours are solidified against
        var plate = Application.Current.TryFindResource("ToolbarPlate") as Brush ?? Brushes.Transparent;
        var ground = plate is SolidColorBrush solid
            ? AppTheme.Over(solid.Color, VelteVo.Reaper.Core.BackgroundChoiceExtensions.PanelColor(_settings.Background))
            : VelteVo.Reaper.Core.BackgroundChoiceExtensions.PanelColor(_settings.Background);
        // Keyed by song and end, so each song keeps two boxes across passes. The press handler is
        // attached once, at creation, capturing only the id and end.
        var slot = (song.Id, end);
        if (!_setlistBoxes.TryGetValue(slot, out var box))
        {
            box = new SetlistBox();
            var id = song.Id;
            box.Pressed += clicked =>
            {
                // Focus is stored before the menu opens, so ShowSetlistFocus marks the pressed
                // box.
                _setlistFocus = (id, end);
                OpenSetlistMenu(clicked, id, end);
                ShowSetlistFocus();
            };
            _setlistBoxes[slot] = box;
        }
        var ink = light ? Colors.Black : Colors.White;
        box.Update(
            text, RowMetrics.Solid(AppTheme.WithOpacity(ink, RowMetrics.MacInk), ground), RowMetrics.SecondaryInk(light, ground), plate,
            RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.10164), ground),
            _setlistFocus == slot, !VelteVo.Reaper.Core.SongStore.ListenerLocked);
        _setlistBoxesShown.Add(slot);
        return box.Detached();
    }

    // marks the focused box and clears the rest
    private void ShowSetlistFocus()
    {
        // Walks every box made so far, shown or not; a null focus clears them all.
        foreach (var (slot, box) in _setlistBoxes)
            box.SetFocused(_setlistFocus == slot);
    }
}
