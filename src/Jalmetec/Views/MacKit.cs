using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using VelteVo.Jalmetec.Core;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// Settings-only building blocks: a prose tone ramp (the system-UI metrics of 14/14/13/12),
/// a Settings sheet field, a segmented control, the stepper, and the flat sheet button.
/// </summary>
public static class MacKit
{
    public const double BodySize = 14;
    public const double FieldSize = 14;
    public const double CaptionSize = 13;
    public const double NoteSize = 12;
    public const double CaptionGap = 6;

    /// <summary>The label column's width — the helper panel's prose column. Caption
    /// and Field both start beneath it, so the left edge of every field's text forms a
    /// straight vertical line down the whole Settings list, the way a form's labels do.
    /// Wide enough for the longest label ("Auto hide width") with room to breathe.</summary>
    public const double LabelColumn = 122;

    /// <summary>The gap between that column and the field it labels.</summary>
    public const double LabelGap = 8;

    public static Button SheetButton(string label) => new()
    {
        Content = label,
        FontFamily = RowMetrics.UiFont, FontSize = 14,
        Style = (Style)Application.Current.Resources["SheetButton"],
    };

    // The prose metrics (14/13). The colours: 0.6 for a field's caption, 0.55 beneath a
    // control for the note every control in this editor carries.
    public static TextBox Caption(string text, AppSettings settings, Color? ground = null) => new()
    {
        Style = (Style)Application.Current.Resources["SheetProse"], Text = text, FontSize = CaptionSize,
        FontFamily = RowMetrics.UiFont,
        Foreground = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(settings.TextColor, 0.6),
            ground ?? SheetChrome.Ground(settings))),
        Margin = new Thickness(0, 0, 0, CaptionGap),
    };

    public static TextBox Note(string text, AppSettings settings,
        Color? ink = null, Color? ground = null)
    {
        // Opacity stays 1 so that tone comes only from the foreground set next.
        var note = Prose(text, settings, NoteSize, 1);
        note.Foreground = new SolidColorBrush(RowMetrics.Solid(ink ?? AppTheme.WithOpacity(settings.TextColor, 0.55),
            ground ?? SheetChrome.Ground(settings)));
        note.Margin = new Thickness(0, 2, 0, 0);
        return note;
    }

    /// <summary>
    /// An inline Settings field: the caption at 11px on a fixed column, the control filling
    /// the rest of the row to its right. The control is disconnected from any previous
    /// logical parent first, so the re-parenting Settings does (rebuilding a panel that still
    /// holds another one) can't find a foreign parent.
    /// </summary>
    public static DockPanel InlineField(string caption, UIElement control,
        AppSettings settings, Color? ground = null)
    {
        // Must run before the control is added to the new panel. Adding a child that still has a
        // logical parent throws.
        Disconnect(control);
        var row = new DockPanel();
        var label = Caption(caption, settings, ground);
        // Inline rows use 11px instead of Caption's 13.
        label.FontSize = 11;
        label.Width = LabelColumn;
        // Replaces Caption's gap below with a gap to the right, since the caption now sits beside
        // the control.
        label.Margin = new Thickness(0, 0, LabelGap, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        // The label docks left. The control, added last, fills the rest of the row.
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        row.Children.Add(control);
        return row;
    }

    /// <summary>A labelled Settings field: 13px caption over the control, the caption tucked close.</summary>
    public static StackPanel Field(string caption, UIElement control, AppSettings settings,
        double? width = null, Color? ground = null)
    {
        // A control (TextBox especially) can arrive parented — Settings rebuilds a panel
        // whose child must move to the next one, and a foreign logical parent makes the
        // StackPanel throw "already has a logical parent". Disconnect first.
        Disconnect(control);
        var panel = new StackPanel();
        // Without a width, the panel sizes to its layout slot.
        if (width is not null) panel.Width = width.Value;
        panel.Children.Add(Caption(caption, settings, ground));
        panel.Children.Add(control);
        return panel;
    }

    public static TextBox SelectOnTab(this TextBox box)
    {
        box.GotKeyboardFocus += (_, _) =>
        {
            // Selects all only when the keyboard brought focus. A mouse click still places the
            // caret where it lands.
            if (System.Windows.Input.InputManager.Current.MostRecentInputDevice
                is System.Windows.Input.KeyboardDevice)
                box.SelectAll();
        };
        return box;
    }

    /// <summary>
    /// A placeholder the control never paints itself: a hint laid over the box, shown only
    /// while the box is empty. Returns a Grid to place in the caller's layout. The label's left
    /// margin is the control's Padding.Left + 1px — the caret's spot.
    /// </summary>
    public static Grid Watermark(TextBox box, string text, AppSettings settings, Color? ground = null)
    {
        Disconnect(box);
        // Width is NaN unless set, so only a fixed-width box left-aligns the grid. The hint then
        // overlays the box rather than a stretched cell.
        var grid = new Grid { HorizontalAlignment = box.Width > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch };
        grid.Children.Add(box);
        var label = new TextBlock
        {
            Text = text, FontFamily = RowMetrics.UiFont, FontSize = box.FontSize,
            Margin = new Thickness(box.Padding.Left + 1, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
            Foreground = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(settings.TextColor, 0.35),
                AppTheme.FieldGround(ground ?? SheetChrome.Ground(settings)))),
            Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        // Tracks every text change, so clearing the box shows the hint again.
        box.TextChanged += (_, _) => label.Visibility = box.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>A plain Settings text field at the field metric, optionally of a fixed width.</summary>
    public static TextBox TextField(AppSettings settings, double? width = null)
    {
        var box = new TextBox
        {
            FontFamily = RowMetrics.UiFont, FontSize = FieldSize, Padding = new Thickness(5, 2, 5, 2),
        };
        // Without a width, the box stretches with its container.
        if (width is not null) box.Width = width.Value;
        return box;
    }

    /// <summary>
    /// Detach a control from its current logical parent so it can be placed in a freshly
    /// built panel: a Panel, a single-child Decorator, a ContentControl or an ItemsControl.
    /// Any other parent (or none) is left as it is.
    /// </summary>
    public static void Disconnect(UIElement element)
    {
        var parent = LogicalTreeHelper.GetParent(element);
        switch (parent)
        {
            // Each case removes the element only from the collection or slot that holds it. A
            // ContentControl or Decorator whose content is something else is left alone.
            case Panel panel: panel.Children.Remove(element); break;
            case ContentControl cc when Equals(cc.Content, element): cc.Content = null; break;
            case Decorator d when Equals(d.Child, element): d.Child = null; break;
            case ItemsControl ic: ic.Items.Remove(element); break;
        }
    }

    /// <summary>Body prose at the sheet's system-UI metric.</summary>
    public static TextBox Prose(string text, AppSettings settings, double size = BodySize, double opacity = 1) => new()
    {
        Text = text, Style = (Style)Application.Current.Resources["SheetProse"], FontSize = size,
        Opacity = opacity, Foreground = new SolidColorBrush(settings.TextColor),
    };

    /// <summary>
    /// Segmented control — same palette applied to the chosen field and dimmed on the others.
    /// <paramref name="stretch"/> switches the cell row from StackPanel to a one-row
    /// UniformGrid: equal-width cells filling the row's width. Every short row in the sheet
    /// stays hug-content.
    /// </summary>
    public sealed class Segmented : Border
    {
        private readonly Panel _row;
        private readonly List<(string Value, Border Cell, TextBlock Label)> _cells = [];
        private readonly AppSettings _settings;
        private readonly Color? _ground;
        public event Action<string>? Picked;

        public Segmented(AppSettings settings, IEnumerable<(string Value, string Title)> options, bool stretch = false,
            Color? ground = null)
        {
            _settings = settings;
            _ground = ground;
            // Rows = 1 makes the UniformGrid put every cell in one row at equal widths.
            _row = stretch ? new UniformGrid { Rows = 1 } : new StackPanel { Orientation = Orientation.Horizontal };
            CornerRadius = new CornerRadius(6);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(1);
            Child = _row;
            VerticalAlignment = VerticalAlignment.Center;
            foreach (var (value, title) in options)
            {
                var label = new TextBlock
                {
                    Text = title, FontSize = CaptionSize, FontFamily = RowMetrics.UiFont,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                };
                RowMetrics.CentreCaps(label);
                var cell = new Border
                {
                    CornerRadius = new CornerRadius(5), Padding = new Thickness(11, 3, 11, 3),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent, Child = label,
                };
                var captured = value;
                // Select runs before Picked, so handlers see the new highlight. Picked also fires
                // when the chosen cell is clicked again.
                PressRelease.OnClick(cell, (_, _) => { Select(captured); Picked?.Invoke(captured); });
                _cells.Add((value, cell, label));
                _row.Children.Add(cell);
            }
        }

        /// <summary>
        /// Brushes are rebuilt from settings on every call, so calling again picks up a theme
        /// change. The border gets its brush only here. A value that matches no cell leaves every
        /// cell unhighlighted.
        /// </summary>
        public void Select(string value)
        {
            var light = _settings.IsLightBackground;
            BorderBrush = new SolidColorBrush(AppTheme.WithOpacity(_settings.TextColor, 0.22));
            foreach (var (v, cell, label) in _cells)
            {
                // Ordinal string match. If two cells share a value, both light up.
                var on = v == value;
                cell.Background = on
                    ? new SolidColorBrush(AppTheme.WithOpacity(_settings.TextColor, light ? 0.16 : 0.2))
                    : System.Windows.Media.Brushes.Transparent;
                label.Foreground = new SolidColorBrush(on
                    ? _settings.TextColor
                    : RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.6),
                        _ground ?? SheetChrome.Ground(_settings)));
            }
        }
    }

    /// <summary>Stepper arrows: a hair-thin 7px chevron, not a solid glyph.</summary>
    public sealed class Stepper : StackPanel
    {
        public event Action<int>? Stepped;

        public Stepper(AppSettings settings)
        {
            Orientation = Orientation.Vertical;
            VerticalAlignment = VerticalAlignment.Center;
            Margin = new Thickness(4, 0, 0, 0);
            Children.Add(Arrow(settings, true));
            Children.Add(Arrow(settings, false));
        }

        /// <summary>Up/Down arrow keys step while the field has focus: +1/-1, only with no
        /// modifier held.</summary>
        public Stepper StepsWithArrowKeys(TextBox field)
        {
            // PreviewKeyDown runs before the TextBox's own arrow handling. Marking the key handled
            // keeps the caret from moving.
            field.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Up && e.Key != System.Windows.Input.Key.Down) return;
                // Shift, Ctrl or Alt with an arrow is left to the TextBox.
                if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return;
                Stepped?.Invoke(e.Key == System.Windows.Input.Key.Up ? 1 : -1);
                e.Handled = true;
            };
            return this;
        }

        private System.Windows.UIElement Arrow(AppSettings settings, bool up)
        {
            var chevron = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(up ? "M 0,3 L 3,0 L 6,3" : "M 0,0 L 3,3 L 6,0"),
                Stroke = new SolidColorBrush(AppTheme.WithOpacity(settings.TextColor, 0.75)),
                StrokeThickness = 1.4, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            var cell = new Border
            {
                Width = CaptionSize, Height = 11,
                CornerRadius = new CornerRadius(up ? 4 : 0, up ? 4 : 0, up ? 0 : 4, up ? 0 : 4),
                Background = new SolidColorBrush(AppTheme.WithOpacity(settings.TextColor, 0.10)),
                BorderBrush = new SolidColorBrush(AppTheme.WithOpacity(settings.TextColor, 0.22)),
                BorderThickness = new Thickness(1, 1, 1, up ? 0 : 1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = chevron,
            };
            PressRelease.OnClick(cell, (_, _) => Stepped?.Invoke(up ? 1 : -1));
            return cell;
        }
    }


    /// <summary>
    /// A help-panel slider that answers a drag anywhere along the track, not just on the thumb.
    /// A click off the thumb jumps the value there and keeps sliding under the cursor while
    /// held; a click ON the thumb keeps its offset so the drag doesn't snap. Hit-testing runs
    /// through the Track's own ValueFromPoint — it knows the thumb's size, orientation and
    /// inverted-axis rules.
    /// An optional <paramref name="gesture"/> fires true on press, false on lost capture —
    /// a live-applying panel brackets the drag with it so it commits once, at release, not on
    /// every tick of the way.
    /// </summary>
    public static Slider DragsAnywhere(this Slider slider, Action<bool>? gesture = null)
    {
        // The Thumb's own drag must not also apply an offset.
        slider.IsMoveToPointEnabled = false;
        // One offset per slider, shared by the press and move handlers. It is set at each press
        // and read on every move. For example, if the thumb holds 40 and the press on it reads 38,
        // the offset is 2, so a later point reading 50 sets 52 and the thumb doesn't snap under
        // the cursor.
        double grabOffset = 0;
        System.Windows.Controls.Primitives.Track? Track()
        {
            // Forces the template in so PART_Track can be found even before the first layout pass.
            // With no template, the lookup yields null.
            slider.ApplyTemplate();
            return slider.Template?.FindName("PART_Track", slider) as System.Windows.Controls.Primitives.Track;
        }
        double? ValueAt(System.Windows.Input.MouseEventArgs e)
        {
            var track = Track();
            if (track is null) return null;
            var value = track.ValueFromPoint(e.GetPosition(track));
            // ValueFromPoint can return NaN. It becomes null here so the handlers skip that event.
            return double.IsNaN(value) ? null : value;
        }
        slider.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // With no track or no readable value, the press passes through untouched and no
            // gesture is opened.
            if (ValueAt(e) is not { } value) return;
            // Read before the value changes, while the thumb still sits where the user aimed.
            var onThumb = Track()?.Thumb?.IsMouseOver == true;   // grab a thumb where it sits, keep the offset
            grabOffset = onThumb ? slider.Value - value : 0;
            // Opens the bracket before the first value change, so a live panel never sees an
            // unbracketed change.
            gesture?.Invoke(true);
            if (!onThumb)
                slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);  // jump the thumb to the click
            // Capture keeps moves arriving after the cursor leaves the slider. Its loss is what
            // closes the gesture.
            slider.CaptureMouse();
            e.Handled = true;   // stop the Thumb's own press logic double-handling it
        };
        slider.PreviewMouseMove += (_, e) =>
        {
            // Moves count only under this slider's capture with the left button down. A move after
            // the button was released elsewhere is ignored.
            if (!slider.IsMouseCaptured || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            if (ValueAt(e) is not { } value) return;
            slider.Value = Math.Clamp(value + grabOffset, slider.Minimum, slider.Maximum);
            e.Handled = true;
        };
        void EndDrag(object _, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A release without capture is left to the slider's normal handling.
            if (!slider.IsMouseCaptured) return;
            slider.ReleaseMouseCapture();
            e.Handled = true;
        }
        slider.PreviewMouseLeftButtonUp += EndDrag;
        // Fires on every loss of capture, whether from the release or from anything else that
        // takes capture. Each captured press therefore ends with one false.
        slider.LostMouseCapture += (_, _) => gesture?.Invoke(false);
        return slider;
    }
}
