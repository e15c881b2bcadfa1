using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// The Show Timer strip: Runtime, Playing, Break, Remaining (the Setlist's playing time left) and
/// the Clock, side by side. In SHOW Mode it shows the counters chosen for it and a double-click
/// asks for Schedule Show Start. Outside SHOW Mode every counter not taken off the strip shows:
/// a click chooses whether it appears in SHOW Mode, a sideways drag reorders, a drag up or down
/// moves the bar to the other side of the Setlist, and the right-click menu colours, hides and
/// schedules. The inner edge resizes the bar.
/// </summary>
public sealed class ShowTimerBar : Grid
{
    const double DragThreshold = 6;
    const double LeastHeight = 40;
    const double MostHeight = 200;

    readonly SongStore _store;
    readonly AppSettings _settings;
    readonly UniformGrid _cells = new() { Rows = 1 };
    readonly Border _grip = new() { Height = 6, Background = Brushes.Transparent, Cursor = Cursors.SizeNS };
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly List<(ShowTimerField Field, Border Cell, TextBlock Value)> _shown = [];

    // A press on a counter, and whether it has become a drag.
    (ShowTimerField Field, Border Cell)? _pressed;
    Point _pressAt;
    bool _dragging;
    // The bar's resize, from the height and appearance when it began.
    double? _resizeFrom;
    // What the counters were last built from.
    string? _layout;
    AppearanceSnapshot? _resizeBefore;

    /// <summary>Raised when the bar asks for Schedule Show Start.</summary>
    public event EventHandler? ScheduleRequested;

