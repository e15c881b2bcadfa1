/*
 * Builds and runs the menus, keyboard handling and chrome of the REAPER edition view. Setlist
 * boxes are kept in _setlistBoxes, keyed by song id and a flag that is false for the start box and
 * true for the end box. _setlistFocus holds the focused key. HandleSetlistKey reads that focus and
 * routes keys to TabSetlist, which moves it, or to OpenSetlistMenu, which builds a ContextMenu
 * through a SetlistMenuBuilder. The constructor stores its collaborators, creates the bars and
 * lights, and hooks store prompts and window events, then calls Apply last. PublishChromeBrushes
 * writes shared application resources, such as "ToolbarPlate", which RecordLetter and
 * BuildRecordChip read back by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Licensing;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Views;

public sealed partial class EditionView : UserControl, IEditionView
{
    private readonly LyricsBar _lyricsBar = new();
    private readonly Grid _lyricsContent = new();
    private readonly Border _lyricsFrame = new();
    /// <summary>
    /// Key is (song id, end flag): TabSetlist adds false for a song's start box and true for its
    /// end box, and OpenSetlistMenu gets the flag as its end argument.
    /// </summary>
    private readonly Dictionary<(Guid, bool), SetlistBox> _setlistBoxes = new();
    /// <summary>
    /// Keys marked as shown since the last prune; a box survives PruneSetlistBoxes only if its key
    /// was added here in between.
    /// </summary>
    private readonly HashSet<(Guid, bool)> _setlistBoxesShown = new();
    /// <summary>Dissolves the marked pairs of Setlist boxes no longer on screen.</summary>
    private void PruneSetlistBoxes()
    {
        // ToList takes a copy of the keys first, because removing from a dictionary while
        // enumerating its keys would throw. Example: boxes A, B and C with only A shown leaves
        // just A, then the shown set is emptied.
        foreach (var key in _setlistBoxes.Keys.Where(k => !_setlistBoxesShown.Contains(k)).ToList())
            _setlistBoxes.Remove(key);
        _setlistBoxesShown.Clear();
    }

    /// <summary>Opens the start or end menu of a song's Setlist box.</summary>
    private void OpenSetlistMenu(SetlistBox box, Guid id, bool end)
    {
        var builder = new SetlistMenuBuilder { Owner = this, id = id };
        // No menu opens while the listener is locked, when the id matches no Setlist song, or for
        // a note row.
        if (SongStore.ListenerLocked || SetlistSong(builder.id) is not { } song || song.IsNoteRow) return;
        builder.song = song;
        var locators = _store.SetlistLocators;
        builder.menu = new ContextMenu
        {
            PlacementTarget = box,
            Placement = PlacementMode.Bottom,
            MinWidth = box.ActualWidth,
            Style = (Style)FindResource("SetlistContextMenu"),
            MaxHeight = 322,
        };
        builder.settled = false;
        if (end)
        {
            var endMenu = new EndSetlistMenuContext { Owner = builder };
            // The cast to double? makes FirstOrDefault give null rather than 0 when no locator
            // counts as this song's marker.
            endMenu.start = locators.Where(builder.IsSongMarker).Select(l => (double?)l.Beats).FirstOrDefault();
            endMenu.next = _store.SetlistNextStart(builder.song, locators);
            endMenu.endNumber = builder.song.LengthEndMarker;
            // "No Backing Track" is checked when playback is off. "None" is checked only when
            // playback is on and there is no end marker, so at most one of the two is checked.
            builder.AddCheckedItem("No Backing Track", builder.song.NoPlayback, builder.SetEndNoBackingTrack);
            builder.AddCheckedItem("None", !builder.song.NoPlayback && !endMenu.endNumber.HasValue, builder.ClearSetlistEnd);
            builder.menu.Items.Add(new Separator());
            // Free end locators are offered only from those the end menu judges in range; the
            // locators after the start are passed as well.
            builder.AddSetlistLocators(_store.SetlistFreeEnds(builder.song, locators.Where(endMenu.IsInRange)),
                                       locators.Where(endMenu.IsAfterStart), endMenu.AddLocatorItem);
        }
        else
        {
            var groups = new SetlistGroupMenu { Owner = builder };
            var freeMarkers = _store.SetlistFreeStarts(builder.song, locators);
            var freeRegions = _store.SetlistFreeStarts(builder.song, _store.SetlistRegions);
            // Region songs list regions first and markers second; every other song lists markers
            // first. For example, a marker song shows free markers, then a separator, then free
            // regions.
            groups.isRegion = builder.song.Kind == SongKind.Region;
            var (firstFree, firstAll) = groups.isRegion ? (freeRegions, _store.SetlistRegions) : (freeMarkers, locators);
            var (secondFree, secondAll) = groups.isRegion ? (freeMarkers, locators) : (freeRegions, _store.SetlistRegions);
            groups.AddGroupItems(firstFree, firstAll);
            // The separator depends on the full marker and region lists, not on the free ones.
            if (firstAll.Count > 0 && secondAll.Count > 0) builder.menu.Items.Add(new Separator());
            groups.AddGroupItems(secondFree, secondAll);
        }
        // When nothing was added, the menu is never opened and no handlers are attached.
        if (builder.menu.Items.Count == 0) return;
        builder.menu.Opened += builder.OnMenuOpened;
        builder.menu.PreviewKeyDown += builder.OnMenuKeyDown;
        builder.menu.Closed += builder.OnMenuClosed;
        // Handlers are attached before IsOpen is set, so the builder already receives the Opened
        // event.
        builder.menu.IsOpen = true;
    }

    /// <summary>Moves the Setlist focus to the next or previous box, starting at the current song.</summary>
    private void TabSetlist(bool backwards)
    {
        // Tab order follows the store's song order, skipping note rows. Each song gets its start
        // box, and non-region songs also get an end box. Example: marker song S then region R
        // gives (S,start), (S,end), (R,start).
        var order = new List<(Guid, bool)>();
        foreach (var song in _store.Songs)
        {
            if (song.IsNoteRow) continue;
            order.Add((song.Id, false));
            if (song.Kind != SongKind.Region) order.Add((song.Id, true));
        }
        if (order.Count == 0) return;
        var index = _setlistFocus is { } focus ? order.IndexOf(focus) : -1;
        // With no focus, or a focus that is no longer in the order, focus starts at the current
        // song's start box; failing that, at the last box when going backwards and the first box
        // otherwise.
        if (index < 0)
        {
            _setlistFocus = _store.CurrentSong is { } current && order.Contains((current.Id, false))
                ? (current.Id, false)
                : backwards ? order[^1] : order[0];
        }
        else
        {
            var next = backwards ? index - 1 : index + 1;
            // No wrap-around: from index 0 going backwards, next is -1 and the focus stays put.
            if (next >= 0 && next < order.Count) _setlistFocus = order[next];
        }
        ShowSetlistFocus();
        // Scrolling waits for Loaded priority, so pending layout has run. The box is looked up
        // only then, and nothing happens if the key has no box.
        Dispatcher.BeginInvoke(() =>
        {
            if (_setlistFocus is { } key && _setlistBoxes.TryGetValue(key, out var box)) box.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Keyboard navigation of the Setlist boxes; returns whether the key was used.</summary>
    private bool HandleSetlistKey(Key key, KeyEventArgs e)
    {
        if (!SetlistOn) return false;
        // A focus whose song has left the Setlist is dropped before any key uses it.
        if (_setlistFocus is { } stale && SetlistSong(stale.Item1) is null) _setlistFocus = null;
        var modifiers = Keyboard.Modifiers;
        // Shift alone still counts as plain, which is what lets Shift+Tab below move backwards.
        var plain = (modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) == 0;
        if (_setlistFocus is { } focus && plain)
        {
            switch (key)
            {
                case Key.Left:
                    TabSetlist(true);
                    return true;
                case Key.Right:
                    TabSetlist(false);
                    return true;
                case Key.Return:
                case Key.Up:
                case Key.Down:
                    // Return, Up and Down open the focused box's menu. Auto-repeats are still
                    // consumed, so a held key does not reopen the menu.
                    if (!e.IsRepeat && _setlistBoxes.TryGetValue(focus, out var box))
                        OpenSetlistMenu(box, focus.Item1, focus.Item2);
                    return true;
                case Key.Escape:
                    _setlistFocus = null;
                    ShowSetlistFocus();
                    return true;
            }
        }
        // Tab works even with no focus; TabSetlist then chooses the starting box.
        if (key == Key.Tab && plain)
        {
            TabSetlist((modifiers & ModifierKeys.Shift) != 0);
            return true;
        }
        // O needs no modifiers at all, Shift included. It toggles the current song's enabled
        // state, and repeats are swallowed without toggling again.
        if (modifiers == ModifierKeys.None && key == Key.O && !SongStore.ListenerLocked && _store.CurrentSong is { } current)
        {
            if (e.IsRepeat) return true;
            _store.ToggleEnabled(current);
            Apply();
            return true;
        }
        return false;
    }

    private readonly ReaperPresence _presence = new();
    private readonly GlobalKeyHook _globalKeys = new();
    private readonly Grid _timerPanelContent = new();
    private readonly Border _timerFrame = new();
    private readonly ArrangementBar _arrangementBar = new();
    private readonly Grid _arrangementContent = new();
    private readonly Border _arrangementFrame = new();

    private readonly List<SongRowControl> _rowPool = new();
    private readonly BackgroundImageLayer _backdrop = new();
    private readonly Dictionary<Button, FrameworkElement> _icons = new();
    private readonly DispatcherTimer _exitCrossHide = new() { Interval = TimeSpan.FromSeconds(3) };

    public EditionView(Window host, WindowLayout layout, SongStore store, AppSettings settings,
                       ReaperSync sync, MidiControl midi, IEditionShell shell)
    {
        _host = host;
        _layout = layout;
        _shell = shell;
        _store = store;
        _settings = settings;
        _sync = sync;
        _midi = midi;
        InitializeComponent();

        _modeChip = new ModeChip();
        _lights = new StatusLights(_presence, _sync, _store, _settings);
        _pairLamp = new PairLamp(_settings);
        _lights.Pair = _pairLamp;
        _columnBar = new ColumnHeaderBar(_settings, _store);
        _timerBar = new ShowTimerBar(_store, _settings);
        // The timer bar's schedule request is forwarded to ScheduleShowStart.
        _timerBar.ScheduleRequested += (_, _) => ScheduleShowStart();
        _timerPanelContent.Children.Add(_timerBar);
        _timerPanelContent.Children.Add(_timerFrame);
        BuildArrangementBar();
        BuildLyricsBar();
        ModeChipHost.Content = _modeChip;
        PairLampHost.Content = _pairLamp;

        Toolbar.Height            = 38;
        ContentHost.SizeChanged  += (_, _) => ApplyShowLight(_settings.Background);
        StatusLightsHost.Content  = _lights;

        // The store asks its questions through these callbacks, so its prompts appear as sheets
        // over the host window.
        _store.AskDiscard = () => AskDiscard();
        _store.AskOpenForeignShow = daw =>
        {
            var name = ShowFile.DawName(daw);
            // When DawName returns null, a generic message is shown instead of naming the other
            // edition.
            var reason = name is null ? "This Show was made with another edition of VelteVo."
                                      : $"This Show was made with VelteVo for {name}.";
            return Sheets.Confirm(_host, _settings, reason, "Song names, Cues, Notes and appearance open normally.",
                                  "Open Anyway", "Cancel");
        };
        _store.AskOpenNewerShow = () => Sheets.Confirm(_host, _settings, "This Show was made with a newer version of VelteVo.",
                                  "Parts of it may not appear.", "Open Anyway", "Cancel");
        ColumnBarHost.Content       = _columnBar;
        Backdrop.Child            = _backdrop;
        // The moved column's two tuple values are passed straight to MoveColumn.
        _columnBar.ColumnMoved += (_, args) => MoveColumn(args.Item1, args.Item2);
        _store.WindowFrameProvider = () => _layout.CurrentFrame();

        BuildIcons();
        WireCommands();
        WireObservers();
        _host.Deactivated += OnHostDeactivated;
        _host.Activated += OnHostActivated;
        _layout.PropertyChanged += OnLayoutChanged;
        Pairing.Shared.PropertyChanged += OnPairingRoleChanged;
        // The caption menu width follows the menu bar only when the host is a MainWindow; for
        // other hosts the as-cast gives null and nothing happens.
        MainMenu.SizeChanged  += (_, _) => (_host as MainWindow)?.SetCaptionMenuWidth(MainMenu.ActualWidth);
        // Choosing an item hands keyboard focus back to the window, unless a submenu is still open.
        MainMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((_, _) =>
            Dispatcher.BeginInvoke(() =>
            {
                if (!MainMenu.IsKeyboardFocusWithin) return;
                if (MainMenu.Items.OfType<MenuItem>().Any(item => item.IsSubmenuOpen)) return;
                var window = Window.GetWindow(this);
                if (window is not null) Keyboard.Focus(window);
            }, DispatcherPriority.Input)));
        // Once the revealed menu bar loses focus with no submenu open, it hides again.
        MainMenu.LostKeyboardFocus += (_, _) =>
        {
            if (!_menuRevealed) return;
            if (MainMenu.Items.OfType<MenuItem>().Any(item => item.IsSubmenuOpen)) return;
            _menuRevealed = false;
            RefreshMenuBar();
        };
        // Apply runs once at the end, after every handler and observer is wired.
        Apply();
    }

    private void BuildIcons()
    {
        SetButtonIcon(SetlistButton, Icons.SetlistList()); SetButtonIcon(ScanButton, Icons.Scan());
        SetButtonIcon(ExitShowButton, Icons.Cross());
        SetButtonIcon(ArrangementButton, Icons.Arrangement());
        SetButtonIcon(LyricsButton, Icons.Lyrics());
        SetButtonIcon(ShowTimerButton, Icons.Stopwatch());
        SetButtonIcon(ShowTimerResetButton, Icons.Reset());
        SetButtonIcon(StripButton, Icons.Strip());
        SetButtonIcon(FullScreenButton, Icons.FullScreen());
        SetButtonIcon(CountInButton, CountInIcon()); SetButtonIcon(MetronomeButton, Icons.Metronome());
        SetButtonIcon(OptionsButton, Icons.Gear());
        // The record button gets no icon here; its content comes from BuildRecordChip.
        RecordButton.Padding = new Thickness(0);
        RecordButton.Background = Brushes.Transparent;
    }

    private void BuildRecordChip(bool light, bool bare = false)
    {
        // Only the right-hand corners are rounded. With bare set, the toolbar plate background is
        // left out.
        RecordButton.Content = new Border
        {
            Width = 26, Height = 22,
            CornerRadius = new CornerRadius(0, 5, 5, 0),
            Background = bare ? Brushes.Transparent : (Brush)Application.Current.Resources["ToolbarPlate"],
            Child = RecordLetter(light),
        };
    }

    private TextBlock RecordLetter(bool light)
    {
        var letter = new TextBlock
        {
            Text = "R", FontFamily = RowMetrics.UiFont, FontSize = 14, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(_store.RecordArmed
                ? AppTheme.Red(light)
                : RowMetrics.SecondaryInk(light, AppTheme.Over(
                      (Application.Current.Resources["ToolbarPlate"] as SolidColorBrush)?.Color ?? Colors.Transparent,
                      _settings.Background.WindowColor()))),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        letter.CentreCaps();
        return letter;
    }

    private void ShowListMenu(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Nothing opens if another handler already took the click or editing is locked; marking it
        // handled stops further handlers.
        if (e.Handled || _store.EditingLocked) return;
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = ListScroller };
        foreach (var item in new MenuItem[] { MenuAddSong, MenuAddNoteRow })
        {
            // New items are made because an element already placed in the main menu cannot have a
            // second parent. Each copy raises Click on the original, so the main menu's handler
            // does the work.
            var child = new MenuItem { Header = item.Header };
            child.Click += (_, _) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            menu.Items.Add(child);
        }
        menu.IsOpen = true;
    }

    public void OpenReaperSetup()
    {
        Show(new ReaperSetupWindow(_store, _settings, _sync));
    }

    /// <summary>SHOW mode never carries a panel — Setup is for talking to Reaper while setting up.</summary>
    private void ShowSetupByItself()
    {
        if (_store.CurrentMode == SongStore.Mode.Show) { ShowLog.Line("·  Connect to REAPER not opened — SHOW mode"); return; }
        Show(new ReaperSetupWindow(_store, _settings, _sync));
    }

    public void OpenHotkeys()
    {
        // Settings are snapshotted before the Hotkeys window is shown, and Apply follows.
        _settings.Snapshot();
        Show(new HotkeysWindow(_settings, _midi));
        Apply();
    }

    public void OpenRedundantPlayback() => Show(new PairingWindow(_settings));
    public void OpenTutorial() => Show(InfoWindow.Tutorial(_settings));
    public void OpenAbout() => Show(InfoWindow.About(_settings));
    public void OpenLicence() => LicenseManager.Instance.NotifyChanged();

    public void OpenBackgroundPicture() => ChooseBackgroundPicture();

    public void SaveCustomWindowShape(bool on) => _layout.SaveCustomShape(on);

    public void ResetAppearanceToDefaults(bool recordingUndo = true)
    {
        // Undo is recorded before anything changes, so the whole reset can be undone unless the
        // caller passes false.
        if (recordingUndo) _store.RecordUndo();
        _settings.ResetToDefaults();
        Defaults.Set("rowScale",      1.43);
        Defaults.Set("notesScale",    1.325);
        Defaults.Set("selectedScale", 1.0);
        // Each SongColumn gets its default width fraction, stored under "colFrac." plus its Raw
        // name.
        foreach (var column in Enum.GetValues(typeof(SongColumn)).Cast<SongColumn>())
            Defaults.Set("colFrac." + column.Raw(), column.DefaultFraction());
        Defaults.Set(AppSettings.ShowTimerHeightKey, AppSettings.DefaultShowTimerHeight);
        _store.ResetAllNotesFormatting(false);
        _settings.BumpLayout();
        Apply();
    }

    public void ConfirmFactoryReset()
    {
        // Cancelling returns with nothing changed.
        if (!Sheets.Confirm(_host, _settings, "Reset All to Defaults?",
                "Restores colors, text sizes, column layout and Note formatting to their defaults, and clears all Hotkeys and MIDI Triggers.",
                "Reset All", "Cancel", true)) return;
        // This recording of undo covers only the appearance part; hotkeys, the window shape and
        // the prompts are reset afterwards.
        ResetAppearanceToDefaults();
        AppSettings.ClearStoredHotkeyDefaults();
        _settings.ResetAppHotkeys();
        Defaults.Set("saveCustomWindow", false);
        _layout.SaveCustomShape(false);
        // & the window back to its starting place/measure.
        _layout.ResetToStartingFrame();
        _store.ResetSetupPrompts();
        FirstLaunchTour.Reset();
        Apply();
    }

    /// <summary>Opens the Options panel at a named page.</summary>
    private void ShowOptionsPage(string page)
    {
        OptionsWindow.StartAt(page);
        ShowOptionsMenu();
    }

    /// <summary>Opens the Options panel as a non-modal dialog window.</summary>
    private void ShowOptionsMenu()
    {
        var options = new OptionsWindow(_host, this, _store, _settings, _sync, _midi, Apply);
        options.Closed += (_, _) =>
        {
            // The field is cleared only if it still points at this panel, so a newer panel opened
            // meanwhile stays tracked.
            if (ReferenceEquals(_optionsPanel, options)) _optionsPanel = null;
            // The close time feeds the gear-press check in OnOptionsButtonPressed.
            _optionsClosedAt = Environment.TickCount64;
            Apply();
        };
        _optionsPanel = options;
        PlaceOptionsPanel(options);
        options.Show();
    }

    /// <summary>
    /// TickCount64 counts milliseconds. A panel closed at 10 000 and a press at 10 250 gives 250
    /// &lt; 400, so the press is flagged as closing the panel; the flag is also set while a panel
    /// is open.
    /// </summary>
    private void OnOptionsButtonPressed(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        _gearClosesOptions = _optionsPanel is not null || Environment.TickCount64 - _optionsClosedAt < 400;

    private void PlaceOptionsPanel(System.Windows.Window panel)
    {
        var presentation = System.Windows.PresentationSource.FromVisual(this);
        // Without a presentation source the view is not on screen, and the panel keeps its default
        // placement.
        if (presentation?.CompositionTarget is not { } transform) return;
        var leftLyricsVisible = LyricsPanelLeft.Visibility == Visibility.Visible && LyricsPanelLeft.ActualWidth > 0;
        var rightLyricsVisible = LyricsPanelRight.Visibility == Visibility.Visible && LyricsPanelRight.ActualWidth > 0;
        // A visible left lyrics panel wins over a right one; with neither visible, the list panel
        // is the anchor.
        var lyricsPanel = leftLyricsVisible ? LyricsPanelLeft
                        : rightLyricsVisible ? LyricsPanelRight
                        : null;
        var anchor = lyricsPanel ?? ListPanel;
        if (anchor.ActualWidth <= 0) return;
        // Only a left lyrics panel places the panel at its top-left corner, 10 to the right. Any
        // other anchor uses its top-right corner, with the panel 10 to the left of it.
        var onLeft = ReferenceEquals(lyricsPanel, LyricsPanelLeft);
        // PointToScreen gives device pixels, which TransformFromDevice turns into
        // device-independent units. For example, at 150% scaling 1500 pixels becomes 1000.
        var inverse = transform.TransformFromDevice;
        var corner = inverse.Transform(anchor.PointToScreen(new Point(onLeft ? 0 : anchor.ActualWidth, 0)));
        var area = WindowLayout.WorkArea(_host!);
        var panelLeft = onLeft ? corner.X + 10
                               : corner.X - panel.Width - 10;
        var panelTop = corner.Y + 10;
        panel.WindowStartupLocation = WindowStartupLocation.Manual;
        // Math.Max keeps the upper bound at or above the lower one when the panel is wider than
        // the work area, since Math.Clamp throws if min exceeds max; the panel is then pinned to
        // the left edge.
        panel.Left = Math.Clamp(panelLeft, area.Left, Math.Max(area.Left, area.Right - panel.Width));
        panel.Top = Math.Clamp(panelTop, area.Top, Math.Max(area.Top, area.Bottom - panel.Height));
    }

    /// <summary>
    /// Publishes the chrome brushes the menus, sheets, scroll bars and toolbar keys look up by
    /// key, for the current background.
    /// </summary>
    private void PublishChromeBrushes(BackgroundChoice background)
    {
        var resources = Application.Current.Resources;
        var light = background.IsLight();
        var ink = _settings.TextColor;
        resources["ChromeBack"] = new SolidColorBrush(background.WindowColor());
        resources["ChromeInk"] = new SolidColorBrush(ink);
        var panel = background.PanelColor();
        // RowMetrics.Solid is given the ink at 6.5% opacity and the panel colour, yielding the
        // lane colour. The thumb below is laid over the lane itself, not over the panel.
        var lane = RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.065), panel);
        resources["ListLane"] = new SolidColorBrush(lane);
        resources["ListLaneLine"] = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.14), panel));
        resources["ListThumb"] = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.33), lane));
        resources["MenuBarInk"] = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.55), MainWindow.CaptionBand(background.WindowColor())));
        resources["ChromeHover"] = new SolidColorBrush(AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.1));
        resources["ChromePlate"] = new SolidColorBrush(AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.2));
        resources["ChromePressed"] = new SolidColorBrush(AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.18));
        resources["ChromeLine"] = new SolidColorBrush(SheetChrome.Hairline(_settings));
        var plate = new SolidColorBrush(light
            ? AppTheme.WithOpacity(Colors.Black, 0.08)
            : AppTheme.WithOpacity(Colors.White, background == BackgroundChoice.Black ? 0.12 : 0.1));
        plate.Freeze();
        resources["ToolbarPlate"] = plate;
        resources["ChromeDisabled"] = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.35), background.WindowColor()));
        resources["ChromeAccent"] = new SolidColorBrush(AppTheme.Blue(light));
    }

    public Edition Edition => VelteVo.Edition.Reaper;

    public UserControl Element => this;

    /// <summary>
    /// A collapsed menu bar reports zero height, whatever its last ActualHeight was.
    /// </summary>
    public double MenuBarHeight => MainMenu.Visibility == Visibility.Collapsed ? 0 : MainMenu.ActualHeight;

    /// <summary>
    /// Window colour, text colour, divider colour and whether the background is light, in that
    /// order.
    /// </summary>
    public (Color, Color, Color, bool) Chrome =>
        (_settings.Background.WindowColor(), _settings.TextColor,
         RowMetrics.DividerColor(_settings.IsLightBackground), _settings.IsLightBackground);

    public bool ConfirmDiscard() => _store.ConfirmDiscardingChanges();

    public string ChooseFileToOpen() => _store.ChooseShowToOpen();

    public void OpenPath(string path)
    {
        // The Setlist view is reset before the file is opened. Appearance is applied only when
        // OpenFile returns one, and Apply runs either way.
        ResetSetlistView();
        if (_store.OpenFile(path) is { } appearance) _settings.Apply(appearance);
        Apply();
    }

    public void NewShow()
    {
        // The appearance baseline is reset only when a new Show was made; Apply runs either way.
        if (_store.NewShow(true))
        {
            ResetSetlistView();
            _store.ResetAppearanceBaseline(_settings.Snapshot());
        }
        Apply();
    }

    /// <summary>Shown through the store's LastError, like every other error of this view.</summary>
    public void ReportError(string message) => _store.LastError = message;

    public void HandlePreviewKeyDown(KeyEventArgs e) => OnPreviewKeyDown(this, e);

    public void HandlePreviewKeyUp(KeyEventArgs e) => OnPreviewKeyUp(this, e);

    /// <summary>Full screen, strip and custom shape change the chrome, so the view is re-applied.</summary>
    private void OnLayoutChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Apply();
}
