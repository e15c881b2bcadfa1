/*
 * A one-line box with a chevron at its right that raises Pressed on a left press while enabled.
 * Callers restyle it through Update, which stores the title, colours and enabled state. The
 * measure pass then chooses what the label shows: the whole title (trimmed with an ellipsis if
 * needed), or only the part before the first " · ", with the chevron dropped when even that has no
 * room. SetFocused changes the border and padding together, so focus does not move the content.
 */
using System.Windows.Shapes;

namespace VelteVo;

public sealed class SetlistBox : Border {
  public const double Radius = 5;
  public const double BoxHeight = 26;

  private readonly TextBlock _label;
  private readonly Path _chevron;
  private Color _line;
  private bool _enabled = true;
  private string _title = "";

  public event Action<SetlistBox>? Pressed;

  public SetlistBox() {
    Height = BoxHeight;
    CornerRadius = new CornerRadius(Radius);
    Margin = new Thickness(6, 0, 6, 0);
    HorizontalAlignment = HorizontalAlignment.Stretch;
    VerticalAlignment = VerticalAlignment.Center;
    SnapsToDevicePixels = true;
    ClipToBounds = true;

    var grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    // Uses the application's "UiFont" resource when one is found, otherwise a fallback family; the
    // ?. covers the case where no Application exists.
    _label = new TextBlock {
      FontFamily = Application.Current?.TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI"),
      FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
      TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center
    };
    grid.Children.Add(_label);
    _chevron = new Path {
      Data = Geometry.Parse("M 0,0 L 3.5,3.5 L 7,0"),
      StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round,
      StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
      VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 1, 0, 0)
    };
    Grid.SetColumn(_chevron, 1);
    grid.Children.Add(_chevron);
    Child = grid;

    // The press is marked handled even when disabled, so it never reaches the parent.
    MouseLeftButtonDown += (_, e) => {
      e.Handled = true;
      if (_enabled) Pressed?.Invoke(this);
    };
  }

  public void Update(string text, Color ink, Color chevronInk, Brush plate, Color line, bool focused, bool enabled) {
    _enabled = enabled;
    // Only a changed title requests a new measure, because MeasureOverride is where the label text
    // is chosen.
    if (text != _title) {
      _title = text;
      InvalidateMeasure();
    }
    _label.Foreground = new SolidColorBrush(ink);
    _chevron.Stroke = new SolidColorBrush(chevronInk);
    Background = plate;
    _line = line;
    SetFocused(focused);
    Opacity = enabled ? 1 : 0.35;
  }

  public void SetFocused(bool focused) {
    // A focused box uses the system highlight colour; otherwise it uses the line colour last
    // stored by Update.
    BorderBrush = new SolidColorBrush(focused ? SystemColors.HighlightColor : _line);
    BorderThickness = new Thickness(focused ? 2 : 1);
    // Border plus padding is 9 on each side in both states (2 + 7 or 1 + 8), so the label keeps
    // its position and width.
    Padding = new Thickness(focused ? 7 : 8, 0, focused ? 7 : 8, 0);
  }

  protected override Size MeasureOverride(Size constraint) {
    // Ordinal search for the first " · "; the text before it is the fallback shown when the full
    // title has no room.
    var separator = _title.IndexOf(" · ", StringComparison.Ordinal);
    var place = separator >= 0 ? _title[..separator] : _title;
    // Reset on every pass, because an earlier, narrower pass may have collapsed the chevron or
    // shortened the text.
    _chevron.Visibility = Visibility.Visible;
    _label.Text = _title;
    // When the width is unbounded, the full title and the chevron are always kept.
    if (!double.IsInfinity(constraint.Width)) {
      // Example: a width of 200 with a 1-unit border and 8-unit padding leaves 182; room is that
      // minus the chevron's desired width, which includes its 16-unit left margin.
      var content = constraint.Width - BorderThickness.Left - BorderThickness.Right
        - Padding.Left - Padding.Right;
      _chevron.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
      var room = content - _chevron.DesiredSize.Width;
      // If the text up to the separator and two characters after it, plus an ellipsis, fits, the
      // whole title is kept and the label's ellipsis trimming cuts it. Otherwise the part before
      // the separator is shown, and the chevron is collapsed when even that overflows.
      if (!Fits(_title, room)) {
        if (separator >= 0
          && Fits(_title[..Math.Min(_title.Length, separator + 5)] + "…", room))
          _label.Text = _title;
        else if (Fits(place, room))
          _label.Text = place;
        else {
          _label.Text = place;
          _chevron.Visibility = Visibility.Collapsed;
        }
      }
    }
    // Runs after the label text is set, so the chosen text is what gets measured; the returned
    // width is capped at the constraint.
    var size = base.MeasureOverride(constraint);
    return double.IsInfinity(constraint.Width)
      ? size : new Size(Math.Min(size.Width, constraint.Width), size.Height);
  }

  /// <summary>
  /// Leaves the tested text in the label, which is why the caller sets the text again after each
  /// check; the 0.01 absorbs rounding.
  /// </summary>
  private bool Fits(string text, double room) {
    _label.Text = text;
    _label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    return _label.DesiredSize.Width <= room + 0.01;
  }

  /// <summary>
  /// Only panels, decorators and content controls are handled; under any other parent the box stays
  /// attached. It returns itself so calls can chain.
  /// </summary>
  public SetlistBox Detached() {
    switch (Parent as DependencyObject) {
      case Panel panel: panel.Children.Remove(this); break;
      case Decorator decorator: decorator.Child = null; break;
      case ContentControl content: content.Content = null; break;
    }
    return this;
  }
}