    public ShowTimerBar(SongStore store, AppSettings settings)
    {
        _store = store;
        _settings = settings;
        Children.Add(_cells);
        Children.Add(_grip);
        Background = Brushes.Transparent;
        _clock.Tick += (_, _) => UpdateValues();
        _store.ShowTimer.PropertyChanged += OnTimerChanged;
        _store.PropertyChanged += OnStoreChanged;
        _settings.PropertyChanged += OnSettingsChanged;
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2 && ShowMode) { e.Handled = true; ScheduleRequested?.Invoke(this, EventArgs.Empty); }
        };
        PreviewMouseMove += OnMove;
        PreviewMouseLeftButtonUp += OnRelease;
        LostMouseCapture += (_, _) => EndPress();
        _grip.MouseLeftButtonDown += (_, e) =>
        {
            if (SongStore.ListenerLocked) return;
            _resizeFrom = ActualHeight;
            _resizeBefore = _settings.Snapshot();
            _pressAt = e.GetPosition(Parent as IInputElement ?? this);
            _grip.CaptureMouse();
            e.Handled = true;
        };
        _grip.MouseMove += (_, e) =>
        {
            if (_resizeFrom is not { } from || !_grip.IsMouseCaptured) return;
            var dy = e.GetPosition(Parent as IInputElement ?? this).Y - _pressAt.Y;
            // The grip is the inner edge: at the top of a bottom bar, dragging up grows it.
            Height = Math.Clamp(_settings.ShowTimerAtTop ? from + dy : from - dy, LeastHeight, MostHeight);
        };
        _grip.MouseLeftButtonUp += (_, _) =>
        {
            if (_resizeFrom is null) return;
            _grip.ReleaseMouseCapture();
            if (_resizeBefore is { } before && Math.Abs(Height - _resizeFrom.Value) > 0.5)
            {
                _store.RecordUndo(before);
                Defaults.Set(AppSettings.ShowTimerHeightKey, Height);
                _settings.BumpLayout();
            }
            _resizeFrom = null;
            _resizeBefore = null;
        };
        Refresh();
    }

    bool ShowMode => _store.CurrentMode == SongStore.Mode.Show;

    void OnTimerChanged(object? sender, PropertyChangedEventArgs e) => UpdateValues();

    void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SongStore.CurrentMode)) Refresh();
    }

    void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is { } name && name.StartsWith("ShowTimer", StringComparison.Ordinal)) Refresh();
    }

    /// <summary>The counters on the strip now, in their order.</summary>
    IEnumerable<ShowTimerField> Fields => _settings.ShowTimerOrder
        .Where(f => !_settings.ShowTimerHidden.Contains(f) && (!ShowMode || _settings.ShowTimerFields.Contains(f)));

    /// <summary>
    /// Rebuilds the counters when the settings or the mode change what they show, then updates
    /// their readings. The view calls this often, so an unchanged strip keeps its counters and a
    /// press on one of them survives.
    /// </summary>
    public void Refresh()
    {
        // A resize in progress owns the height until it is released.
        if (_resizeFrom is null)
            Height = Math.Clamp(Defaults.Double(AppSettings.ShowTimerHeightKey, AppSettings.DefaultShowTimerHeight), LeastHeight, MostHeight);
        _grip.VerticalAlignment = _settings.ShowTimerAtTop ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        var light = _settings.IsLightBackground;
        var layout = string.Join(",", Fields.Select(f => $"{f}:{_settings.ShowTimerFields.Contains(f)}:{Ink(f, light)}"))
            + $"|{ShowMode}|{Height}|{_settings.Background}|{_settings.TextColor}";
        if (layout == _layout) { UpdateValues(); return; }
        _layout = layout;
        _cells.Children.Clear();
        _shown.Clear();
        var labelSize = Math.Max(8, Height * 0.14);
        var valueSize = Math.Max(12, Height * 0.38);
        foreach (var field in Fields)
        {
            var on = _settings.ShowTimerFields.Contains(field);
            var ink = Ink(field, light);
            var value = new TextBlock
            {
                FontFamily = RowMetrics.DigitFont, FontSize = valueSize, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(ink), HorizontalAlignment = HorizontalAlignment.Center,
            };
            RowMetrics.TabularDigits(value);
            var label = RowMetrics.Spaced(field.Label().ToUpperInvariant(), labelSize, RowMetrics.HeadingSpacing,
                RowMetrics.HeadingWeight, RowMetrics.HeadingInk(light, _settings.Background.PanelColor()));
            label.Margin = new Thickness(0, 2, 0, 0);
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(value);
            stack.Children.Add(label);
            var cell = new Border
            {
                Child = stack, Background = Brushes.Transparent, CornerRadius = new CornerRadius(6),
                // Outside SHOW Mode a counter left out of SHOW Mode is shown faint.
                Opacity = ShowMode || on ? 1 : 0.35,
                ToolTip = ShowMode ? field.Help() + " Double-click to schedule the Show’s start."
                    : field.Help() + (field == ShowTimerField.Clock
                        ? " Click to show it in SHOW Mode, with seconds, or not at all."
                        : on ? " Click to leave it out of SHOW Mode." : " Click to show it in SHOW Mode."),
            };
            var captured = field;
            cell.MouseLeftButtonDown += (_, e) =>
            {
                if (ShowMode || e.ClickCount != 1 || SongStore.ListenerLocked) return;
                _pressed = (captured, cell);
                _pressAt = e.GetPosition(this);
                e.Handled = true;
            };
            cell.MouseRightButtonUp += (_, e) => { e.Handled = true; OpenMenu(captured, cell); };
            _cells.Children.Add(cell);
            _shown.Add((field, cell, value));
        }
        // The clock ticks only while it is on the strip.
        if (_shown.Any(s => s.Field == ShowTimerField.Clock)) _clock.Start(); else _clock.Stop();
        UpdateValues();
    }

    /// <summary>A counter's ink: its own colour, else red for Remaining and the text colour for the rest.</summary>
    Color Ink(ShowTimerField field, bool light) =>
        (_settings.ShowTimerColors.TryGetValue(field, out var picked) ? picked.Resolve(light) : null)
        ?? (field == ShowTimerField.Remaining ? AppTheme.Red(light).WithOpacity(0.85) : _settings.TextColor);

    void UpdateValues()
    {
        foreach (var (field, _, value) in _shown) value.Text = Reading(field);
    }

    /// <summary>What a counter reads now.</summary>
    string Reading(ShowTimerField field)
    {
        var timer = _store.ShowTimer;
        switch (field)
        {
            case ShowTimerField.Total:
                // A scheduled start counts down, shown with a minus sign until the Show begins.
                return timer.TotalSeconds < 0 ? "−" + Song.FormatLength(-timer.TotalSeconds) : Song.FormatLength(timer.TotalSeconds);
            case ShowTimerField.Play:
                return Song.FormatLength(timer.PlaySeconds);
            case ShowTimerField.Gap:
                return Song.FormatLength(timer.GapSeconds);
            case ShowTimerField.Remaining:
                // Looped time is playing time that does not move through the Setlist.
                return _store.SetLengthSeconds is { } set
                    ? Song.FormatLength(Math.Max(0, set - Math.Max(0, timer.PlaySeconds - timer.LoopedSeconds)))
                    : "–:––";
            default:
                // The clock as this machine writes the time.
                return WallClock.Reading(DateTime.Now, _settings.ShowTimerClockSeconds);
        }
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        if (_pressed is not { } pressed) return;
        if (e.LeftButton != MouseButtonState.Pressed) { EndPress(); return; }
        var at = e.GetPosition(this);
        var dx = at.X - _pressAt.X;
        var dy = at.Y - _pressAt.Y;
        if (!_dragging)
        {
            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) <= DragThreshold) return;
            _dragging = true;
            CaptureMouse();
            pressed.Cell.Opacity = 0.6;
        }
        pressed.Cell.RenderTransform = new TranslateTransform(Math.Abs(dx) >= Math.Abs(dy) ? dx : 0, 0);
        e.Handled = true;
    }

    void OnRelease(object sender, MouseButtonEventArgs e)
    {
        if (_pressed is not { } pressed) return;
        var at = e.GetPosition(this);
        var dx = at.X - _pressAt.X;
        var dy = at.Y - _pressAt.Y;
        var dragged = _dragging;
        EndPress();
        e.Handled = true;
        _store.RecordUndo();
        if (!dragged)
        {
            // A click chooses whether the counter appears in SHOW Mode; the Clock also cycles its
            // seconds.
            if (pressed.Field == ShowTimerField.Clock) _settings.CycleShowTimerClock();
            else _settings.ToggleShowTimerField(pressed.Field);
        }
        else if (Math.Abs(dy) > Math.Abs(dx))
        {
            // Up or down past the bar's own height moves it to the other side of the Setlist.
            if (Math.Abs(dy) > ActualHeight / 2 && (dy < 0) != _settings.ShowTimerAtTop)
                _settings.ShowTimerAtTop = dy < 0;
        }
        else
        {
            // The counter lands in the slot under the pointer, counted along the whole order so
            // hidden counters keep their places.
            var slot = _shown.Count == 0 ? 0 : Math.Clamp((int)(at.X / Math.Max(1, ActualWidth / _shown.Count)), 0, _shown.Count - 1);
            var target = _settings.ShowTimerOrder.ToList().IndexOf(_shown[slot].Field);
            _settings.MoveShowTimerField(pressed.Field, target);
        }
        Refresh();
    }

    void EndPress()
    {
        if (_pressed is { } pressed)
        {
            pressed.Cell.RenderTransform = Transform.Identity;
            pressed.Cell.Opacity = ShowMode || _settings.ShowTimerFields.Contains(pressed.Field) ? 1 : 0.35;
        }
        var wasDragging = _dragging;
        _pressed = null;
        _dragging = false;
        if (wasDragging && IsMouseCaptured) ReleaseMouseCapture();
    }

    /// <summary>The counter's menu: its colour, taking it off the strip or back, and Schedule Show Start.</summary>
    void OpenMenu(ShowTimerField field, FrameworkElement cell)
    {
        var menu = new ContextMenu { PlacementTarget = cell };
        var light = _settings.IsLightBackground;
        if (!ShowMode && !SongStore.ListenerLocked)
        {
            var current = _settings.ShowTimerColors.TryGetValue(field, out var picked) ? picked : NamedColor.Automatic;
            var colours = new MenuItem { Header = field.Label() + " Color" };
            foreach (var colour in NamedColor.AllInk)
            {
                var swatch = new Border
                {
                    Width = 11, Height = 11, CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(colour.Resolve(light) ?? Ink(field, light).WithOpacity(1)),
                };
                var item = new MenuItem { Header = colour.Label(), Icon = swatch, IsChecked = colour == current };
                item.Click += (_, _) => { _store.RecordUndo(); _settings.SetShowTimerColor(field, colour); };
                colours.Items.Add(item);
            }
            menu.Items.Add(colours);
            var hide = new MenuItem { Header = "Hide " + field.Label(), IsEnabled = _settings.CanHideShowTimerField(field) };
            hide.Click += (_, _) => { _store.RecordUndo(); _settings.HideShowTimerField(field); };
            menu.Items.Add(hide);
            foreach (var hidden in _settings.ShowTimerOrder.Where(_settings.ShowTimerHidden.Contains))
            {
                var show = new MenuItem { Header = "Show " + hidden.Label() };
                show.Click += (_, _) => { _store.RecordUndo(); _settings.UnhideShowTimerField(hidden); };
                menu.Items.Add(show);
            }
            menu.Items.Add(new Separator());
        }
        var schedule = new MenuItem { Header = "Schedule Show Start…", IsEnabled = _store.CanScheduleShowStart };
        schedule.Click += (_, _) => ScheduleRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(schedule);
        menu.IsOpen = true;
    }

    /// <summary>Stops following the store and settings, before the view is dropped.</summary>
    public void Unhook()
    {
        _clock.Stop();
        _store.ShowTimer.PropertyChanged -= OnTimerChanged;
        _store.PropertyChanged -= OnStoreChanged;
        _settings.PropertyChanged -= OnSettingsChanged;
    }
}
