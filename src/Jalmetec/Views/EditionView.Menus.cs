/*
 * Builds and drives the screen's Setlist point menus, keyboard walk and option windows, and wires
 * the view to the Song store, settings, layout and host window. Setlist focus is a pair of Song id
 * and a flag that is true for the end point; TabSetlist, HandleSetlistKey and OpenSetlistMenu all
 * read and replace the shared _setlistFocus field and look boxes up in _setlistBoxes with that
 * same pair. A menu pick logs the focused Song through Checkpoint, applies a SongActions change to
 * the store, then calls Apply to redraw. The constructor hooks store prompts, window events and
 * menu-bar focus handling, and ends with one Apply so the first frame reflects the settings. The
 * reset, option and file members change settings or store state first and call Apply last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Text;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;
using RegistryKey = Microsoft.Win32.RegistryKey;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;
using MessageBox = System.Windows.MessageBox;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using IDataObject = System.Windows.IDataObject;
using ListBox = System.Windows.Controls.ListBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using XmlReader = System.Xml.XmlReader;
using Control = System.Windows.Controls.Control;
using Cursor = System.Windows.Input.Cursor;
using FlowDirection = System.Windows.FlowDirection;
using MessageBoxOptions = System.Windows.MessageBoxOptions;
using Clipboard = System.Windows.Clipboard;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Matrix = System.Windows.Media.Matrix;
using Timer = System.Threading.Timer;
using ComboBox = System.Windows.Controls.ComboBox;
using Application = System.Windows.Application;
using FontFamily = System.Windows.Media.FontFamily;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using ContextMenu = System.Windows.Controls.ContextMenu;
using FontStyles = System.Windows.FontStyles;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyboardNavigationMode = System.Windows.Input.KeyboardNavigationMode;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Setter = System.Windows.Setter;
using Size = System.Windows.Size;
using Style = System.Windows.Style;
using Trigger = System.Windows.Trigger;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

/// <summary>The whole screen, as one piece.</summary>
public sealed partial class EditionView : UserControl, IEditionView
{
    /// <summary>
    /// Opens the menu of free start or end points for one Song of the Setlist,
    /// under its box.
    /// </summary>
    private void OpenSetlistMenu(SetlistBox box, Guid id, bool end)
    {
        // No menu opens while the listener lock is on, and note rows have no start or end points,
        // so both cases return before any menu is built.
        if (SongStore.ListenerLocked) return;
        if (SetlistSong(id) is not { IsNoteRow: false } song) return;
        // Every locator Live reports; the start branch lists all of them, the end branch a
        // filtered subset.
        var starts = _store.SetlistLocators;
        // MinWidth, not Width: a menu shorter than its button leaves the button
        // uncovered and clickable at no cost at all.
        var menu = new ContextMenu { PlacementTarget = box, Placement = PlacementMode.Bottom,
            MinWidth = box.ActualWidth,
            Style = (Style)FindResource("SetlistContextMenu"),
            MaxHeight = 322 };
        // Stays false until the menu's Opened event fires, so a click that reaches an item before
        // the menu has really opened changes nothing.
        var settled = false;

        // Adds a checkable item whose action receives the Song captured above; the click logs the
        // Song's current state, applies the change, then redraws.
        void AddCheckedItem(string label, bool selected, Action<Song> apply)
        {
            var item = new MenuItem { Header = label, IsChecked = selected };
            item.Click += (_, _) =>
            {
                if (!settled) return;
                Checkpoint();
                apply(song);
                Apply();
            };
            menu.Items.Add(item);
        }

        // Adds one "Bar n" item per shown locator; a shown locator that is not in the free list
        // stays visible but disabled, so taken points still appear in order.
        void AddSetlistItems(IReadOnlyList<SongStore.SetlistLocator> free,
            IEnumerable<SongStore.SetlistLocator> shown, Action<SongStore.SetlistLocator> pick)
        {
            foreach (var locator in shown)
            {
                // BarNumber is offset by one for the label, so a locator that BarNumber maps to 0
                // reads "Bar 1".
                var bar = TrimmableLength.BarNumber(song, locator.Beats) + 1;
                var item = new MenuItem { Header = $"Bar {bar}", IsEnabled = free.Contains(locator) };
                item.Click += (_, _) =>
                {
                    if (!settled) return;
                    Checkpoint();
                    pick(locator);
                    Apply();
                };
                menu.Items.Add(item);
            }
        }

        // The end menu always holds at least its two checked items and a separator; the start menu
        // lists every locator.
        if (end)
        {
            // The Song's start as Live places it; a start Live doesn't know allows every point.
            var start = _store.LocatorBeats(song.Marker) ?? double.NegativeInfinity;
            // Where this Song's END landed before the new loop length pulled it
            // down — the first in-point after its start.
            var originalEnd = starts.Where(l => l.Beats > start).Select(l => (double?)l.Beats).FirstOrDefault();
            // Computed from the same locator list as the free ends below.
            var next = _store.SetlistNextStart(song, starts);
            var endNumber = song.LengthEndMarker;
            // Checked only when the Song plays no backing track, which overrides any end setting.
            AddCheckedItem("No Backing Track", song.NoPlayback, p => { SongActions.SetNoPlayback(_store, p); });
            // "None" is checked only when playback is on and no end marker is set, so at most one
            // of the two items is checked.
            AddCheckedItem("None", !song.NoPlayback && endNumber is null, p => { SongActions.SetEndingNumber(_store, p, null); });

            menu.Items.Add(new Separator());
            // Free ends come only from locators after the start, while the shown list begins at
            // the first of them. Example: locators at beats 0, 16, 32, 48 and a start at 16 give
            // originalEnd 32, so bars at 32 and 48 are listed. With no locator after the start the
            // threshold becomes double.MaxValue and no bar item is listed.
            AddSetlistItems(_store.SetlistFreeEnds(song,
                starts.Where(l => l.Beats > start)), starts.Where(l => l.Beats >= (originalEnd ?? double.MaxValue)),
                e => { SongActions.MoveEnd(_store, song.Id, e.Beats); });
        }
        else
            AddSetlistItems(_store.SetlistFreeStarts(song, starts), starts, l =>
            {
                // The start menu shows all locators; only those SetlistFreeStarts returns are
                // enabled.
                SongActions.MoveStart(_store, song.Id, l.Beats);
            });

        // Only the start branch can get here empty, when Live reports no locators; nothing opens
        // and no handlers are attached.
        if (menu.Items.Count == 0)
            return;
        // Arms the click handlers built above once the menu is actually on screen.
        menu.Opened += (_, _) => settled = true;
        menu.PreviewKeyDown += (_, ke) =>
        {
            // Keeps the vertical arrows unhandled so they go on to the menu's own item navigation.
            if (ke.Key is Key.Up or Key.Down) ke.Handled = false;
            // A held key repeats; only the first press acts.
            if (ke.IsRepeat) return;
            switch (ke.Key)
            {
                // Tab is posted to run after this key event, so the Setlist focus moves while the
                // menu handles its own closing.
                case Key.Tab:
                    // ShiftHeld reads the captured key event only when the posted action runs,
                    // not at the moment Tab was pressed.
                    DispatcherText.Post(menu, () => TabSetlist(ShiftHeld(ke)));
                    break;
                // A bare S, E or M drops the Setlist focus and announces a mode change, posted so
                // it runs after this key event; the key is left unhandled.
                case Key.S or Key.E or Key.M when ke.KeyboardDevice.Modifiers == ModifierKeys.None:
                    DispatcherText.Post(menu, () =>
                    {
                        _setlistFocus = null;
                        ShowSetlistFocus();
                        _store.RaiseModeChanged();
                    });
                    break;
            }
        };
        // On closing, the backdrop and each visible lyrics panel are repainted with the panel
        // colour forced to full opacity, then keyboard focus returns to the list.
        menu.Closed += (_, _) =>
        {
            // A bare opaque colour. The panel already draws ListPanelTint over
            // whatever it holds.
            var panel = _settings.Background.PanelColor();
            // Copies R, G and B from the panel colour but sets alpha to 0xFF, so nothing behind
            // shows through.
            var opaque = new Color { A = 0xFF, R = panel.R, G = panel.G, B = panel.B };
            Backdrop.Background = new SolidColorBrush(opaque);
            if (LyricsPanelLeft.Visibility == Visibility.Visible) LyricsPanelLeft.Background = new SolidColorBrush(opaque);
            if (LyricsPanelRight.Visibility == Visibility.Visible) LyricsPanelRight.Background = new SolidColorBrush(opaque);
            // After the menu's focus restoration has run, not one notch inside it.
            if (SetlistOn && !TimerWindowOpen) DispatcherText.ApplyAfterThisEvent(Keyboard.Focus, ListScroller, DispatcherPriority.Input);
        };
        // Opening the menu raises Opened, which sets settled and lets item clicks act.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Notes in the show log the Song a setlist pick is about to change, as it stands before
    /// the pick.
    /// </summary>
    private void Checkpoint()
    {
        // Reads the Song from the current Setlist focus, not from the menu's Song; with no focus,
        // or a focus whose Song is gone, nothing is logged.
        if (_setlistFocus is { } focus && SetlistSong(focus.Item1) is { } song)
            ShowLog.Line($"·  Setlist pick on “{song.Name}”: start {song.Marker}, end {song.LengthEndMarker?.ToString() ?? "none"}");
    }

    /// <summary>True when Shift is down, so Tab walks the Setlist backwards.</summary>
    private static bool ShiftHeld(KeyEventArgs e) => (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) != 0;

    /// <summary>
    /// Moves the Setlist focus to the next or previous start or end point,
    /// and brings its box into view.
    /// </summary>
    private void TabSetlist(bool backwards)
    {
        // Each Song that is not a note row adds two stops, start then end. Example: Songs A and B
        // give A start, A end, B start, B end.
        var stops = new List<(Guid, bool)>();
        foreach (var song in _store.Songs)
        {
            if (song.IsNoteRow) continue;
            stops.Add((song.Id, false));
            stops.Add((song.Id, true));
        }
        // With no playable Songs there is nowhere to move, and the focus is left as it is.
        if (stops.Count == 0) return;

        // -1 when there is no focus or the focused pair is no longer among the stops.
        var at = _setlistFocus is { } focus ? stops.IndexOf(focus) : -1;
        if (at < 0)
        {
            // A fresh walk begins at the current Song's start when it has one, otherwise at the
            // last stop going backwards or the first stop going forwards.
            _setlistFocus = _store.CurrentSong is Song current && stops.Contains((current.Id, false))
                ? (current.Id, false)
                : backwards ? stops[stops.Count - 1] : stops[0];
        }
        else
        {
            // There is no wrap: from the last stop a forward step leaves the focus where it is,
            // and likewise backwards from the first.
            var next = backwards ? at - 1 : at + 1;
            if (next >= 0 && next < stops.Count) _setlistFocus = stops[next];
        }
        ShowSetlistFocus();
        // The box is looked up at Loaded priority, below Render, so pending layout of the boxes
        // runs before BringIntoView.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_setlistFocus is { } shown && _setlistBoxes.TryGetValue(shown, out var box))
                box.BringIntoView();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The Setlist's own keys, while it is on: the arrows move between points,
    /// Enter and the vertical arrows open a point's menu, Escape drops the focus.
    /// </summary>
    private bool HandleSetlistKey(Key key, KeyEventArgs e)
    {
        // Returns true when the key was consumed; while the Setlist is off every key passes
        // through.
        if (!SetlistOn) return false;
        // A focus on a Song that is gone has nowhere to be.
        if (_setlistFocus is { } kept && SetlistSong(kept.Item1) is null) _setlistFocus = null;

        // Shift does not count against a plain key, so Shift+Tab still walks the Setlist.
        var modifiers = Keyboard.Modifiers;
        var plain = (modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0;
        // Arrow, Enter and Escape handling needs a current focus; without one those keys fall
        // through.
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
                // Enter, Up and Down are consumed even when repeating or when the focused box is
                // not present, so they never reach other handlers while a point has focus.
                case Key.Enter or Key.Up or Key.Down:
                    // A key held down gets no menu.
                    if (!e.IsRepeat && _setlistBoxes.TryGetValue(focus, out var box))
                        OpenSetlistMenu(box, focus.Item1, focus.Item2);
                    return true;
                case Key.Escape:
                    _setlistFocus = null;
                    ShowSetlistFocus();
                    return true;
            }
        }

        // Tab works with or without a focus; TabSetlist picks a starting point when there is none.
        if (key == Key.Tab && plain)
        {
            TabSetlist((modifiers & ModifierKeys.Shift) != 0);
            return true;
        }
        // A bare O toggles the current Song's enabled state; with no current Song the key is not
        // consumed.
        if (modifiers == ModifierKeys.None && key == Key.O && !SongStore.ListenerLocked)
        {
            if (_store.CurrentSong is Song sp)
            {
                // Repeats are consumed but do not toggle again, so a held O toggles once.
                if (e.IsRepeat) return true;
                _store.ToggleEnabled(sp);
                Apply();
                return true;
            }
        }
        return false;
    }

    private readonly LyricsBar _lyricsBar = new LyricsBar();
    private readonly Grid _lyricsContent = new Grid();
    private readonly Border _lyricsFrame = new Border();
    /// <summary>
    /// Setlist boxes keyed by the same Song id and is-end pair as _setlistFocus.
    /// </summary>
    private readonly Dictionary<(Guid, bool), SetlistBox> _setlistBoxes = new Dictionary<(Guid, bool), SetlistBox>();
    private readonly HashSet<(Guid, bool)> _setlistBoxesShown = new HashSet<(Guid, bool)>();
    private readonly LivePresence _presence = new LivePresence();
    private readonly GlobalKeyHook _globalKeys = new GlobalKeyHook();
    private readonly Grid _timerPanelContent = new Grid();
    private readonly Border _timerFrame = new Border();
    private readonly ArrangementBar _arrangementBar = new ArrangementBar();
    private readonly Grid _arrangementContent = new Grid();
    private readonly Border _arrangementFrame = new Border();
    /// <summary>
    /// Song row controls kept for reuse.
    /// </summary>
    private readonly List<SongRowControl> _rowPool = new List<SongRowControl>();
    private readonly BackgroundImageLayer _backdrop = new BackgroundImageLayer();
    /// <summary>
    /// Each toolbar button's icon element, filled through SetButtonIcon.
    /// </summary>
    private readonly Dictionary<Button, FrameworkElement> _icons = new Dictionary<Button, FrameworkElement>();
    /// <summary>
    /// Ticks every three seconds once started.
    /// </summary>
    private readonly DispatcherTimer _exitCrossHide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

    public EditionView(Window host, WindowLayout layout, SongStore store, AppSettings settings, LiveSync sync, MidiControl midi, IEditionShell shell)
    {
        // The injected services are stored before InitializeComponent, ahead of the code below
        // that builds on them.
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
        _timerBar.ScheduleRequested += (_, _) => ScheduleShowStart();
        _timerPanelContent.Children.Add(_timerBar);
        _timerPanelContent.Children.Add(_timerFrame);
        // The arrangement and lyrics bars are built before their hosts and the toolbar are set up.
        BuildArrangementBar();
        BuildLyricsBar();
        ModeChipHost.Content = _modeChip;
        PairLampHost.Content = _pairLamp;
        Toolbar.Height = 38;
        // Any size change of the content area re-applies the show light for the current
        // background.
        ContentHost.SizeChanged += (_, _) => ApplyShowLight(_settings.Background);
        StatusLightsHost.Content = _lights;
        // The store asks the view to confirm discarding unsaved changes through this callback.
        _store.AskDiscard = () => AskDiscard(false);
        _store.AskOpenForeignShow = daw =>
        {
            // With no known name for the Show's source, a generic title is used instead of one
            // naming it.
            var dawName = ShowFile.DawName(daw);
            var title = dawName is null
                ? "This Show was made with another edition of VelteVo."
                : "This Show was made with VelteVo for " + dawName + ".";
            return Sheets.Confirm(_host, _settings, title, "Song names, Cues, Notes and appearance open normally.", "Open Anyway", "Cancel", false);
        };
        _store.AskOpenNewerShow = () =>
            Sheets.Confirm(_host, _settings, "This Show was made with a newer version of VelteVo.", "Parts of it may not appear.", "Open Anyway", "Cancel", false);
        ColumnBarHost.Content = _columnBar;
        Backdrop.Child = _backdrop;
        _columnBar.ColumnMoved += (_, e) => MoveColumn(e.Item1, e.Item2);
        // The store reads the window frame on demand through the layout.
        _store.WindowFrameProvider = () => _layout.CurrentFrame();
        BuildIcons();
        WireCommands();
        WireObservers();
        _host.Deactivated += OnHostDeactivated;
        _host.Activated += OnHostActivated;
        _layout.PropertyChanged += OnLayoutChanged;
        Pairing.Shared.PropertyChanged += OnPairingRoleChanged;
        // Keeps the host's caption menu width in step with the menu bar; hosts that are not a
        // MainWindow are skipped.
        MainMenu.SizeChanged += (_, _) => (_host as MainWindow)?.SetCaptionMenuWidth(MainMenu.ActualWidth);
        MainMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((_, _) =>
        {
            // Posted at Input priority so it runs after the click has closed its menu; if focus is
            // still in the menu bar and no submenu is open, focus returns to the window so keys
            // reach the view again.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!MainMenu.IsKeyboardFocusWithin) return;
                if (MainMenu.Items.OfType<MenuItem>().Any(item => item.IsSubmenuOpen)) return;
                var window = Window.GetWindow(this);
                if (window is not null) Keyboard.Focus(window);
            }), DispatcherPriority.Input);
        }));
        MainMenu.LostKeyboardFocus += (_, _) =>
        {
            // A menu bar that was revealed hides again once focus leaves it, but not while one of
            // its submenus is open.
            if (!_menuRevealed) return;
            if (MainMenu.Items.OfType<MenuItem>().Any(item => item.IsSubmenuOpen)) return;
            _menuRevealed = false;
            RefreshMenuBar();
        };
        // One Apply at the end brings every control in line with the settings and store.
        Apply();
    }

    /// <summary>
    /// Gives each toolbar button its icon; the Record button gets no icon, only zero padding and a
    /// clear background so its chip fills it.
    /// </summary>
    private void BuildIcons()
    {
        SetButtonIcon(SetlistButton, Icons.SetlistList());
        SetButtonIcon(ScanButton, Icons.Scan());
        SetButtonIcon(ExitShowButton, Icons.Cross());
        SetButtonIcon(ArrangementButton, Icons.Arrangement());
        SetButtonIcon(LyricsButton, Icons.Lyrics());
        SetButtonIcon(ShowTimerButton, Icons.Stopwatch());
        SetButtonIcon(ShowTimerResetButton, Icons.Reset());
        SetButtonIcon(StripButton, Icons.Strip());
        SetButtonIcon(FullScreenButton, Icons.FullScreen());
        SetButtonIcon(CountInButton, CountInIcon());
        SetButtonIcon(MetronomeButton, Icons.Metronome());
        SetButtonIcon(OptionsButton, Icons.Gear());
        RecordButton.Padding = new Thickness(0);
        RecordButton.Background = Brushes.Transparent;
    }

    /// <summary>
    /// Replaces the Record button's content with a 26 by 22 chip rounded on its right corners only;
    /// bare drops the toolbar plate behind the letter.
    /// </summary>
    private void BuildRecordChip(bool light, bool bare = false)
    {
        RecordButton.Content = new Border
        {
            Width = 26,
            Height = 22,
            CornerRadius = new CornerRadius(0, 5, 5, 0),
            Background = bare ? Brushes.Transparent : (Brush)Application.Current.Resources["ToolbarPlate"],
            Child = RecordLetter(light)
        };
    }

    private TextBlock RecordLetter(bool light)
    {
        var letter = new TextBlock { Text = "R", FontFamily = RowMetrics.UiFont, FontSize = 14, FontWeight = FontWeights.Bold };
        // Red while recording is armed; otherwise secondary ink chosen against the toolbar plate
        // laid over the window colour, or against the window colour alone when the plate resource
        // is not a solid brush.
        letter.Foreground = new SolidColorBrush(_store.RecordArmed
            ? AppTheme.Red(light)
            : RowMetrics.SecondaryInk(light, AppTheme.Over(
                (Application.Current.Resources["ToolbarPlate"] as SolidColorBrush)?.Color ?? Colors.Transparent,
                _settings.Background.WindowColor())));
        letter.HorizontalAlignment = HorizontalAlignment.Center;
        letter.VerticalAlignment = VerticalAlignment.Center;
        RowMetrics.CentreCaps(letter);
        return letter;
    }

    /// <summary>
    /// Does nothing for an event already handled or while editing is locked; otherwise marks the
    /// event handled so no other menu opens for the same click.
    /// </summary>
    private void ShowListMenu(MouseButtonEventArgs e)
    {
        if (e.Handled || _store.EditingLocked) return;
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = ListScroller };
        foreach (var source in new[] { MenuAddSong, MenuAddNoteRow })
        {
            var item = new MenuItem { Header = source.Header };
            var target = source;
            // Each item re-raises Click on the matching main-menu item, so the list menu runs the
            // same handlers as the menu bar.
            item.Click += (_, _) => target.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    public void OpenLiveSetup()
    {
        Show(new LiveSetupWindow(_store, _settings, _sync));
    }

    private void ShowSetupByItself()
    {
        // In Show mode the Live setup window is refused and the refusal is written to the show
        // log.
        if (_store.CurrentMode == SongStore.Mode.Show)
        {
            ShowLog.Line("·  Connect to Jalmetec Live not opened — SHOW mode");
            return;
        }
        Show(new LiveSetupWindow(_store, _settings, _sync));
    }

    public void OpenHotkeys()
    {
        // Settings are snapshotted before the hotkey window opens, and Apply runs once Show
        // returns.
        _settings.Snapshot();
        Show(new HotkeysWindow(_settings, _midi));
        Apply();
    }

    public void OpenRedundantPlayback()
    {
        Show(new PairingWindow(_settings));
    }

    public void OpenTutorial()
    {
        Show(InfoWindow.Tutorial(_settings));
    }

    public void OpenAbout()
    {
        Show(InfoWindow.About(_settings));
    }

    public void OpenLicence()
    {
        Licensing.LicenseManager.Instance.NotifyChanged();
    }

    public void OpenBackgroundPicture()
    {
        ChooseBackgroundPicture();
    }

    public void SaveCustomWindowShape(bool on)
    {
        _layout.SaveCustomShape(on);
    }

    public void ResetAppearanceToDefaults(bool recordingUndo = true)
    {
        // The undo step is recorded before anything is reset, so it holds the earlier appearance.
        if (recordingUndo) _store.RecordUndo(false);
        _settings.ResetToDefaults();
        Defaults.Set("rowScale", 1.43);
        Defaults.Set("notesScale", 1.325);
        Defaults.Set("selectedScale", 1.0);
        // Resets the stored width fraction of each column to that column's default.
        foreach (var column in Enum.GetValues<SongColumn>())
            Defaults.Set("colFrac." + column.Raw(), column.DefaultFraction());
        Defaults.Set(AppSettings.ShowTimerHeightKey, AppSettings.DefaultShowTimerHeight);
        _store.ResetAllNotesFormatting(false);
        // BumpLayout comes before Apply so the redraw picks up the restored sizes.
        _settings.BumpLayout();
        Apply();
    }

    public void ConfirmFactoryReset()
    {
        // Nothing is reset unless the user confirms.
        if (!Sheets.Confirm(_host, _settings, "Reset All to Defaults?",
                "Restores colors, text sizes, column layout and Note formatting to their defaults, and clears all Hotkeys and MIDI Triggers.",
                "Reset All", "Cancel", true))
            return;
        // Appearance is reset first, with an undo step, and hotkeys, window shape, setup prompts
        // and the first-launch tour after it.
        ResetAppearanceToDefaults(true);
        AppSettings.ClearStoredHotkeyDefaults();
        _settings.ResetAppHotkeys();
        Defaults.Set("saveCustomWindow", false);
        _layout.SaveCustomShape(false);
        _layout.ResetToStartingFrame();
        _store.ResetSetupPrompts();
        FirstLaunchTour.Reset();
        Apply();
    }

    private void ShowOptionsPage(string page)
    {
        OptionsWindow.StartAt(page);
        ShowOptionsMenu();
    }

    private void ShowOptionsMenu()
    {
        var options = new OptionsWindow(_host, this, _store, _settings, _sync, _midi, Apply);
        options.Closed += (_, _) =>
        {
            // The field is cleared only if it still refers to this window, so a newer options
            // window is not dropped; the close time is recorded for the gear button.
            if (ReferenceEquals(_optionsPanel, options)) _optionsPanel = null;
            _optionsClosedAt = Environment.TickCount64;
            Apply();
        };
        _optionsPanel = options;
        PlaceOptionsPanel(options);
        options.Show();
    }

    private void OnOptionsButtonPressed(object sender, MouseButtonEventArgs e)
    {
        // The gear press counts as closing when a panel is open or one closed less than 400 ms
        // ago.
        _gearClosesOptions = _optionsPanel is not null || Environment.TickCount64 - _optionsClosedAt < 400;
    }

    private void PlaceOptionsPanel(Window panel)
    {
        // Without a presentation source there is no device transform, and the panel keeps its
        // default place.
        var target = PresentationSource.FromVisual(this)?.CompositionTarget;
        if (target is null) return;
        // A visible left lyrics panel with width wins, then the right one, and otherwise the list
        // panel is the anchor.
        var lyrics = LyricsPanelLeft.Visibility == Visibility.Visible && LyricsPanelLeft.ActualWidth > 0 ? LyricsPanelLeft
            : LyricsPanelRight.Visibility == Visibility.Visible && LyricsPanelRight.ActualWidth > 0 ? LyricsPanelRight
            : null;
        var anchor = lyrics ?? ListPanel;
        if (anchor.ActualWidth <= 0) return;
        var onLeft = ReferenceEquals(lyrics, LyricsPanelLeft);
        var fromDevice = target.TransformFromDevice;
        // Takes the anchor's top-left corner when the left lyrics panel is the anchor and its
        // top-right corner otherwise, converted from device pixels to window units.
        var corner = fromDevice.Transform(anchor.PointToScreen(new Point(onLeft ? 0 : anchor.ActualWidth, 0)));
        var area = WindowLayout.WorkArea(_host);
        // Example: a right-hand anchor edge at x 1500 and a 400-wide panel give left 1090.
        var left = onLeft ? corner.X + 10 : corner.X - panel.Width - 10;
        var top = corner.Y + 10;
        panel.WindowStartupLocation = WindowStartupLocation.Manual;
        // Math.Max keeps the upper bound at or above the lower one when the panel is wider or
        // taller than the work area, so the clamp pins it to the area's left or top edge.
        panel.Left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - panel.Width));
        panel.Top = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - panel.Height));
    }

    private void PublishChromeBrushes(BackgroundChoice background)
    {
        // Publishes the chrome brushes as application-wide resources, so anything using them picks
        // up the current background and text colour.
        var resources = Application.Current.Resources;
        var light = background.IsLight();
        var ink = _settings.TextColor;
        resources["ChromeBack"] = new SolidColorBrush(background.WindowColor());
        resources["ChromeInk"] = new SolidColorBrush(ink);
        var panel = background.PanelColor();
        // RowMetrics.Solid blends a translucent ink over its base colour; the scrollbar thumb is
        // blended over the lane rather than the panel.
        var lane = RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.065), panel);
        resources["ListLane"] = new SolidColorBrush(lane);
        resources["ListLaneLine"] = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.14), panel));
        resources["ListThumb"] = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.33), lane));
        resources["MenuBarInk"] = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.55), MainWindow.CaptionBand(background.WindowColor())));
        resources["ChromeHover"] = new SolidColorBrush(AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.1));
        resources["ChromePlate"] = new SolidColorBrush(AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.2));
        resources["ChromePressed"] = new SolidColorBrush(AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.18));
        resources["ChromeLine"] = new SolidColorBrush(SheetChrome.Hairline(_settings));
        // The toolbar plate is a translucent black on light backgrounds and white on dark ones,
        // slightly stronger on the Black background.
        var plate = new SolidColorBrush(light
            ? AppTheme.WithOpacity(Colors.Black, 0.08)
            : AppTheme.WithOpacity(Colors.White, background == BackgroundChoice.Black ? 0.12 : 0.1));
        // Frozen because the brush is shared through application resources.
        plate.Freeze();
        resources["ToolbarPlate"] = plate;
        resources["ChromeDisabled"] = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(ink, 0.35), background.WindowColor()));
        resources["ChromeAccent"] = new SolidColorBrush(AppTheme.Blue(light));
    }

    public Edition Edition => VelteVo.Edition.Jalmetec;

    public UserControl Element => this;

    /// <summary>
    /// A collapsed menu bar takes no height.
    /// </summary>
    public double MenuBarHeight => MainMenu.Visibility == Visibility.Collapsed ? 0 : MainMenu.ActualHeight;

    /// <summary>
    /// Window colour, text colour, divider colour and whether the background is light, in that
    /// order.
    /// </summary>
    public (Color, Color, Color, bool) Chrome =>
        (_settings.Background.WindowColor(), _settings.TextColor,
         RowMetrics.DividerColor(_settings.IsLightBackground), _settings.IsLightBackground);

    public bool ConfirmDiscard()
    {
        return _store.ConfirmDiscardingChanges();
    }

    public string ChooseFileToOpen()
    {
        return _store.ChooseShowToOpen();
    }

    public void OpenPath(string path)
    {
        // The Setlist view is reset before the file opens; any appearance the store returns for
        // the file is applied to the settings.
        ResetSetlistView();
        var appearance = _store.OpenFile(path);
        if (appearance != null) _settings.Apply(appearance);
        Apply();
    }

    public void NewShow()
    {
        // Setlist view and appearance baseline are reset only when the store actually starts a new
        // Show; the Apply below runs either way.
        if (_store.NewShow(true))
        {
            ResetSetlistView();
            _store.ResetAppearanceBaseline(_settings.Snapshot());
        }
        Apply();
    }

    public void ReportError(string message)
    {
        // Nothing is shown here; the message is only stored on the store.
        _store.LastError = message;
    }

    public void HandlePreviewKeyDown(KeyEventArgs e)
    {
        // Lets the host route its preview keys into the view's own handler.
        OnPreviewKeyDown(this, e);
    }

    public void HandlePreviewKeyUp(KeyEventArgs e)
    {
        OnPreviewKeyUp(this, e);
    }

    private void OnLayoutChanged(object sender, PropertyChangedEventArgs e)
    {
        // Any layout property change triggers a full Apply.
        Apply();
    }
}
