/*
 * Edits each action's keyboard hotkey, background hotkey and MIDI trigger in a grid. Rebuild
 * redraws the grid from the settings after every change, so each row shows what the settings hold.
 * Two fields drive the waiting labels. _recording names the action and column waiting for a key
 * press, which OnKey fills from the next key that is not a modifier. _learning names the action
 * waiting for MIDI; the MidiControl learn callback completes it through Learnt on the window's
 * dispatcher. StopWaiting clears both before any new wait starts, so only one wait of either kind
 * is pending at a time.
 */
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/// <summary>
/// Customise Hotkeys: for every action, its keyboard hotkey (switched on or off), a background
/// hotkey that works while another program is in front, and a MIDI trigger learnt from the next
/// message a controller sends. Every change is stored at once through the settings.
/// </summary>
public sealed class HotkeysWindow : Window
{
    /// <summary>
    /// These are fixed widths for the two hotkey columns and the MIDI column, which holds a label
    /// and a clear button; the action column takes whatever width remains.
    /// </summary>
    const double KeyColumn = 132;
    const double MidiColumn = 150;

    readonly AppSettings _settings;
    readonly MidiControl _midi;
    /// <summary>
    /// The grid has four columns: action, hotkey, background hotkey and MIDI trigger. Row 0 is the
    /// header and each later row is one action, all recreated by Rebuild.
    /// </summary>
    readonly Grid _rows = new();
    // The action and column waiting for a key press, and the action waiting for MIDI.
    (AppAction Action, bool Background)? _recording;
    AppAction? _learning;

