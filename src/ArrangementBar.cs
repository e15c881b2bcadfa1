using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace VelteVo;

/// <summary>
/// The song-section bar: draws an <see cref="ArrangementBarState"/> as a rail of panels, one a
/// section, placed by where each section starts and ends in the song. It marks the cued or playing
/// section, the queued one and the one being counted in or jumped to, shows loop marks, and runs
/// a playhead line across the rail. A click cues a section and a double click plays it; the
/// right-click menu plays, loops, renames, colours and moves the bar. A grip under or over the
/// bar drags its height. The view hands in what the bar reads and does through the callbacks.
/// </summary>
public sealed class ArrangementBar : Grid
{
    private const double SmallestHeight = 30, TallestHeight = 160, GripThickness = 6, LineWidth = 2;

    private readonly Canvas _rail = new() { ClipToBounds = true };
    private readonly Rectangle _line = new() { Width = LineWidth, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly List<(ArrangementBarSection Section, Border Panel)> _panels = new();
    private readonly List<FrameworkElement> _grips = new();
    private ArrangementBarState _state = new();
    private TextBox? _renameBox;
    private UIElement? _resizeGrip;

    /// <summary>Where playback is: the playing song and the fraction of it played.</summary>
    public Func<(Guid Song, double Fraction)?>? Motion { get; set; }
    /// <summary>Where the stopped playhead stands in the current song, when it stands past its start.</summary>
    public Func<double?>? StoppedAt { get; set; }
    /// <summary>The fraction the playhead line may not pass (a loop's or a launch's end).</summary>
    public Func<double?>? LineLimit { get; set; }
    /// <summary>The section being jumped to.</summary>
    public Func<int?>? JumpingTo { get; set; }
    /// <summary>The queued section waits for the running loop to finish.</summary>
    public Func<bool>? QueuedAfterLoop { get; set; }
    public Action<int, string>? Rename { get; set; }
    public Action<int>? ToggleLoop { get; set; }
    /// <summary>Gives a section a colour's stored value, or null for none.</summary>
    public Action<int, string?>? SetColor { get; set; }
    /// <summary>Cues a section.</summary>
    public Action<int>? Select { get; set; }
    /// <summary>Plays a section now.</summary>
    public Action<int>? Play { get; set; }
    /// <summary>Asks for the bar to move to the top (true) or the bottom (false).</summary>
    public Action<bool>? MoveRequested { get; set; }
    /// <summary>The bar's stored height, read when a resize starts.</summary>
    public Func<double>? HeightNow { get; set; }
    public Action<double>? HeightChanged { get; set; }
    public Action? ResizeEnded { get; set; }

    /// <summary>A section's name is being typed; the box owns the keys then.</summary>
    public bool IsRenaming => _renameBox is not null;

    /// <summary>The grip the view places at the list's edge next to the bar.</summary>
    public UIElement ResizeGrip => _resizeGrip ??= MakeResizeGrip();

    public ArrangementBar()
    {
        _rail.Children.Add(_line);
        Children.Add(_rail);
        _rail.SizeChanged += (_, _) => Place();
        // The playhead moves every frame, but only while the bar is on screen.
        Loaded += (_, _) => CompositionTarget.Rendering += MoveLine;
        Unloaded += (_, _) => CompositionTarget.Rendering -= MoveLine;
        // A grip elsewhere in the window is shown only while the bar itself is.
        IsVisibleChanged += (_, _) => ShowGrips();
    }

    /// <summary>Draws the state. While a name is typed the panels stay, so the box isn't lost.</summary>
    public void Show(ArrangementBarState state)
    {
        _state = state;
        foreach (var grip in _grips)
            grip.VerticalAlignment = state.AtTop ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        ShowGrips();
        if (IsRenaming)
            return;
        foreach (var (_, panel) in _panels)
            _rail.Children.Remove(panel);
        _panels.Clear();
        foreach (var section in state.Sections)
        {
            var panel = SectionPanel(section);
            _panels.Add((section, panel));
            _rail.Children.Insert(_rail.Children.Count - 1, panel);
        }
        _line.Fill = new SolidColorBrush(state.Ink);
        Place();
    }

    /// <summary>A new grip that drags the bar's height, for each place the view puts one.</summary>
    public UIElement MakeResizeGrip()
    {
        var grip = new Border
        {
            Height = GripThickness,
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeNS,
            VerticalAlignment = _state.AtTop ? VerticalAlignment.Top : VerticalAlignment.Bottom,
            ToolTip = "Drag to resize the arrangement bar",
        };
        // The grip lies along a whole edge of the grid it is placed in.
        SetRowSpan(grip, 100);
        SetColumnSpan(grip, 100);
        double startHeight = 0, startY = 0;
        grip.MouseLeftButtonDown += (_, e) =>
        {
            startHeight = HeightNow?.Invoke() ?? ActualHeight;
            startY = e.GetPosition(null).Y;
            grip.CaptureMouse();
            e.Handled = true;
        };
        grip.MouseMove += (_, e) =>
        {
            if (!grip.IsMouseCaptured) return;
            // Dragging away from the bar makes it taller: down for a bar at the top, up for one at the bottom.
            var moved = e.GetPosition(null).Y - startY;
            var height = Math.Round(Math.Clamp(startHeight + (_state.AtTop ? moved : -moved), SmallestHeight, TallestHeight));
            if (Math.Abs(height - (HeightNow?.Invoke() ?? height)) >= 1)
                HeightChanged?.Invoke(height);
        };
        grip.MouseLeftButtonUp += (_, e) =>
        {
            if (!grip.IsMouseCaptured) return;
            grip.ReleaseMouseCapture();
            ResizeEnded?.Invoke();
            e.Handled = true;
        };
        _grips.Add(grip);
        ShowGrips();
        return grip;
    }

    private void ShowGrips()
    {
        foreach (var grip in _grips)
            grip.Visibility = IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One section's panel with its look and its mouse handling.</summary>
    private Border SectionPanel(ArrangementBarSection section)
    {
        var s = _state;
        var ground = section.Color is { } raw && s.ResolveColor(raw) is { } own
            ? own.WithOpacity(s.Light ? 0.28 : 0.38).Over(s.Fill)
            : s.Fill;
        var live = s.Cued == section.Id;
        // The live section is washed while it plays and tinted while it is only cued or held.
        if (live)
            ground = (s.Playing && !s.Held ? s.PlayingWash : s.SelectionTint).Over(ground);
        var queued = s.Queued == section.Id;
        var outline = queued ? (QueuedAfterLoop?.Invoke() == true ? s.LoopInk : s.Ink) : s.Outline;

        var label = new TextBlock
        {
            Text = section.Name,
            Foreground = new SolidColorBrush(s.Ink),
            FontFamily = Application.Current?.TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI"),
            FontSize = 12,
            FontWeight = live ? FontWeights.SemiBold : FontWeights.Normal,
            // A section whose start is off the bar lines is named in italics.
            FontStyle = section.OffGrid ? FontStyles.Italic : FontStyles.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
        };
        var content = new Grid();
        content.Children.Add(label);
        if (section.Loop != ArrangementLoop.None)
        {
            // A loop of its own is marked by the loop sign; a section inside a wider loop by a rule.
            var engaged = s.Looping && live;
            content.Children.Add(section.Loop == ArrangementLoop.Single
                ? new TextBlock
                {
                    Text = "\u21BB",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(s.LoopInk),
                    Opacity = engaged ? 1 : 0.6,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 1, 5, 0),
                }
                : new Border
                {
                    Height = 2,
                    Background = new SolidColorBrush(s.LoopInk),
                    Opacity = engaged ? 1 : 0.6,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(4, 0, 4, 3),
                });
        }

        var panel = new Border
        {
            Background = new SolidColorBrush(ground),
            BorderBrush = new SolidColorBrush(outline),
            BorderThickness = new Thickness(queued ? s.OutlineWidth : s.OutlineWidth / 2),
            Child = content,
            Cursor = Cursors.Hand,
            ToolTip = section.Name.Length > 0 ? section.Name : null,
        };
        // The section being counted in or jumped to pulses until it plays.
        if (s.CountingIn == section.Id || JumpingTo?.Invoke() == section.Id)
            panel.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.45, new Duration(TimeSpan.FromMilliseconds(450)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            });
        panel.MouseLeftButtonDown += (_, e) =>
        {
            if (IsRenaming) return;
            if (e.ClickCount == 2) Play?.Invoke(section.Id);
            else Select?.Invoke(section.Id);
            e.Handled = true;
        };
        panel.ContextMenu = Menu(section);
        return panel;
    }

