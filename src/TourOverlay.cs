/*
 * Lays a dimming shade over the window with rounded holes over the elements each tour stop names,
 * draws accent rings around those holes, and places a text bubble with a drawn arrow near the main
 * one. Moving between steps goes through Go, which fades the bubble layer out, refills the text
 * and buttons, repositions shade, rings and bubble, then fades back in; the _moving flag blocks
 * input for that whole span. Key presses arrive through a static handler on FirstLaunchTour, which
 * is registered on Loaded and cleared on Unloaded or Finish. Finish runs once, records the tour as
 * shown and calls the closed callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace VelteVo;

/// <summary>The guided introduction: a dimmed shade with rounded cut-outs and bordered rings around the areas the current stop
/// points at, and a small bubble with the step's text joined to the main area by a drawn arrow. Only the tour's own layer
/// animates; the content underneath does not move.</summary>
public sealed class TourOverlay : Grid
{
    /// <summary>
    /// Gap is the spacing around the bubble, its padding and the body font size; Edge is the least
    /// distance from the window edge; Arrow is the pointer's half-width and height, the bubble's
    /// corner radius and the footer's top margin; RingPad grows each target's bounds.
    /// </summary>
    const double BubbleWidth = 360, Gap = 14, Edge = 10, Arrow = 12, RingPad = 5;

    /// <summary>
    /// Inside centres the bubble vertically over its target and draws no arrow.
    /// </summary>
    enum Side { Below, Above, Inside }

    readonly IReadOnlyList<TourStep> _steps;
    readonly Func<TourStop, IEnumerable<FrameworkElement>> _targets;
    readonly TourColors _colors;
    readonly Action _openTutorial;
    readonly Action _closed;
    /// <summary>
    /// _canvas keeps the shade at index 0, the rings from index 1, and _layer last, so rings sit
    /// above the shade and below the bubble.
    /// </summary>
    readonly Canvas _canvas = new(), _layer = new();
    readonly Path _shade = new() { IsHitTestVisible = false };
    readonly List<Rectangle> _rings = [];
    readonly Border _bubble;
    readonly Path _pointerFill = new() { IsHitTestVisible = false }, _pointerLine = new() { IsHitTestVisible = false, StrokeThickness = 1 };
    readonly TextBlock _count;
    readonly StackPanel _dots = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    readonly RichTextBox _text;
    readonly Border _left, _back, _web, _next;
    readonly FontFamily _font;
    /// <summary>
    /// _moving is true from the start of a fade-out until the fade-in completes; _done becomes true
    /// in Finish and stays true.
    /// </summary>
    int _index;
    bool _moving, _done;

    public TourOverlay(IReadOnlyList<TourStep> steps, Func<TourStop, IEnumerable<FrameworkElement>> targets, TourColors colors,
                       Action openTutorial, Action closed)
    {
        _steps = steps;
        _targets = targets;
        _colors = colors;
        _openTutorial = openTutorial;
        _closed = closed;
        // A transparent brush is hit-testable, so the overlay takes mouse input across its whole
        // area, although the shade itself is not hit-testable.
        Background = Brushes.Transparent;
        _font = Application.Current?.TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI");
        TextElement.SetFontFamily(this, _font);
        _shade.Fill = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));
        Children.Add(_canvas);
        _canvas.Children.Add(_shade);

        var inkBrush = new SolidColorBrush(_colors.Ink);
        var frame = new SolidColorBrush(WithAlpha(_colors.Ink, _colors.Light ? 0.18 : 0.24));
        _pointerFill.Fill = new SolidColorBrush(_colors.Ground);
        _pointerLine.Stroke = frame;

        _count = new TextBlock { FontSize = 11, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(AppTheme.Solid(WithAlpha(_colors.Ink, 0.6), _colors.Ground)), VerticalAlignment = VerticalAlignment.Center };
        var head = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(_dots, Dock.Right);
        head.Children.Add(_dots);
        head.Children.Add(_count);

        _text = new RichTextBox
        {
            IsReadOnly = true, IsReadOnlyCaretVisible = false, IsTabStop = false, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, Foreground = inkBrush, Padding = new Thickness(0),
            Margin = new Thickness(-2, 8, -2, 0), FocusVisualStyle = null,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        _left = KeyButton("Skip", false, Finish); _left.Margin = new Thickness(0);
        _back = KeyButton("Back", false, () => Go(_index - 1));
        _web = KeyButton("Website", false, OpenWebsite);
        _next = KeyButton("Next", true, Primary);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(_back); right.Children.Add(_web); right.Children.Add(_next);
        var foot = new DockPanel { LastChildFill = true, Margin = new Thickness(0, Arrow, 0, 0) };
        DockPanel.SetDock(_left, Dock.Left);
        foot.Children.Add(_left);
        foot.Children.Add(right);

        var stack = new StackPanel();
        stack.Children.Add(head);
        stack.Children.Add(_text);
        stack.Children.Add(foot);
        _bubble = new Border
        {
            Width = BubbleWidth, Background = new SolidColorBrush(_colors.Ground),
            BorderBrush = frame, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Arrow),
            Padding = new Thickness(Gap), Child = stack
        };
        // The pointer paths are added after the bubble, so they draw over its border where the
        // arrow joins it; the shadow and the opacity fades apply to the bubble and arrow as one
        // group.
        _layer.Children.Add(_bubble);
        _layer.Children.Add(_pointerFill);
        _layer.Children.Add(_pointerLine);
        _layer.Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.45, BlurRadius = 32, ShadowDepth = 8, Direction = 270 };
        _canvas.Children.Add(_layer);

        // One dot per step; every dot after the first gets a 4-unit gap.
        for (int i = 0; i < _steps.Count; i++)
            _dots.Children.Add(new System.Windows.Shapes.Ellipse { Width = 5, Height = 5, Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0) });

        Loaded += (_, _) => { FirstLaunchTour.KeyHandler = HandleKey; Fill(); Place(false); };
        // The handler is cleared only if it is still this overlay's, so a handler set by something
        // else is left alone.
        Unloaded += (_, _) => { if (FirstLaunchTour.KeyHandler == HandleKey) FirstLaunchTour.KeyHandler = null; };
        // During a step change Place is skipped here, because Go calls Place(true) itself once the
        // fade-out ends.
        SizeChanged += (_, _) => { if (IsLoaded && !_moving) Place(false); };
    }

    /// <summary>
    /// The index is clamped into range before the list is read.
    /// </summary>
    TourStep Step => _steps[Math.Clamp(_index, 0, _steps.Count - 1)];
    bool IsLast => _index >= _steps.Count - 1;

    /// <summary>Right, Space and Return move on (on the final step into the Tutorial), Left goes back, Escape leaves.</summary>
    void HandleKey(KeyEventArgs e)
    {
        // Repeats are ignored so holding a key does not run through several steps, and keys do
        // nothing mid-fade or after the tour has ended.
        if (e.IsRepeat || _moving || _done) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        switch (key)
        {
            case Key.Right: case Key.Space: case Key.Return: Primary(); break;
            case Key.Left: if (_index > 0) Go(_index - 1); break;
            case Key.Escape: Finish(); break;
        }
    }

    /// <summary>Next through the stops, then "Open Tutorial": finish the tour and open the guide above it.</summary>
    void Primary()
    {
        // The tour finishes before the tutorial opens, so the tutorial is not shown beneath a live
        // tour.
        if (IsLast) { Finish(); _openTutorial(); return; }
        Go(_index + 1);
    }

    /// <summary>
    /// Indexes outside the step list are ignored. Timeline: a 100 ms fade-out; then the content
    /// swaps and the main ring slides for 200 ms; the fade-in starts 220 ms later and lasts 150 ms,
    /// so the bubble comes back after the ring has settled.
    /// </summary>
    void Go(int next)
    {
        if (_moving || next < 0 || next >= _steps.Count) return;
        _moving = true;
        var leaving = new DoubleAnimation(0, TimeSpan.FromMilliseconds(100)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        leaving.Completed += (_, _) =>
        {
            _index = next;
            Fill();
            Place(true);
            var arriving = new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)) { BeginTime = TimeSpan.FromMilliseconds(220), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            arriving.Completed += (_, _) => _moving = false;
            Fade(arriving);
        };
        Fade(leaving);
    }

    /// <summary>
    /// BeginAnimation replaces any opacity animation that is still running on the layer.
    /// </summary>
    void Fade(DoubleAnimation animation) => _layer.BeginAnimation(OpacityProperty, animation);

    void Finish()
    {
        // Skip, Close, Escape, Website and the last step's primary button all lead here; the flag
        // makes every call after the first do nothing.
        if (_done) return;
        _done = true;
        FirstLaunchTour.MarkShown();
        FirstLaunchTour.KeyHandler = null;
        _closed();
    }

    /// <summary>Opens the product page and ends the tour.</summary>
    void OpenWebsite()
    {
        // UseShellExecute must be true for a URL to open in the default handler; failures are
        // swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(FirstLaunchTour.Website) { UseShellExecute = true }); }
        catch { /* nothing to report; the tour ends either way */ }
        Finish();
    }

    void Fill()
    {
        var step = Step;
        // For example, index 2 of five steps shows "3 of 5".
        _count.Text = $"{_index + 1} of {_steps.Count}";
        for (int i = 0; i < _dots.Children.Count; i++)
            ((System.Windows.Shapes.Ellipse)_dots.Children[i]).Fill = new SolidColorBrush(i == _index ? _colors.Accent : WithAlpha(_colors.Ink, 0.25));
        var document = new FlowDocument { PagePadding = new Thickness(0), FontFamily = _font, TextAlignment = TextAlignment.Left };
        document.Blocks.Add(new Paragraph(new Run(step.Title)) { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        var body = new Paragraph { FontSize = Gap, Margin = new Thickness(0), LineHeight = 20 };
        // Text between pairs of ** markers is bold and uses the emphasis colour: "Press **Save**
        // now" splits into "Press ", "Save", " now", and piece 1 is emphasised. Empty pieces, such
        // as one from a leading **, are skipped.
        var pieces = step.Text.Split("**");
        for (int i = 0; i < pieces.Length; i++)
        {
            if (pieces[i].Length == 0) continue;
            var run = new Run(pieces[i]);
            if (i % 2 == 1) { run.FontWeight = FontWeights.Bold; run.Foreground = new SolidColorBrush(_colors.Emphasis); }
            body.Inlines.Add(run);
        }
        document.Blocks.Add(body);
        _text.Document = document;
        SetCaption(_left, IsLast ? "Close" : "Skip");
        SetCaption(_next, IsLast ? "Open Tutorial" : "Next");
        // Back shows only on middle steps; Website shows only on the last.
        _back.Visibility = _index > 0 && !IsLast ? Visibility.Visible : Visibility.Collapsed;
        _web.Visibility = IsLast ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Unions the canvas-space bounds of every visible, non-empty target and pads the result by
    /// RingPad. For example, targets (10,10,100,20) and (10,40,100,20) give (10,10,100,50), then
    /// (5,5,110,60). The result is null when no target qualifies.
    /// </summary>
    Rect? Frame(TourStop stop)
    {
        Rect? union = null;
        foreach (var element in _targets(stop))
        {
            if (element is null || !element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0) continue;
            var rect = element.TransformToVisual(_canvas).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            union = union is { } u ? Rect.Union(u, rect) : rect;
        }
        if (union is not { } frame) return null;
        frame.Inflate(RingPad, RingPad);
        return frame;
    }

    /// <summary>
    /// Below is preferred, then Above; Inside is used when neither fits within Edge of the window.
    /// For example, at height 800 with the bottom at 600 and a 200-high bubble, 600+14+200=814 &gt;
    /// 790, so Below is ruled out.
    /// </summary>
    Side SideFor(Rect rect, Size bubble)
    {
        if (rect.Bottom + Gap + bubble.Height <= ActualHeight - Edge) return Side.Below;
        if (rect.Top - Gap - bubble.Height >= Edge) return Side.Above;
        return Side.Inside;
    }

    Point OriginFor(Rect rect, Size bubble)
    {
        // Centres the bubble on the target horizontally, then clamps it between Edge and the right
        // limit, with the right limit applied last. For example, at width 1000 with the centre at
        // 950, 950-180=770 is capped to 1000-360-10=630.
        double x = Math.Min(Math.Max(Edge, rect.Left + rect.Width / 2 - bubble.Width / 2), ActualWidth - bubble.Width - Edge);
        return SideFor(rect, bubble) switch
        {
            Side.Below => new Point(x, rect.Bottom + Gap),
            Side.Above => new Point(x, rect.Top - Gap - bubble.Height),
            _ => new Point(x, rect.Top + rect.Height / 2 - bubble.Height / 2)
        };
    }

    void Place(bool animateRing)
    {
        // Before the first layout there are no sizes to place against.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // This brings ActualWidth, ActualHeight and the transforms in Frame up to date before they
        // are read.
        UpdateLayout();
        var step = Step;
        var subject = step.Stop is { } stop ? Frame(stop) : null;
        var also = (step.Also ?? []).Select(Frame).OfType<Rect>().ToList();
        // Rings and holes are drawn only when the main stop resolves; the extra areas never light
        // up alone.
        var rings = subject is { } frame ? new[] { frame }.Concat(also).ToList() : new List<Rect>();

        // The shade is the whole canvas with a rounded hole over every lit area.
        var mask = new GeometryGroup { FillRule = FillRule.EvenOdd };
        mask.Children.Add(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        // Each hole lies inside the full rectangle, so EvenOdd counts it twice and leaves it
        // unfilled.
        foreach (var hole in rings) mask.Children.Add(new RectangleGeometry(hole, 8, 8));
        _shade.Data = mask;

        // One ring per lit area, grown (never recreated) as the tour needs them.
        while (_rings.Count < rings.Count)
        {
            var ring = new Rectangle { Stroke = new SolidColorBrush(_colors.Accent), StrokeThickness = 2, RadiusX = 8, RadiusY = 8, IsHitTestVisible = false };
            _rings.Add(ring);
            // Inserting at index 1 keeps each new ring above the shade and below the bubble layer.
            _canvas.Children.Insert(1, ring);
        }
        for (int i = 0; i < _rings.Count; i++)
        {
            var ring = _rings[i];
            if (i >= rings.Count) { ring.Visibility = Visibility.Collapsed; continue; }
            // Only the main ring, and only if it was already showing with a size, slides to its
            // new place; other rings jump there.
            bool wasShown = ring.Visibility == Visibility.Visible && ring.Width > 0;
            ring.Visibility = Visibility.Visible;
            MoveRing(ring, rings[i], animateRing && i == 0 && wasShown);
        }

        // Measuring with unbounded height at the fixed width gives the height the wrapped text
        // needs.
        _bubble.Measure(new Size(BubbleWidth, double.PositiveInfinity));
        var bubble = new Size(BubbleWidth, _bubble.DesiredSize.Height);
        Rect? target = subject;
        if (target is { } measured && also.Count > 0)
        {
            // When the bubble would cover another lit area, place it against all of them together.
            var candidate = new Rect(OriginFor(measured, bubble), bubble);
            // The bubble is placed against the union of all lit areas only when its first position
            // would overlap one of the extra areas.
            if (also.Any(e => e.IntersectsWith(candidate))) target = also.Aggregate(measured, Rect.Union);
        }
        // With no target the bubble is centred in the window.
        var origin = target is { } c ? OriginFor(c, bubble) : new Point((ActualWidth - bubble.Width) / 2, (ActualHeight - bubble.Height) / 2);
        Canvas.SetLeft(_bubble, Math.Round(origin.X));
        Canvas.SetTop(_bubble, Math.Round(origin.Y));

        var side = target is { } placed ? SideFor(placed, bubble) : Side.Inside;
        if (subject is { } t && side != Side.Inside)
        {
            // The arrow points at the main area's centre but stays at least 18 units inside the
            // bubble's ends, even when the bubble was placed against the union.
            double x = Math.Round(Math.Min(Math.Max(origin.X + 18, t.Left + t.Width / 2), origin.X + bubble.Width - 18));
            double edge = side == Side.Below ? Math.Round(origin.Y) : Math.Round(origin.Y + bubble.Height);
            double tip = side == Side.Below ? edge - Arrow : edge + Arrow;
            // The filled triangle's base reaches 1.5 units into the bubble to cover its border
            // there, while the outline traces only the two slanted sides; invariant formatting
            // keeps the path's decimal points parseable.
            double onto = side == Side.Below ? 1.5 : -1.5;
            _pointerFill.Data = Geometry.Parse(FormattableString.Invariant(
                $"M {x - Arrow},{edge + onto} L {x},{tip} L {x + Arrow},{edge + onto} Z"));
            _pointerLine.Data = Geometry.Parse(FormattableString.Invariant(
                $"M {x - Arrow},{edge} L {x},{tip} L {x + Arrow},{edge}"));
            _pointerFill.Visibility = _pointerLine.Visibility = Visibility.Visible;
        }
        else
            _pointerFill.Visibility = _pointerLine.Visibility = Visibility.Collapsed;
    }

    static void MoveRing(Rectangle ring, Rect to, bool animate)
    {
        void Set(DependencyProperty property, double value)
        {
            if (animate)
                ring.BeginAnimation(property, new DoubleAnimation(value, TimeSpan.FromMilliseconds(200)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            else
            {
                // An animation that has ended keeps holding its final value, so it is removed
                // first or SetValue would have no visible effect.
                ring.BeginAnimation(property, null);
                ring.SetValue(property, value);
            }
        }
        Set(Canvas.LeftProperty, to.X);
        Set(Canvas.TopProperty, to.Y);
        Set(WidthProperty, to.Width);
        Set(HeightProperty, to.Height);
    }

    Border KeyButton(string caption, bool primary, Action click)
    {
        var text = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = primary ? Brushes.White : new SolidColorBrush(_colors.Ink),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // Runs once the text is loaded; SetCaption repeats the call when the caption changes
        // later.
        text.Loaded += (_, _) => CapCentre.CentreCaps(text);
        var plate = new Border
        {
            Child = text,
            Background = primary ? new SolidColorBrush(WithAlpha(_colors.Accent, 0.85)) : Brushes.Transparent,
            BorderBrush = primary ? Brushes.Transparent : new SolidColorBrush(WithAlpha(_colors.Ink, _colors.Light ? 0.18 : 0.24)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(11, 5, 11, 5), MinHeight = 26, Margin = new Thickness(6, 0, 0, 0),
            Focusable = false, SnapsToDevicePixels = true
        };
        // Clicks are marked handled and ignored during a fade or once the tour has ended.
        PressRelease.OnClick(plate, (_, e) => { e.Handled = true; if (!_moving && !_done) click(); });
        SetCaption(plate, caption);
        return plate;
    }

    static void SetCaption(Border plate, string caption)
    {
        var text = (TextBlock)plate.Child;
        text.Text = caption;
        if (text.IsLoaded) CapCentre.CentreCaps(text);
    }

    /// <summary>
    /// For example, an alpha of 0.6 becomes 153.
    /// </summary>
    static Color WithAlpha(Color c, double alpha) => Color.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B);
}
