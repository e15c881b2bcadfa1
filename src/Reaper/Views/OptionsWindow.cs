using VelteVo.Reaper.Core;
using VelteVo.Reaper.Reaper;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelteVo.Reaper.Views;

// Preferences, in two tabs: Appearance first, then Setup.
public sealed class OptionsWindow : Window
{
    private readonly SongStore _store;
    private readonly AppSettings _settings;
    private readonly ReaperSync _sync;
    private readonly EditionView _main;
    private readonly MidiControl _midi;
    private readonly Action _onChanged;
    private MacKit.Segmented _category;
    private Border _frame;
    private ScrollViewer _scroller;
    /// <summary>
    /// Set and cleared only around Repaint and Rebuild. While it is true, Changed still notifies
    /// the main window but skips its own rebuild, and a settings change arriving in the middle is
    /// ignored.
    /// </summary>
    private bool _repainting;
    /// <summary>
    /// True while a slider is being dragged. Rebuilding then would replace the slider under the
    /// pointer, so settings changes are ignored until the drag ends.
    /// </summary>
    private bool _gesturing;

    private const double PanelRadius = 10;
    private const double DesignHeight = 470;

    // Close once: several paths can ask for a dismiss before the deferred Close has run.
    private bool _dismissed;

    // Set while a colour picker is open.
    private bool _colourPickerOpen;

    /// <summary>
    /// Static, so the last tab shown carries over to the next instance. StartAt sets it before a
    /// window is built.
    /// </summary>
    private static string _lastCategory = "appearance";

    private const double PickerSize = 13;

    // Appends the action's shortcut to a label when one is assigned.
    private string WithKey(string name, AppAction action)
        => _settings.Hotkey(action) is { } k ? $"{name} ({k.Display})" : name;

    private string CustomWindowName()
        => _settings.Hotkey(AppAction.CustomWindow) is { } k ? $"Custom Window ({k.Display})" : "Custom Window";

    internal static void StartAt(string page)
    {
        _lastCategory = page;
    }

    // The Setup tab's rows sit a touch wider apart than the Appearance tab's.
    private static double RowGap => _lastCategory == "setup" ? 14 : 12;
    private readonly StackPanel _body = new();

    // Rows that stay enabled when the sheet is frozen for a Listener.
    private readonly HashSet<UIElement> _keptOpen = new();

    public OptionsWindow(Window owner, EditionView main, SongStore store, AppSettings settings, ReaperSync sync, MidiControl midi, Action onChanged)
    {
        _main = main;
        _store = store;
        _settings = settings;
        _sync = sync;
        _midi = midi;
        _onChanged = onChanged;

        Owner = owner;
        Title = "Options";
        SheetChrome.Dress(this, settings, 290, DesignHeight, PanelRadius);
        // Runs on Loaded, so the height is fitted to the work area the window actually sits on.
        Loaded += (_, _) => FitToPanel();

        var dock = new DockPanel { Margin = new Thickness(14, 14, 5, 14) };

        _category = new MacKit.Segmented(settings, new[] { ("appearance", "Appearance"), ("setup", "Setup") });
        _category.Select(_lastCategory);
        _category.Picked += value =>
        {
            _lastCategory = value;
            Rebuild();
        };
        _category.Margin = new Thickness(0, 0, 12, 12);
        _category.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        DockPanel.SetDock(_category, Dock.Top);
        dock.Children.Add(_category);

        // Closes as soon as the window loses activation.
        Deactivated += (_, _) => Dismiss();

        PreviewKeyDown += (_, e) =>
        {
            // While a dropdown is open, no key is handled here or passed to the main window, so
            // the ComboBox receives Escape itself.
            if (AnyPickerOpen()) return;     // Escape closes the open list first
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Dismiss();
                e.Handled = true;
                return;
            }
            // Any other key goes to the main window, so its hotkeys keep working while the sheet
            // has focus.
            main.HandlePreviewKeyDown(e);
        };