    /// <summary>The section's right-click menu. Renaming, colouring and moving are edits.</summary>
    private ContextMenu Menu(ArrangementBarSection section)
    {
        var s = _state;
        var menu = new ContextMenu();
        MenuItem Item(string header, Action act, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => act();
            return item;
        }
        menu.Items.Add(Item("Play Section", () => Play?.Invoke(section.Id)));
        menu.Items.Add(Item(section.Loop == ArrangementLoop.Single ? "Stop Looping Section" : "Loop Section",
            () => ToggleLoop?.Invoke(section.Id), s.CanLoop && section.LoopEnd is not null));
        if (!s.Edit)
            return menu;
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Rename\u2026", () => BeginRename(section)));
        var colours = new MenuItem { Header = "Colour" };
        foreach (var choice in s.Palette)
        {
            var item = Item(choice.Label, () => SetColor?.Invoke(section.Id, choice.Raw));
            if (choice.Swatch is { } swatch)
                item.Icon = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(swatch) };
            item.IsChecked = choice.Raw == section.Color;
            colours.Items.Add(item);
        }
        colours.IsEnabled = colours.Items.Count > 0;
        menu.Items.Add(colours);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(s.AtTop ? "Move Bar to Bottom" : "Move Bar to Top", () => MoveRequested?.Invoke(!s.AtTop)));
        return menu;
    }

    /// <summary>Lays a box over the section's panel; Return keeps the name, Escape drops it.</summary>
    private void BeginRename(ArrangementBarSection section)
    {
        if (_panels.FirstOrDefault(p => p.Section.Id == section.Id).Panel is not { Child: Grid content })
            return;
        var box = new TextBox
        {
            Text = section.Name,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0),
        };
        _renameBox = box;
        var done = false;
        void Finish(bool keep)
        {
            if (done) return;
            done = true;
            content.Children.Remove(box);
            _renameBox = null;
            if (keep && box.Text != section.Name)
                Rename?.Invoke(section.Id, box.Text);
            // The state may have moved on while the name was typed.
            Show(_state);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Finish(true); e.Handled = true; }
            else if (e.Key == Key.Escape) { Finish(false); e.Handled = true; }
        };
        box.LostKeyboardFocus += (_, _) => Finish(true);
        content.Children.Add(box);
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
    }

    /// <summary>Places the panels by their fractions of the song; the rail's two ends are rounded.</summary>
    private void Place()
    {
        var width = _rail.ActualWidth;
        var height = _rail.ActualHeight;
        _line.Height = height;
        for (var i = 0; i < _panels.Count; i++)
        {
            var (section, panel) = _panels[i];
            var left = Math.Clamp(section.From, 0, 1) * width;
            var right = Math.Clamp(section.To, 0, 1) * width;
            Canvas.SetLeft(panel, left);
            panel.Width = Math.Max(0, right - left);
            panel.Height = height;
            double r = _state.PanelRadius;
            panel.CornerRadius = new CornerRadius(i == 0 ? r : 0, i == _panels.Count - 1 ? r : 0,
                i == _panels.Count - 1 ? r : 0, i == 0 ? r : 0);
        }
    }

    /// <summary>Moves the playhead line: the playing song's position, else where it stopped.</summary>
    private void MoveLine(object? sender, EventArgs e)
    {
        double? at = Motion?.Invoke() is { } motion && motion.Song == _state.SongId
            ? motion.Fraction
            : StoppedAt?.Invoke();
        if (at is null || _panels.Count == 0)
        {
            _line.Visibility = Visibility.Collapsed;
            return;
        }
        var fraction = LineLimit?.Invoke() is double limit ? Math.Min(at.Value, limit) : at.Value;
        _line.Visibility = Visibility.Visible;
        Canvas.SetLeft(_line, Math.Clamp(fraction, 0, 1) * (_rail.ActualWidth - LineWidth));
    }
}
