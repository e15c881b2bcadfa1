/*
 * Builds WPF pieces for the toolbar and the first-launch sheet: a two-child row panel that puts a
 * wrapping name beside a trailing element without breaking words, the two-step setup guide window,
 * the SHOW key, and the LIVE/LINK lamps. The guide reports through Suppressed once it closes.
 * ModeChip raises ModePicked with the mode to switch to, and it only knows its current mode and
 * colours after Update is called. StatusLights shares one names-shown decision with its Pair lamp.
 * When that decision or the available width changes, it defers re-measuring both elements and
 * their ancestors, up to the enclosing DockPanel, to Loaded-priority dispatcher callbacks. Refresh
 * must be called to repaint the lamps from the presence, sync and store state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Licensing;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Key = System.Windows.Input.Key;
using Color = System.Windows.Media.Color;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// Lays out a name and an optional trailing bit on one row. When both are
/// present, the name is never measured narrower than its longest word, so
/// no word is broken in the middle.
/// </summary>
internal sealed class TitleLine : Panel
{
    protected override Size MeasureOverride(Size available)
    {
        // With no children the panel takes no space; ArrangeOverride likewise does nothing and
        // returns the offered size.
        if (InternalChildren.Count == 0) return new Size(0, 0);
        var name = InternalChildren[0];
        var bit = InternalChildren.Count > 1 ? InternalChildren[1] : null;
        var bitWidth = 0d;
        // The trailing element is measured first, with unlimited width, so it keeps its natural
        // width and the name gets only what is left.
        if (bit != null) { bit.Measure(new Size(double.PositiveInfinity, available.Height)); bitWidth = bit.DesiredSize.Width; }
        // For example, 200 available with a 40-wide bit leaves 160 for the name; an infinite width
        // passes through so the name measures at its natural width.
        var nameWidth = double.IsInfinity(available.Width) ? available.Width : Math.Max(0, available.Width - bitWidth);
        // The longest-word floor applies only with a finite width, a bit present and a TextBlock
        // name, so the desired size can exceed the offer: 100 available, bit 40, longest word 80
        // gives a desired width of 120.
        if (!double.IsInfinity(available.Width) && bit != null && name is TextBlock text) nameWidth = Math.Max(nameWidth, LongestWordWidth(text));
        name.Measure(new Size(nameWidth, available.Height));
        var height = Math.Max(name.DesiredSize.Height, bit != null ? bit.DesiredSize.Height : 0);
        // The reported width is the name's desired width plus the bit's, not the available width.
        return new Size(name.DesiredSize.Width + bitWidth, height);
    }

    // TextBlock measures the whole run so it can break anywhere; the width
    // the line may shrink to is the longest unbreakable word, with the
    // whitespace between words counted out.
    private static double LongestWordWidth(TextBlock name)
    {
        // Empty or whitespace-only text gives 0, so the floor in MeasureOverride then has no
        // effect.
        if (string.IsNullOrWhiteSpace(name.Text)) return 0;
        var typeface = new Typeface(name.FontFamily, name.FontStyle, name.FontWeight, name.FontStretch);
        // FormattedText needs the element's DPI scale so that word widths match what the TextBlock
        // renders.
        var pixelsPerDip = VisualTreeHelper.GetDpi(name).PixelsPerDip;
        var widest = 0d;
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the
        // empties left by runs of spaces.
        foreach (var word in name.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var formatted = new FormattedText(word, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, name.FontSize, Brushes.Black, pixelsPerDip);
            widest = Math.Max(widest, formatted.WidthIncludingTrailingWhitespace);
        }
        // The width is rounded up and padded by 2 so the word is not wrapped again at a fractional
        // edge; a widest word of 57.3 yields 60.
        return Math.Ceiling(widest) + 2;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count == 0) return finalSize;
        var name = InternalChildren[0];
        var bit = InternalChildren.Count > 1 ? InternalChildren[1] : null;
        // The name never gets more than the final width, and the bit is placed directly after it
        // rather than at the right edge.
        var nameWidth = Math.Min(name.DesiredSize.Width, finalSize.Width);
        name.Arrange(new Rect(0, 0, nameWidth, finalSize.Height));
        if (bit != null)
        {
            var width = bit.DesiredSize.Width;
            var height = bit.DesiredSize.Height;
            // The bit is centred vertically: in a 20-high row a 14-high bit sits at y = 3.
            bit.Arrange(new Rect(nameWidth, (finalSize.Height - height) / 2, width, height));
        }
        return finalSize;
    }
}

/// <summary>The first-launch window: the two-step setup before the program can control Jalmetec Live.</summary>
public sealed class StartupGuideWindow : Window
{
    /// <summary>
    /// Set only by the Done click and the Space handler, from the check box's state at that moment;
    /// closing the window any other way leaves it false.
    /// </summary>
    public bool Suppressed { get; private set; }

    public StartupGuideWindow(AppSettings settings)
    {
        Title = "VelteVo";
        SheetChrome.Dress(this, settings, 470);
        var column = new StackPanel { Margin = new Thickness(24) };
        column.Children.Add(SheetChrome.Heading("Before You Start"));
        column.Children.Add(MacKit.Prose("Two steps are needed before VelteVo can control Jalmetec Live:", settings, 14, 0.55));
        column.Children.Add(Step(settings, "1. The Control Script",
            "VelteVo controls Jalmetec Live through a Control Script. The next window installs it and verifies the connection; reopen it any time from Options ▸ Setup ▸ Connect to Jalmetec Live."));
        column.Children.Add(Step(settings, "2. Locators Mark Your Songs",
            "Each Song in the Setlist points to a Locator in Live’s Arrangement. Place a Locator at the start of every Song."));
        column.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 16, 0, 16), Background = new SolidColorBrush(RowMetrics.DividerColor(settings.Background.IsLight())) });
        // LastChildFill is off so that Done stays at its own width on the right instead of
        // stretching.
        var row = new DockPanel { LastChildFill = false };
        var suppress = new CheckBox
        {
            Content = "Don’t Show This Message Again",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(settings.TextColor),
            FontFamily = RowMetrics.UiFont,
            FontSize = 13,
        };
        DockPanel.SetDock(suppress, Dock.Left);
        row.Children.Add(suppress);
        // IsDefault and IsCancel route both Enter and Escape to this button.
        var done = new Button
        {
            Content = "Done", MinWidth = 78, Height = 24, IsDefault = true, IsCancel = true,
            FontFamily = RowMetrics.UiFont, FontSize = 13,
            Style = (Style)Application.Current.Resources["SheetButton"],
        };
        // IsChecked is nullable; comparing with true treats an undetermined state as unchecked.
        done.Click += (_, _) => { Suppressed = suppress.IsChecked == true; Close(); };
        DockPanel.SetDock(done, Dock.Right);
        row.Children.Add(done);
        // Space closes the guide too ("Don't Show" stays honoured), unless a
        // button or the check box has focus and takes the key itself.
        PreviewKeyDown += (_, e) =>
        {
            // CheckBox derives from ButtonBase through ToggleButton, so this one test covers both
            // the check box and Done.
            if (e.Key != Key.Space || Keyboard.FocusedElement is ButtonBase) return;
            Suppressed = suppress.IsChecked == true;
            Close();
            // Marking the key handled keeps Space from reaching any other element once the window
            // is closing.
            e.Handled = true;
        };
        column.Children.Add(row);
        Content = SheetChrome.Frame(column, settings, cornerRadius: 10);
    }

    /// <summary>
    /// Builds one numbered step: a semibold wrapped heading above body prose, with 16 of space
    /// above each step.
    /// </summary>
    private static FrameworkElement Step(AppSettings settings, string name, string body)
    {
        var step = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        step.Children.Add(new TextBox { Style = (Style)Application.Current.Resources["SheetProse"], Text = name,
            FontFamily = RowMetrics.UiFont, FontSize = 13, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
            Foreground = new SolidColorBrush(settings.TextColor) });
        step.Children.Add(MacKit.Prose(body, settings, 14, 0.55));
        return step;
    }
}

/// <summary>
/// The toolbar's SHOW key: a key cap with the brand mark and the word SHOW,
/// lit with a glowing ring in Show mode. A left click toggles between Show
/// and Edit mode.
/// </summary>
public sealed class ModeChip : Border
{
    /// <summary>
    /// The mode from the last Update call; the click handler toggles from it, so before the first
    /// Update it holds the enum's default value.
    /// </summary>
    private SongStore.Mode _mode;
    private readonly Border _key = new();
    private readonly Border _glow = new();
    /// <summary>
    /// The blurred ring spreads past its border, and this grid's rounded clip, matching the key's
    /// 5-unit corners, keeps the glow inside the key's outline.
    /// </summary>
    private readonly Grid _glowClip = new();
    /// <summary>
    /// Built with its own colour, which Update replaces through RowMetrics.Repaint.
    /// </summary>
    private readonly Panel _keyText = RowMetrics.Spaced("SHOW", 15, spacing: 2.5, weight: FontWeights.Bold);
    private readonly Path _mark;

    private const double MarkHeight = 14d;
    private const double MarkGap = 8;
    private const double KeyWidth = 98;
    private const double KeyHeight = 30;
    public const double ChipHeight = 38d;

    public event Action<SongStore.Mode>? ModePicked;

    public ModeChip()
    {
        _mark = new Path { Stretch = Stretch.Fill, Data = BrandMark.Outline };
        Width = KeyWidth;
        Height = KeyHeight;
        VerticalAlignment = VerticalAlignment.Center;
        CornerRadius = new CornerRadius(5);
        _glow.CornerRadius = new CornerRadius(5);
        _glow.BorderThickness = new Thickness(4);
        _glow.Effect = new BlurEffect { Radius = 8 };
        _glowClip.Children.Add(_glow);
        // The clip rectangle uses the key constants, so it only fits while the chip keeps Width =
        // KeyWidth and Height = KeyHeight.
        _glowClip.Clip = new RectangleGeometry(new Rect(0, 0, KeyWidth, KeyHeight), 5, 5);
        _key.CornerRadius = new CornerRadius(5);
        _key.BorderThickness = new Thickness(1.5);
        _key.Background = Brushes.Transparent;

        // Layout rounding and pixel snapping are turned off so the letter-spaced word keeps its
        // fractional positions.
        _keyText.UseLayoutRounding = false;
        _keyText.SnapsToDevicePixels = false;

        // With Stretch.Fill the outline is scaled to exactly this box, and the MarkGap right
        // margin separates it from the word.
        _mark.Width = 20.05517826825127;
        _mark.Height = MarkHeight;
        _mark.VerticalAlignment = VerticalAlignment.Center;
        _mark.Margin = new Thickness(0, 0, MarkGap, 0);
        var words = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            UseLayoutRounding = false,
            SnapsToDevicePixels = false,
        };
        words.Children.Add(_mark);
        words.Children.Add(_keyText);

        // Grid children overlap in order, so the clipped glow is drawn first, then the key plate,
        // then the mark and word on top.
        var stack = new Grid();
        stack.Children.Add(_glowClip);
        stack.Children.Add(_key);
        stack.Children.Add(words);
        Child = stack;
        // A left click asks for Check when the chip shows Show, and for Show in every other case;
        // the chip itself changes only when Update is called.
        MouseLeftButtonDown += (_, _) => ModePicked?.Invoke(_mode == SongStore.Mode.Show ? SongStore.Mode.Check : SongStore.Mode.Show);
    }

    /// <summary>
    /// Records the mode for the click toggle and repaints; locked swaps the theme red for a flat
    /// grey in every painted part.
    /// </summary>
    public void Update(SongStore.Mode mode, AppSettings settings, bool locked = false)
    {
        _mode = mode;
        var light = settings.IsLightBackground;
        Background = new SolidColorBrush(settings.Background.WindowColor());
        var show = mode == SongStore.Mode.Show;
        var red = locked ? Color.FromRgb(0x80, 0x80, 0x80) : AppTheme.Red(light);
        // The key plate, with its lit 4pt ring in Show mode.
        _key.Background = show ? new SolidColorBrush(red.WithOpacity(0.14))
                               : (Application.Current.TryFindResource("ToolbarPlate") as Brush ?? Brushes.Transparent);
        _key.BorderBrush = new SolidColorBrush(red.WithOpacity(show ? 0.55 : 0.85));
        _glow.BorderBrush = show ? new SolidColorBrush(red.WithOpacity(0.55)) : Brushes.Transparent;
        // Off, the word is painted as a solid colour: the faded red over the plate.
        var fill = Application.Current.TryFindResource("ToolbarPlate") as Brush ?? Brushes.Transparent;
        // Only a solid plate colour can be composited over the window colour; any other brush
        // falls back to the window colour alone as the backdrop.
        var backdrop = fill is SolidColorBrush solid ? solid.Color.Over(settings.Background.WindowColor())
                                                     : settings.Background.WindowColor();
        // When off, the word gets an opaque colour equal to 85% red laid over that backdrop,
        // instead of a translucent brush.
        RowMetrics.Repaint(_keyText, show ? red : RowMetrics.Solid(red.WithOpacity(0.85), backdrop));
        _mark.Fill = new SolidColorBrush(show ? red : red.WithOpacity(0.85));
    }

    public static (string Title, string Detail) TooltipParts()
        => ("SHOW Mode", "Runs the Show. Double-click a row to play or stop it; Stop advances to the next Song.");
}

/// <summary>
/// Two toolbar lamps: LIVE shows whether Jalmetec Live is running and
/// responding, LINK whether the Control Script is following Live's playhead.
/// The lamps' names are dropped when the bar is too narrow for them.
/// </summary>
public sealed class StatusLights : StackPanel
{
    private readonly LivePresence _presence;
    private readonly LiveSync _sync;
    private readonly SongStore _store;
    private readonly AppSettings _settings;
    private const double LampSpacing = 1;
    private const double LampNameInk = 0.41;
    private const double ChipGap = 10;
    private const double LampGap = 12;
    /// <summary>
    /// The width from the last measure pass; LeastWidth derives from it.
    /// </summary>
    private double _measured;
    /// <summary>
    /// Captured while the names are visible, because collapsed labels report zero desired width and
    /// could not be measured later.
    /// </summary>
    private double _namesWidth;
    private readonly Border _liveLamp = new();
    private readonly Border _linkLamp = new();
    private readonly Panel _liveLabel = RowMetrics.Spaced("LIVE", 9.5, spacing: LampSpacing, weight: RowMetrics.HeadingWeight);
    private readonly Panel _linkLabel = RowMetrics.Spaced("LINK", 9.5, spacing: LampSpacing, weight: RowMetrics.HeadingWeight);
    /// <summary>
    /// NaN never equals a width, so the first measure always schedules a bar relayout.
    /// </summary>
    private double _lastAvailable = double.NaN;

    public StatusLights(LivePresence presence, LiveSync sync, SongStore store, AppSettings settings)
    {
        _presence = presence;
        _sync = sync;
        _store = store;
        _settings = settings;
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(ChipGap, 0, 7, 0);
        Children.Add(Lamp(_liveLamp, _liveLabel, last: false));
        Children.Add(Lamp(_linkLamp, _linkLabel, last: true));
    }

    /// <summary>Whether the lamps' names are shown.</summary>
    private bool _named = true;

    /// <summary>
    /// Shows the names only when they fit together with the switch lamp's
    /// name; the switch lamp follows the same decision.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        // Measuring the children first brings the labels' DesiredSize up to date before NamesWidth
        // reads them.
        var size = base.MeasureOverride(available);
        if (_named) _namesWidth = NamesWidth();
        var pair = Pair is { Visibility: Visibility.Visible } visible ? visible : null;
        // Room adds back the pair's name width only if that name is already shown and so already
        // counted inside the offered width.
        var room = available.Width + (pair != null && pair.Named ? pair.NameWidth : 0);
        // The test asks whether everything fits with all names shown: with 100 offered, the pair
        // named at 20, and lamps measuring 90 with names, 90 + 20 = 110 ≤ 120, so the names stay.
        var named = size.Width + (_named ? 0 : _namesWidth) + (pair?.NameWidth ?? 0) <= room;
        // A new width defers a relayout of the pair and this panel until after the current pass.
        if (available.Width != _lastAvailable)
        {
            _lastAvailable = available.Width;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RelayoutBar));
        }
        if (named != _named)
        {
            ShowNames(named);
            // Measured again so the returned size matches the names' new visibility.
            size = base.MeasureOverride(available);
        }
        var switchLamp = Pair;
        // The pair is synced here even when it is hidden, and its change re-lays out the bar in a
        // deferred call rather than during this measure.
        if (switchLamp != null && switchLamp.Named != named)
        {
            switchLamp.Named = named;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RelayoutBar));
        }
        _measured = size.Width;
        return size;
    }

    /// <summary>
    /// Invalidates the pair's chain and this panel's chain, then, after that layout has run, logs
    /// any part the pair reports as too narrow.
    /// </summary>
    private void RelayoutBar()
    {
        InvalidateMeasureChain(Pair);
        InvalidateMeasureChain(this);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // Cut returns null when nothing is cut, and otherwise the part's name, its laid-out
            // width and the width it needs.
            if (Pair?.Cut() is { } cut)
            {
                var (part, width, needed) = cut;
                ShowLog.Line($"·  toolbar: SWITCH cut — {part} laid out {width:0} wide, needs {needed:0}");
            }
        }));
    }

    /// <summary>The width the lamps need without their names, margins included.</summary>
    public double LeastWidth => _measured - (_named ? _namesWidth : 0) + Margin.Left + Margin.Right;

    /// <summary>The switch lamp whose name is shown or hidden together with these two.</summary>
    public PairLamp? Pair { get; set; }

    /// <summary>The width that showing the names adds to the lamps.</summary>
    private double NamesWidth() => _liveLabel.DesiredSize.Width - LampGap + _linkLabel.DesiredSize.Width;

    /// <summary>Shows or hides the names; without its name, the first lamp keeps the gap to the next one.</summary>
    private void ShowNames(bool named)
    {
        _named = named;
        foreach (var (lamp, name, last) in new[] { (_liveLamp, _liveLabel, false), (_linkLamp, _linkLabel, true) })
        {
            name.Visibility = named ? Visibility.Visible : Visibility.Collapsed;
            // A hidden first name takes its LampGap with it, so the first lamp takes that gap over
            // as its right margin; the last lamp never needs one.
            lamp.Margin = named || last ? new Thickness(0) : new Thickness(0, 0, LampGap, 0);
        }
    }

    private static UIElement Lamp(Border dot, Panel label, bool last)
    {
        dot.Width = dot.Height = 7; dot.CornerRadius = new CornerRadius(3.5);
        dot.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 7, ShadowDepth = 0, Opacity = 0.9 };
        dot.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(5, 0, last ? 0 : LampGap, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        var pair = new StackPanel { Orientation = Orientation.Horizontal };
        pair.Children.Add(dot);
        pair.Children.Add(label);
        return pair;
    }

    /// <summary>
    /// Recolours the dot and tints its glow to match; a dot with any other effect only gets the new
    /// background.
    /// </summary>
    private static void Light(Border dot, Color colour)
    {
        dot.Background = new SolidColorBrush(colour);
        if (dot.Effect is System.Windows.Media.Effects.DropShadowEffect glow) glow.Color = colour;
    }

    public void Refresh()
    {
        var liveRunning = _presence.IsRunning;
        // The names use text colour at 41% opacity composited over the window colour, giving an
        // opaque ink.
        var ink = RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, LampNameInk), _settings.Background.WindowColor());
        RowMetrics.Repaint(_liveLabel, ink);
        RowMetrics.Repaint(_linkLabel, ink);
        // LIVE is green only when Live is running and the store reports no communication error;
        // otherwise it is red.
        Light(_liveLamp, liveRunning && !_store.CommError ? Ok : Fault);
        _liveLabel.ToolTip = _liveLamp.ToolTip = liveRunning && _store.CommError
            ? "Jalmetec Live is running but isn’t responding. Open Options ▸ Setup ▸ Connect to Jalmetec Live to check the Control Script."
            : liveRunning ? "Jalmetec Live is running and reachable." : "Jalmetec Live isn’t running.";
        // LINK needs both a running Live and a working sync.
        var linked = liveRunning && _sync.SyncWorking;
        Light(_linkLamp, linked ? Ok : Fault);
        // The LINK failure modes get different advice.
        _linkLabel.ToolTip = _linkLamp.ToolTip = LicenseManager.Instance.HelpText ?? (linked ? "Connected — following Jalmetec Live’s playhead."
            : liveRunning ? "The Control Script isn’t responding. Check that VelteVo is selected as a Control Surface in Jalmetec Live’s Settings ▸ Link, Tempo & MIDI."
            : "No connection — Jalmetec Live isn’t running.");
    }

    private static readonly Color Ok = Color.FromRgb(0x30, 0xD1, 0x59);
    private static readonly Color Fault = Color.FromRgb(0xFF, 0x45, 0x3A);

    /// <summary>
    /// Invalidates measure on an element and each of its ancestors, up to
    /// and including the enclosing DockPanel.
    /// </summary>
    internal static void InvalidateMeasureChain(DependencyObject? from)
    {
        // Walks up the visual parents and stops after the first DockPanel; with no DockPanel above
        // it goes up to the root, and a null start does nothing.
        for (var node = from; node != null; node = VisualTreeHelper.GetParent(node))
        {
            (node as UIElement)?.InvalidateMeasure();
            if (node is DockPanel) break;
        }
    }
}