        // The list scrolls rather than reflowing; the window takes its height from the panel
        // instead (FitToPanel) and this only matters where the panel cannot supply that much.
        // A small inset between the rows and the scroller's own edge, so the scroll thumb does not sit
        // against the rows.
        _body.Margin = new Thickness(0, 0, 12, 0);
        _scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0),
            Content = _body,
            Background = System.Windows.Media.Brushes.Transparent,
        };
        dock.Children.Add(_scroller);

        _frame = (Border)SheetChrome.Frame(dock, settings, scrolls: false, cornerRadius: PanelRadius);
        Content = _frame;

        // Painted once before subscribing, so the first settings change finds the brushes already
        // in place.
        Repaint();
        settings.PropertyChanged += OnSettingsChanged;
        // Both handlers are removed on Closed. Otherwise the settings object and the shared
        // Pairing instance would keep raising events into a closed window and keep it alive.
        Closed += (_, _) => settings.PropertyChanged -= OnSettingsChanged;

        Pairing.Shared.PropertyChanged += OnPairingRoleChanged;
        Closed += (_, _) => Pairing.Shared.PropertyChanged -= OnPairingRoleChanged;

        // Built last, after _scroller exists, so the Setup tab can bind its MinHeight to the
        // scroller.
        Rebuild();
    }

    // Deferred and taken at most once. While a list or the colour picker is open the close is
    // refused and the flag is released again.
    private void Dismiss()
    {
        // A later request while one is pending is dropped. The dispatched check below decides
        // whether it closes.
        if (_dismissed) return;
        _dismissed = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The check is made when the deferred call runs, not when the request arrives. A
            // dropdown opened in between still keeps the sheet open.
            if (AnyPickerOpen() || _colourPickerOpen)
            {
                _dismissed = false;
                return;
            }
            Close();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Re-entrant notifications raised by Repaint or Rebuild themselves are dropped here.
        if (_repainting || _gesturing) return;
        _repainting = true;
        try
        {
            Repaint();
            Rebuild();
        }
        finally
        {
            _repainting = false;
        }
    }

    private void Repaint()
    {
        Foreground = new SolidColorBrush(SheetChrome.Ink(_settings));
        if (_frame != null)
        {
            _frame.Background = new SolidColorBrush(SheetChrome.Ground(_settings));
            _frame.BorderBrush = new SolidColorBrush(PanelLine());
        }
        // Keeps the segmented control in step with _lastCategory after a rebuild triggered from
        // outside.
        _category?.Select(_lastCategory);
    }

    private Color PanelLine() => SheetChrome.Hairline(_settings);

    // The Options sheet is modal in spirit, but its pickers are combos in a panel that has no
    // captured window behind it, so Escape closing the panel left the dropdown open over nothing.
    // A dropdown that is open is the more local thing to cancel first.
    private bool AnyPickerOpen()
    {
        foreach (var child in _body.Children)
        {
            // Only looks one level into each row, which is where PickerRow puts its ComboBox. A
            // combo nested any deeper would not be found.
            if (child is not Panel row) continue;
            foreach (var across in row.Children)
                if (across is ComboBox box && box.IsDropDownOpen) return true;
        }
        return false;
    }

    // Fit the window, never the whole panel: a 20-pixel margin off what the work area can spare, at
    // most the design height. Where the panel cannot supply that much the list scrolls.
    private void FitToPanel()
    {
        var area = WindowLayout.WorkArea(this);
        if (area.Height <= 0) return;
        // Example: a 400-pixel work area gives reach 380 and height 380. A 1000-pixel one gives
        // 980, capped at 470. A 30-pixel one still gives 20.
        var reach = Math.Max(20.0, area.Height - 20);
        var height = Math.Min(DesignHeight, reach);
        Height = height;
        // Top is NaN until the window is placed. The Math.Max keeps the upper bound from falling
        // below area.Top when the height exceeds the area.
        if (!double.IsNaN(Top)) Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - height));
    }

    private void Rebuild()
    {
        _body.Children.Clear();
        _keptOpen.Clear();
        // Any value other than "setup" shows Appearance, including a page name StartAt did not
        // expect.
        if (_lastCategory == "setup") BuildSetup();
        else BuildAppearance();
        // A Listener configures nothing: every row that was not kept open is disabled.
        if (SongStore.ListenerLocked)
            Freeze(_body);
    }

    // Rebuilds only when the pairing role itself changes.
    private void OnPairingRoleChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Pairing.IsListening) or nameof(Pairing.IsMain)) Rebuild();
    }

    // Marks the row just added as one that `Freeze` leaves enabled.
    private void KeepOpen(Panel panel) => _keptOpen.Add(panel.Children[^1]);

    // Disables every row that was not marked above, so a Listener can read the settings and act on
    // none of them.
    private void Freeze(Panel panel)
    {
        foreach (UIElement child in panel.Children)
        {
            if (_keptOpen.Contains(child)) continue;
            // A nested panel is still traversed, so one enabled row's own descendants stay enabled.
            if (child is Panel nested && _keptOpen.Any(nested.IsAncestorOf)) { Freeze(nested); continue; }
            child.IsEnabled = false;
        }
    }

    private void Changed()
    {
        // The main window redraws its own rows from the settings; this window is rebuilt afterwards.
        _onChanged();
        // Inside OnSettingsChanged the outer call already repaints and rebuilds once.
        if (_repainting) return;
        Repaint();
        Rebuild();
    }

    // ---- Appearance ---------------------------------------------------

    private void BuildAppearance()
    {
        // Read once per build. The swatches follow the background chosen at build time, and a
        // Background change rebuilds through Changed.
        var light = _settings.Background.IsLight();

        _body.Children.Add(SizeSlider("Title Size", "rowScale", 1.43, 0.8, 2.9));
        _body.Children.Add(SizeSlider("Notes Size", "notesScale", 1.325, 0.8, 2.9));
        // How much larger the selected row is. 100% is nothing at all.
        _body.Children.Add(SizeSlider("Selected Row Size", "selectedScale", 1.0, 1.0, 2.3));

        _body.Children.Add(Picker("Background", Enum.GetValues<BackgroundChoice>()
            .Select(v => (v.ToString(), v.Label())), _settings.Background.ToString(),
            v => { _settings.Background = Enum.Parse<BackgroundChoice>(v); Changed(); }));

        _body.Children.Add(ColorPicker("Song Title Color", _settings.SongTitleColor,
            v => { _settings.SongTitleColor = v; Changed(); }));

        _body.Children.Add(ColorPicker("Cue Color", _settings.CueColor,
            v => { _settings.CueColor = v; Changed(); }, NamedColor.AllInk));
        _body.Children.Add(ColorPicker("Notes Color", _settings.NotesColor,
            v => { _settings.NotesColor = v; Changed(); }, NamedColor.AllInk));

        _body.Children.Add(Swatched("Selection Color", SelectionColor.Selectable
                .Select(v => (v, v.Label(), v.Base(light))), _settings.SelectionColor,
            v => { _settings.SelectionColor = v; Changed(); },
            (() => _settings.SelectionColor.Base(light), SelectionColor.Custom)));

        _body.Children.Add(Swatched("Song Tag Color", TagColor.All
                .Select(v => (v, v.Label(), v.Ink(_settings.Background))), _settings.TagColor,
            v => { _settings.TagColor = v; Changed(); },
            (() => _settings.TagColor.Ink(_settings.Background), TagColor.Custom)));

        var time = Picker("Playback Time", Enum.GetValues<PlaybackTime>()
            .Select(v => (v.ToString(), v.Label())), _settings.PlaybackTime.ToString(),
            v => { _settings.PlaybackTime = Enum.Parse<PlaybackTime>(v); Changed(); });
        time.ToolTip = "What the Time column shows during playback.";
        _body.Children.Add(time);

        _body.Children.Add(Check("Hide Time", _settings.HideSongLength, "Hides the Time column.",
            on => { _store.RecordUndo(); _settings.HideSongLength = on; Changed(); }));
        _body.Children.Add(Check("Hide Cue", _settings.HideNote1, "Hides the Cue column.",
            on => { _store.RecordUndo(); _settings.HideNote1 = on; Changed(); }));
        _body.Children.Add(Check("Hide Note", _settings.HideNote2, "Hides the Note column.",
            on => { _store.RecordUndo(); _settings.HideNote2 = on; Changed(); }));
        _body.Children.Add(Check("Playback Vignette", _settings.PlaybackVignette,
            "Lights the window’s edges red while a Song plays in SHOW Mode.",
            on => { _store.RecordUndo(); _settings.PlaybackVignette = on; Changed(); }));

        _body.Children.Add(Rule());
        _body.Children.Add(Link("Set Background", "Places an image behind the Setlist.",
            () => Handoff(w => w.OpenBackgroundPicture()), glyph: Icons.Photo()));
        _body.Children.Add(Rule());
        _body.Children.Add(Check(WithKey("Always on Top", AppAction.ToggleAlwaysOnTop), _settings.AlwaysOnTop,
            $"{(_settings.Hotkey(AppAction.ToggleAlwaysOnTop) is { } k ? $"Always on Top ({k.Display})" : "Always on Top")} — Keeps the window in front of all other windows, including REAPER.",
            on => { _settings.AlwaysOnTop = on; _main.ApplyAlwaysOnTop(); Changed(); }));
        // Stored in Defaults rather than _settings, so it does not go through Changed and the
        // sheet is not rebuilt.
        _body.Children.Add(Check("Save Custom Window Shape", Defaults.Bool("saveCustomWindow"),
            $"Saves the current window size and position. {CustomWindowName()} recalls it.",
            on => { Defaults.Set("saveCustomWindow", on); _main.SaveCustomWindowShape(on); }));

        _body.Children.Add(Link("Reset to Defaults", null,
            () => { _main.ResetAppearanceToDefaults(recordingUndo: true); Changed(); }));
    }

    // ---- Setup --------------------------------------------------------

    private void BuildSetup()
    {
        // A DockPanel: the live controls belong at the top and the reset action beneath them,
        // under its rule, at the bottom.
        var groups = new DockPanel { LastChildFill = false };
        // MinHeight follows the visible height. With LastChildFill off, the bottom group is pushed
        // to the foot of the view even when the rows are short.
        if (_scroller is not null)
            groups.SetBinding(FrameworkElement.MinHeightProperty, new System.Windows.Data.Binding("ViewportHeight") { Source = _scroller });

        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom);
        groups.Children.Add(top); groups.Children.Add(bottom);
        _body.Children.Add(groups);

        top.Children.Add(Link("Connect to REAPER", null,
            () => Handoff(w => w.OpenReaperSetup()), glyph: Icons.Connect()));
        // Kept open for a Listener. Customize Hotkeys, added next, is not, so Freeze disables it.
        KeepOpen(top);
        top.Children.Add(Link("Customize Hotkeys", null,
            () => Handoff(w => w.OpenHotkeys()), glyph: Icons.Keyboard()));
        top.Children.Add(Link("Redundant Playback", null,
            () => Handoff(w => w.OpenRedundantPlayback()), glyph: Icons.Pair()));
        KeepOpen(top);

        top.Children.Add(Rule());
        top.Children.Add(Link("Tutorial", null,
            () => Handoff(w => w.OpenTutorial()), glyph: Icons.Question()));
        KeepOpen(top);
        top.Children.Add(Link("License", null,
            () => Handoff(w => w.OpenLicence()), glyph: Icons.Key()));
        KeepOpen(top);
        top.Children.Add(Link("About VelteVo", null,
            () => Handoff(w => w.OpenAbout()), glyph: Icons.Info()));
        KeepOpen(top);
        // Explorer opens the folder already showing the log.
        top.Children.Add(Link("Show Log in Explorer", null, () =>
        {
            // Flushed first, so the file Explorer selects already holds the latest entries.
            ShowLog.Flush();
            var file = ShowLog.FilePath(true);
            // With no log file, nothing is opened.
            if (file is null) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{file}\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }, glyph: Icons.DocumentSearch()));
        KeepOpen(top);

        top.Children.Add(Rule());

        var markerPositions = _store.MarkerPositions.Count;
        var regionPositions = _store.RegionPositions.Count;
        // The scan hint shows only when both counts are zero. Otherwise both counts are shown,
        // even when one of them is zero.
        var storedNote = MacKit.Note(markerPositions == 0 && regionPositions == 0
            ? "Run Scan to read Marker and Region positions."
            : $"{markerPositions} Marker and {regionPositions} Region positions stored.", _settings);
        storedNote.Margin = new Thickness(0, 2, 0, RowGap);
        top.Children.Add(storedNote);


        // Bound to the store rather than _settings, so the shortcut and this box change the same
        // value.
        top.Children.Add(Check(WithKey("Enable Queuing", AppAction.ToggleQueuing), _store.Queuing,
            "While a Song is playing, an arrow key or a click picks the next Song. Play / Stop then starts it under REAPER’s own smooth seek setting instead of stopping.",
            on => { _store.Queuing = on; Changed(); }));

        bottom.Children.Add(Rule());
        var revert = Link("Reset All to Defaults", null,
            () => Handoff(w => w.ConfirmFactoryReset()), glyph: Icons.ResetAll());
        // No bottom margin, so the reset link sits flush with the foot of the list.
        revert.Margin = new Thickness(0);
        bottom.Children.Add(revert);
    }

    // Closes this window and returns control to the main window, the parent of every sheet
    // here.
    private void Handoff(Action<EditionView> action)
    {
        // Captured before Dismiss. The action is queued at Background priority, below Dismiss's
        // Input priority, so the sheet is closed before the main window acts.
        var main = _main;
        Dismiss();
        main.Dispatcher.BeginInvoke(() => action(main),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    // ---- Controls -----------------------------------------------------

    private FrameworkElement SizeSlider(string title, string key, double fallback, double min, double max)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, RowGap) };
        var label = new TextBlock
        {
            Text = title, Width = MacKit.LabelColumn, Margin = new Thickness(0, 0, MacKit.LabelGap, 0),
            FontFamily = RowMetrics.UiFont, FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = new SolidColorBrush(RowMetrics.Solid(_settings.TextColor.WithOpacity(0.6), SheetChrome.Ground(_settings)))
        };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);

        // A stored value outside the range is shown at the nearer end, for example 3.5 shown as
        // 2.9. The stored value is left as it is until the slider moves.
        var slider = new Slider { Minimum = min, Maximum = max, Value = Math.Clamp(Defaults.Double(key, fallback), min, max), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        MacKit.DragsAnywhere(slider, dragging =>
        {
            // After the drag ends, one deferred repaint and rebuild catches up on changes that
            // were ignored during it. It is skipped if the sheet is closing or another drag has
            // begun.
            _gesturing = dragging;
            if (!dragging)
                Dispatcher.BeginInvoke(() => { if (!_dismissed && !_gesturing) { Repaint(); Rebuild(); } },
                    System.Windows.Threading.DispatcherPriority.Input);
        });
        slider.ValueChanged += (_, e) =>
        {
            // Changes under 0.0001 are ignored, so they neither record undo nor write the value.
            if (Math.Abs(e.NewValue - e.OldValue) < 0.0001) return;
            _store.RecordUndo(coalescing: true);
            Defaults.Set(key, e.NewValue);
            _settings.BumpLayout();
            _onChanged();
        };
        row.Children.Add(slider);
        return row;
    }

    private FrameworkElement Picker(string title, IEnumerable<(string value, string label)> options, string selected, Action<string> onPick)
    {
        var box = new ComboBox { FontFamily = RowMetrics.UiFont, FontSize = PickerSize, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        AutomationProperties.SetName(box, title);

        foreach (var (value, label) in options)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            AutomationProperties.SetName(item, label);
            box.Items.Add(item);
            // If no option matches `selected`, the box shows no selection.
            if (value == selected) box.SelectedItem = item;
        }

        box.SelectionChanged += (_, _) =>
        {
            // `selected` is the value at build time. Picking it again records no undo and calls
            // nothing.
            if (box.SelectedItem is ComboBoxItem { Tag: string value } && value != selected)
            {
                _store.RecordUndo();
                onPick(value);
            }
        };

        return PickerRow(title, box);
    }

    private DockPanel PickerRow(string title, ComboBox box)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, RowGap) };
        var label = new TextBlock
        {
            Text = title, MinWidth = MacKit.LabelColumn, Margin = new Thickness(0, 0, MacKit.LabelGap, 0), FontFamily = RowMetrics.UiFont,
            FontSize = PickerSize, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(_settings.TextColor)
        };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        row.Children.Add(box);
        return row;
    }

    // The NamedColor choices a Picker offers the user: the full set by default, but a call
    // that arrives with its own short list gets exactly that set instead.
    private FrameworkElement ColorPicker(string title, NamedColor selected, Action<NamedColor> onPick,
        NamedColor[] choices = null)
    {
        var light = _settings.Background.IsLight();
        // A Custom value has no name in Swatched's list, so it gets its own entry, appended
        // after the others.
        return Swatched(title, (choices ?? NamedColor.All)
                .Select(v => (v, v.Label(), v.Resolve(light) ?? _settings.TextColor)),
            selected, onPick, (() => selected.Resolve(light) ?? _settings.TextColor, NamedColor.Custom));
    }

    // Prefixes every picker label with a swatch of that colour, so the palette reads at a
    // glance rather than only once opened.
    //
    // `custom`, when the selection is one no other entry names, adds a "Custom" entry for it,
    // and a "Custom…" entry that opens the colour picker.
    private FrameworkElement Swatched<T>(string title, IEnumerable<(T value, string label, Color colour)> options,
        T selected, Action<T> onPick,
        (Func<Color> colour, Func<Color, T> build)? custom = null) where T : struct, IEquatable<T>
    {
        var box = new ComboBox { FontFamily = RowMetrics.UiFont, FontSize = PickerSize, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        AutomationProperties.SetName(box, title);

        var all = options.ToList();
        // Only added when the current value matches no listed option. A listed value never gets a
        // duplicate "Custom" row.
        if (custom is not null && !all.Any(o => o.value.Equals(selected)))
            all.Add((selected, "Custom", custom.Value.colour()));

        foreach (var (value, label, colour) in all)
        {
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new Border
            {
                Width = 11, Height = 11, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = new SolidColorBrush(colour),
                BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(_settings.TextColor.WithOpacity(0.25))
            });
            content.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var item = new ComboBoxItem { Content = content, Tag = value };
            AutomationProperties.SetName(item, label);
            box.Items.Add(item);
            if (value.Equals(selected)) box.SelectedItem = item;
        }

        // The entry that opens the colour picker, set apart from the palette by a separator.
        ComboBoxItem prompt = null;
        if (custom is not null)
        {
            box.Items.Add(new QuietSeparator());
            prompt = new ComboBoxItem { Content = new TextBlock { Text = "Custom…", VerticalAlignment = System.Windows.VerticalAlignment.Center } };
            AutomationProperties.SetName(prompt, "Custom…");
            box.Items.Add(prompt);
        }

        box.SelectionChanged += (_, _) =>
        {
            if (prompt is not null && box.SelectedItem == prompt && custom is not null)
            {
                var picker = custom.Value;
                // The list goes back to the current choice; the picker decides what follows.
                box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is T current && current.Equals(selected));
                // Recorded before the picker opens.
                _store.RecordUndo();
                // The dropdown is closed before the picker is offered.
                box.IsDropDownOpen = false;
                // The picker is opened once this gesture has finished; while it is open the sheet
                // refuses to dismiss.
                Dispatcher.BeginInvoke(() =>
                {
                    _colourPickerOpen = true;
                    try
                    {
                        // A confirmed colour is built into a value through `build`. The second
                        // callback re-applies the value from before the picker opened.
                        ColorPickerWindow.Pick(this, _settings, title, picker.colour(), c => onPick(picker.build(c)),
                            () => onPick(selected));
                    }
                    finally
                    {
                        // Cleared in finally, so an exception from Pick cannot leave the sheet
                        // unable to dismiss.
                        _colourPickerOpen = false;
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            if (box.SelectedItem is ComboBoxItem { Tag: T value } && !value.Equals(selected))
            {
                _store.RecordUndo();
                onPick(value);
            }
        };

        return PickerRow(title, box);
    }

    private CheckBox Check(string label, bool on, string tip, Action<bool> onToggle)
    {
        var box = new CheckBox { Content = label, IsChecked = on, ToolTip = tip, Margin = new Thickness(0, 0, 0, RowGap) };
        // Click is raised by the user, not by setting IsChecked, so building the box does not fire
        // onToggle.
        box.Click += (_, _) => onToggle(box.IsChecked == true);
        return box;
    }

    private Button Link(string label, string tip, Action onClick, Color? ink = null, FrameworkElement glyph = null)
    {
        // Padded horizontally by one full panel radius.
        var button = new Button
        {
            ToolTip = tip,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(PanelRadius, 3, PanelRadius, 3),
            Margin = new Thickness(0, 0, 0, RowGap),
            FontSize = PickerSize,
        };
        if (ink is { } c) button.Foreground = new SolidColorBrush(c);
        if (glyph is null)
        {
            button.Content = label;
        }
        else
        {
            // A glyph and the label beyond it, side by side: the link reads as the thing it does,
            // not only from its words.
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The glyph is sized to the button's font size, so it matches the label beside it.
            Icons.AtSize(glyph, button.FontSize);
            // The glyph takes its row's own ink, the way its label does.
            IconTint.Tint(glyph, new SolidColorBrush(ink ?? _settings.TextColor));
            glyph.Margin = new Thickness(0, 0, 6, 0);
            glyph.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            content.Children.Add(glyph);
            content.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            button.Content = content;
        }
        button.Click += (_, _) => onClick();
        return button;
    }

    private Border Rule() => new()
    {
        Height = 1,
        Margin = new Thickness(0, 0, 0, RowGap),
        Background = new SolidColorBrush(PanelLine())
    };
}