    public HotkeysWindow(AppSettings settings, MidiControl midi)
    {
        _settings = settings;
        _midi = midi;
        Title = "VelteVo";
        SheetChrome.Dress(this, settings, 680);

        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(SheetChrome.Heading("Customize Hotkeys"));
        var intro = MacKit.Prose("Click a hotkey, then press the keys for it; Esc cancels, Delete clears a Background Hotkey. " +
            "Background Hotkeys also work while another program is in front. Click Learn, then press a key, pad or pedal on a MIDI controller.",
            settings, MacKit.CaptionSize, 0.7);
        intro.Margin = new Thickness(0, 0, 0, 16);
        stack.Children.Add(intro);
        foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(KeyColumn),
                     new GridLength(KeyColumn), new GridLength(MidiColumn) })
            _rows.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        stack.Children.Add(_rows);

        var bottom = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 20, 0, 0) };
        var reset = MacKit.SheetButton("Reset All Hotkeys");
        reset.Click += (_, _) =>
        {
            if (!Sheets.Confirm(this, _settings, "Reset All Hotkeys?",
                    "Every action gets its original hotkey back, and all Background Hotkeys and MIDI Triggers are cleared.",
                    "Reset", "Cancel", destructive: true)) return;
            // A pending key wait or MIDI learn is dropped before the reset, so a late learn result
            // cannot write a trigger back into the freshly cleared settings.
            StopWaiting();
            _settings.ResetAppHotkeys();
            Rebuild();
        };
        DockPanel.SetDock(reset, Dock.Left);
        bottom.Children.Add(reset);
        var done = MacKit.SheetButton("Done");
        // Default and cancel together, so Enter and Esc close the window unless a hotkey is
        // waiting for its keys.
        done.IsDefault = true;
        done.IsCancel = true;
        done.Click += (_, _) => Close();
        DockPanel.SetDock(done, Dock.Right);
        bottom.Children.Add(done);
        stack.Children.Add(bottom);
        Content = SheetChrome.Frame(stack, settings);

        // Preview runs while the event tunnels down, before the focused control sees the key, so
        // OnKey can claim every key while a hotkey waits.
        PreviewKeyDown += OnKey;
        // A learn left running would swallow the next MIDI message meant for an action.
        Closed += (_, _) => StopWaiting();
        // This first build draws the grid with no wait pending.
        Rebuild();
    }

    /// <summary>Lays out the heading row and one row per action from the settings.</summary>
    void Rebuild()
    {
        // Clearing both the children and the row definitions lets AddRow number rows from zero
        // again. The fresh buttons read _recording and _learning for their labels.
        _rows.Children.Clear();
        _rows.RowDefinitions.Clear();
        AddRow(Header("Action"), Header("Hotkey"), Header("Background Hotkey"), Header("MIDI Trigger"));
        // There is one row per AppAction value, in declaration order.
        foreach (var action in Enum.GetValues<AppAction>())
        {
            var on = _settings.IsHotkeyEnabled(action);
            var name = new CheckBox
            {
                Content = action.Label(), IsChecked = on, VerticalAlignment = VerticalAlignment.Center,
                FontFamily = RowMetrics.UiFont, FontSize = MacKit.CaptionSize,
                Foreground = new SolidColorBrush(_settings.TextColor),
                ToolTip = "Switches this action’s hotkeys on or off.",
            };
            var captured = action;
            // The rebuild lets the two hotkey buttons pick up the new enabled state.
            name.Click += (_, _) => { _settings.SetHotkeyEnabled(name.IsChecked == true, captured); Rebuild(); };
            // The keyboard column always has a hotkey to show, while the background column may
            // have none and then shows a dash.
            var primary = KeyButton(action, false, _settings.DisplayHotkey(action).Display);
            // For a switched-off action only the two hotkey buttons are disabled; its MIDI cell
            // stays usable.
            primary.IsEnabled = on;
            var secondary = KeyButton(action, true, _settings.SecondaryHotkey(action)?.Display ?? "—");
            secondary.IsEnabled = on;
            AddRow(name, primary, secondary, MidiCell(action));
        }
    }

    void AddRow(params FrameworkElement[] cells)
    {
        _rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var column = 0; column < cells.Length; column++)
        {
            // Every cell except the first gets an 8-unit left gap, and 3 units above and below
            // space the rows.
            cells[column].Margin = new Thickness(column == 0 ? 0 : 8, 3, 0, 3);
            // The row just added is the last definition, so its index is Count − 1. For example,
            // the header goes to row 0 and the first action to row 1.
            Grid.SetRow(cells[column], _rows.RowDefinitions.Count - 1);
            Grid.SetColumn(cells[column], column);
            _rows.Children.Add(cells[column]);
        }
    }

    TextBlock Header(string text) => new()
    {
        Text = text, FontFamily = RowMetrics.UiFont, FontSize = 11, FontWeight = RowMetrics.HeadingWeight,
        Foreground = new SolidColorBrush(RowMetrics.Solid(_settings.TextColor.WithOpacity(0.6), SheetChrome.Ground(_settings))),
    };

    Button KeyButton(AppAction action, bool background, string shown)
    {
        // A button waits only when both the action and the column match, so one action's keyboard
        // and background buttons wait separately.
        var waiting = _recording is { } r && r.Action == action && r.Background == background;
        var button = MacKit.SheetButton(waiting ? "Press Keys…" : shown);
        button.FontSize = MacKit.CaptionSize;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        if (waiting) button.Foreground = new SolidColorBrush(_settings.SelectionColor.Base(_settings.IsLightBackground));
        button.Click += (_, _) =>
        {
            // Clicking any hotkey button, even the one already waiting, cancels what was pending
            // and waits on this one. Unlike Learn, a second click does not stop waiting.
            StopWaiting();
            _recording = (action, background);
            Rebuild();
        };
        return button;
    }

    FrameworkElement MidiCell(AppAction action)
    {
        var row = new DockPanel { LastChildFill = true };
        // A stored trigger is shown with its clear button unless this action is learning, when the
        // waiting label replaces it.
        if (_settings.MidiTriggerFor(action) is { } trigger && _learning != action)
        {
            var clear = MacKit.SheetButton("×");
            clear.FontSize = MacKit.CaptionSize;
            clear.Margin = new Thickness(4, 0, 0, 0);
            clear.ToolTip = "Clears this MIDI Trigger.";
            clear.Click += (_, _) => { _settings.SetMidiTrigger(null, action); Rebuild(); };
            DockPanel.SetDock(clear, Dock.Right);
            row.Children.Add(clear);
            row.Children.Add(LearnButton(action, TriggerLabel(trigger)));
        }
        else row.Children.Add(LearnButton(action, _learning == action ? "Waiting for MIDI…" : "Learn"));
        return row;
    }

    Button LearnButton(AppAction action, string label)
    {
        var button = MacKit.SheetButton(label);
        button.FontSize = MacKit.CaptionSize;
        button.Click += (_, _) =>
        {
            // A second click on the waiting button stops waiting.
            var again = _learning == action;
            StopWaiting();
            if (!again)
            {
                _learning = action;
                // The callback is moved onto the window's dispatcher before Learnt touches
                // settings or controls. The captured action lets Learnt drop a result that arrives
                // after this learn was stopped or replaced.
                _midi.BeginLearn(trigger => Dispatcher.BeginInvoke(new Action(() => Learnt(action, trigger))));
            }
            Rebuild();
        };
        return button;
    }

    /// <summary>Binds a learnt trigger; an action that held it before loses it, so each trigger runs one action.</summary>
    void Learnt(AppAction action, MidiTrigger trigger)
    {
        // A result for an action that is no longer learning is ignored, including one that arrives
        // after StopWaiting.
        if (_learning != action) return;
        _learning = null;
        // For example, if Play holds Note 60 · Ch 1 and Stop learns that same trigger, Play's
        // trigger is cleared first and then Stop gets it.
        if (_settings.ActionForMidi(trigger) is { } other && other != action) _settings.SetMidiTrigger(null, other);
        _settings.SetMidiTrigger(trigger, action);
        Rebuild();
    }

    /// <summary>
    /// Channel is zero-based in the trigger and shown one-based, so NoteOn with Data1 60 and
    /// Channel 0 reads "Note 60 · Ch 1". Any kind other than NoteOn or ControlChange is labelled
    /// Program.
    /// </summary>
    static string TriggerLabel(MidiTrigger trigger) => trigger.Kind switch
    {
        MidiTriggerKind.NoteOn => $"Note {trigger.Data1}",
        MidiTriggerKind.ControlChange => $"CC {trigger.Data1}",
        _ => $"Program {trigger.Data1}",
    } + $" · Ch {trigger.Channel + 1}";

    /// <summary>While a hotkey waits, the next key press with its modifiers becomes that hotkey.</summary>
    void OnKey(object sender, KeyEventArgs e)
    {
        // With no hotkey waiting, keys pass through, so Enter and Esc reach the Done button.
        if (_recording is not { } recording) return;
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
        // arrives as Key.System with SystemKey F.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier alone is part of the hotkey still being typed.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin) return;
        // The Windows key is masked out, so Win+Ctrl+K is stored as Ctrl+K.
        var modifiers = Keyboard.Modifiers & ~ModifierKeys.Windows;
        // The wait ends before the key is applied, so each branch's Rebuild draws the button with
        // its stored label.
        _recording = null;
        // Plain Esc cancels with no change; Esc with a modifier is recorded like any other key.
        if (key == Key.Escape && modifiers == ModifierKeys.None) { Rebuild(); return; }
        // Plain Delete or Backspace clears only a background hotkey. In the keyboard column these
        // keys are recorded as the hotkey itself.
        if (recording.Background && key is Key.Delete or Key.Back && modifiers == ModifierKeys.None)
            _settings.SetSecondaryHotkey(null, recording.Action);
        else if (recording.Background)
            _settings.SetSecondaryHotkey(new Hotkey(key, modifiers, Hotkey.KeyLabel(key)), recording.Action);
        else
            _settings.SetHotkey(new Hotkey(key, modifiers, Hotkey.KeyLabel(key)), recording.Action);
        Rebuild();
    }

    void StopWaiting()
    {
        _recording = null;
        // CancelLearn is called only while a learn is pending, so closing the window with nothing
        // waiting leaves MidiControl alone.
        if (_learning is null) return;
        _learning = null;
        _midi.CancelLearn();
    }
}
