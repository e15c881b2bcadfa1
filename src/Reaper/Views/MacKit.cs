using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/* MacKit. The same controls as the rest of the app, carrying mac rather than
   Windows shape: 14 pt body and field, 13 pt caption, 12 pt note.
   Everything still comes from the theme system, so every theme and Convert To Dark
   reaches a dialog the way it reaches the mixer. */
public static class MacKit
{
    /// <summary>
    /// Point sizes for body, field, caption and note copy; Caption and Note take theirs from here.
    /// </summary>
    public const double BodySize = 14, FieldSize = 14, CaptionSize = 13, NoteSize = 12;
    /// <summary>
    /// One fixed label column keeps the controls of stacked InlineField rows starting at the same
    /// x.
    /// </summary>
    public const double CaptionGap = 6, LabelColumn = 122, LabelGap = 8;

    public static Button SheetButton(string label) => new()
    {
        Content = label, Style = (Style)Application.Current.Resources["SheetButton"], FontFamily = RowMetrics.UiFont, FontSize = 14
    };

    /// <summary>Voice copy: the sentence under a control, always at 60 percent of ink (NSColor.secondaryLabelColor).</summary>
    public static TextBox Caption(string text, AppSettings settings, Color? ground = null) => new()
    {
        Style = (Style)Application.Current.Resources["SheetProse"],
        Text = text,
        FontSize = CaptionSize,
        FontFamily = RowMetrics.UiFont,
        Foreground = new SolidColorBrush(RowMetrics.Solid(settings.TextColor.WithOpacity(0.6), ground ?? SheetChrome.Ground(settings))),
        Margin = new Thickness(0, 0, 0, CaptionGap)
    };

    /// <summary>Tertiary copy, for metadata.</summary>
    public static TextBox Note(string text, AppSettings settings, Color? ink = null, Color? ground = null)
    {
        // Built at full opacity, then given its own ink: 55 percent of the text colour unless an
        // ink is passed, set against the ground.
        TextBox box = Prose(text, settings, NoteSize, opacity: 1);
        box.Foreground = new SolidColorBrush(RowMetrics.Solid(ink ?? settings.TextColor.WithOpacity(0.55),
            ground ?? SheetChrome.Ground(settings)));
        box.Margin = new Thickness(0, 2, 0, 0);
        return box;
    }

    /// <summary>A label to the left of a control, for small fields in the middle of a line of text.</summary>
    public static DockPanel InlineField(string caption, UIElement control, AppSettings settings, Color? ground = null)
    {
        // A control that still has a parent cannot be added to the new row, so Disconnect frees it
        // first.
        Disconnect(control);
        DockPanel row = new();
        TextBox label = Caption(caption, settings, ground);
        label.FontSize = 11;
        // The 122-unit column is the same for every row, so labels of different lengths still line
        // up their controls.
        label.Width = LabelColumn;
        label.Margin = new Thickness(0, 0, LabelGap, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        // Added last, so with the panel's default last-child fill the control takes the width the
        // label leaves.
        row.Children.Add(control);
        return row;
    }

    /// <summary>Caption above the control with the 6 point gap, in a panel of the stated width.</summary>
    public static StackPanel Field(string caption, UIElement control, AppSettings settings, double? width = null, Color? ground = null)
    {
        // Frees the control from any earlier parent, as in InlineField.
        Disconnect(control);
        StackPanel panel = new();
        // With no width the panel takes whatever its parent gives it.
        if (width is { } w) panel.Width = w;
        panel.Children.Add(Caption(caption, settings, ground));
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Detaches an element from its logical parent so it can be placed elsewhere, since WPF throws
    /// when an element that has a parent is added to another. Other kinds of parent, or no parent,
    /// leave it untouched.
    /// </summary>
    public static void Disconnect(UIElement element)
    {
        switch (LogicalTreeHelper.GetParent(element))
        {
            case Panel panel: panel.Children.Remove(element); break;
            // Clears the content only when it is this element, because a logical child of a
            // content control need not be its content.
            case ContentControl { Content: { } content } c when ReferenceEquals(content, element): c.Content = null; break;
            case Decorator { Child: { } child } d when ReferenceEquals(child, element): d.Child = null; break;
            case ItemsControl list: list.Items.Remove(element); break;
        }
    }

    /// <summary>Body prose at NSTextField labelColor, for dialog copy that is not caption-weight.</summary>
    public static TextBox Prose(string text, AppSettings settings, double size = FieldSize, double opacity = 1) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["SheetProse"],
        FontSize = size,
        Opacity = opacity,
        Foreground = new SolidColorBrush(settings.TextColor)
    };

    /// <summary>Selects the contents when focus arrives from the keyboard, so a Tab leaves the box
    /// ready to be overtyped.</summary>
    public static TextBox SelectOnTab(this TextBox box)
    {
        box.GotKeyboardFocus += (_, _) =>
        {
            // Only keyboard focus selects; a click keeps the caret where the pointer put it.
            if (InputManager.Current.MostRecentInputDevice is KeyboardDevice) box.SelectAll();
        };
        return box;
    }

    /// <summary>The mac placeholder: secondaryLabelColor, visible only while the field is empty.
    /// Attaches the control to the returned holder.</summary>
    public static Grid Watermark(TextBox box, string text, AppSettings settings, Color? ground = null)
    {
        // The box moves into the holder, so any earlier parent has to let go of it first.
        Disconnect(box);
        // An unset Width is NaN, which fails the test, so only a box of fixed width pins the
        // holder left; otherwise the holder fills its slot.
        Grid holder = new() { HorizontalAlignment = box.Width > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch };
        holder.Children.Add(box);
        TextBlock label = new()
        {
            Text = text,
            FontFamily = RowMetrics.UiFont,
            FontSize = box.FontSize,
            Margin = new Thickness(box.Padding.Left + 1, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
            Foreground = new SolidColorBrush(RowMetrics.Solid(settings.TextColor.WithOpacity(0.35), (ground ?? SheetChrome.Ground(settings)).FieldGround()))
        };
        // Set once here because TextChanged does not fire for text the box already holds.
        label.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => label.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Added after the box, so the grid draws the placeholder over it; hit testing is off so
        // clicks still reach the box.
        holder.Children.Add(label);
        return holder;
    }

    /// <summary>
    /// A bordered field in NSTextField's own interior, 5 at the sides and 2 at the top and bottom.
    /// </summary>
    public static TextBox TextField(AppSettings settings, double? width = null)
    {
        TextBox box = new()
        {
            FontFamily = RowMetrics.UiFont,
            FontSize = FieldSize,
            Padding = new Thickness(5, 2, 5, 2)
        };
        if (width is { } w) box.Width = w;
        return box;
    }

    /// <summary>Lets the slider be dragged from anywhere on its track: a press on the thumb keeps the grab
    /// offset, a press elsewhere moves the value there first. The gesture callback reports the start and
    /// end of the drag.</summary>
    public static Slider DragsAnywhere(this Slider slider, Action<bool>? gesture = null)
    {
        // The press handling below makes its own jump to the pointer, so the built-in
        // move-to-point stays off.
        slider.IsMoveToPointEnabled = false;
        double grabOffset = 0;

        Track? FindTrack()
        {
            // Forces the template so PART_Track can be found before the slider has been laid out.
            slider.ApplyTemplate();
            return slider.Template?.FindName("PART_Track", slider) as Track;
        }

        double? TrackValueAt(MouseEventArgs e)
        {
            Track? track = FindTrack();
            if (track is null) return null;
            double value = track.ValueFromPoint(e.GetPosition(track));
            // NaN is treated like a missing track, so the handlers return without marking the
            // event handled.
            return double.IsNaN(value) ? null : value;
        }

        void BeginDrag(object sender, MouseButtonEventArgs e)
        {
            // Without a track reading the press is left to the slider's own handling.
            if (TrackValueAt(e) is not { } value) return;
            bool onThumb = FindTrack()?.Thumb?.IsMouseOver ?? false;
            // A press on the thumb keeps its distance from the pointer: value 40 read as 43 gives
            // an offset of -3, so a later reading of 53 sets 50. A press elsewhere uses no offset.
            grabOffset = onThumb ? slider.Value - value : 0;
            // The start is reported before the jump, so that first change falls inside the
            // gesture.
            gesture?.Invoke(true);
            if (!onThumb) slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
            // Capture keeps moves and the release arriving while the pointer is outside the
            // slider.
            slider.CaptureMouse();
            e.Handled = true;
        }

        void ContinueDrag(object sender, MouseEventArgs e)
        {
            // Moves count only while this slider holds capture and the left button is still down.
            if (!slider.IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;
            if (TrackValueAt(e) is not { } value) return;
            slider.Value = Math.Clamp(value + grabOffset, slider.Minimum, slider.Maximum);
            e.Handled = true;
        }

        void EndDrag(object sender, MouseButtonEventArgs e)
        {
            if (!slider.IsMouseCaptured) return;
            slider.ReleaseMouseCapture();
            e.Handled = true;
        }

        // The end is reported on lost capture rather than on release, so a capture taken away
        // mid-drag still reports its end.
        void HandleLostCapture(object sender, MouseEventArgs e) => gesture?.Invoke(false);

        // Preview events tunnel, so the slider sees the press before the thumb or track buttons
        // inside it can handle it.
        slider.PreviewMouseLeftButtonDown += BeginDrag;
        slider.PreviewMouseMove += ContinueDrag;
        slider.PreviewMouseLeftButtonUp += EndDrag;
        slider.LostMouseCapture += HandleLostCapture;
        return slider;
    }

    /// <summary>A segmented picker in the shape of NSSegmentedControl: rounded cells inside a rounded body.</summary>
    public sealed class Segmented : Border
    {
        private readonly Panel _row;
        private readonly List<(string Value, Border Cell, TextBlock Label)> _cells = [];
        private readonly AppSettings _settings;
        private readonly Color? _ground;

        public event Action<string>? Picked;

        /// <param name="stretch">The labels share the width the way NSSegmentedControl's equally spaced
        /// track lays them out; otherwise the control hugs its cells.</param>
        public Segmented(AppSettings settings, IEnumerable<(string Value, string Label)> options,
            bool stretch = false, Color? ground = null)
        {
            _settings = settings;
            _ground = ground;
            // A one-row UniformGrid gives every cell the same width; a horizontal StackPanel sizes
            // each cell to its label.
            _row = stretch ? new UniformGrid { Rows = 1 } : new StackPanel { Orientation = Orientation.Horizontal };
            CornerRadius = new CornerRadius(6);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(1);
            Child = _row;
            VerticalAlignment = VerticalAlignment.Center;
            foreach (var (value, label) in options)
            {
                TextBlock text = new()
                {
                    Text = label, FontSize = CaptionSize, FontFamily = RowMetrics.UiFont,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                RowMetrics.CentreCaps(text);
                Border cell = new()
                {
                    CornerRadius = new CornerRadius(5), Padding = new Thickness(11, 3, 11, 3),
                    Cursor = Cursors.Hand, Background = Brushes.Transparent, Child = text
                };
                string captured = value;
                PressRelease.OnClick(cell, (_, _) =>
                {
                    // The cell is restyled before listeners hear of the pick.
                    Select(captured);
                    Picked?.Invoke(captured);
                });
                _cells.Add((value, cell, text));
                _row.Children.Add(cell);
            }
        }

        /// <summary>
        /// Paints the control. Nothing is coloured, border included, until the first call. A value
        /// no option holds leaves every cell unselected, and duplicate values all show as selected.
        /// </summary>
        public void Select(string value)
        {
            bool light = _settings.IsLightBackground;
            BorderBrush = new SolidColorBrush(_settings.TextColor.WithOpacity(0.22));
            foreach (var (match, cell, text) in _cells)
            {
                bool selected = match == value;
                // The selected fill is 16 percent of the text colour on a light background and 20
                // percent otherwise.
                cell.Background = selected
                    ? new SolidColorBrush(_settings.TextColor.WithOpacity(light ? 0.16 : 0.2))
                    : Brushes.Transparent;
                text.Foreground = new SolidColorBrush(selected
                    ? _settings.TextColor
                    : RowMetrics.Solid(_settings.TextColor.WithOpacity(0.6), _ground ?? SheetChrome.Ground(_settings)));
            }
        }
    }

    /// <summary>A pair of stacked NSStepper arrows.</summary>
    public sealed class Stepper : StackPanel
    {
        public event Action<int>? Stepped;

        public Stepper(AppSettings settings)
        {
            Orientation = Orientation.Vertical;
            VerticalAlignment = VerticalAlignment.Center;
            Margin = new Thickness(4, 0, 0, 0);
            Children.Add(Arrow(settings, up: true));
            Children.Add(Arrow(settings, up: false));
        }

        /// <summary>The up and down arrow keys in the associated field step it, one increment a press,
        /// while no modifier is held.</summary>
        public Stepper StepsWithArrowKeys(TextBox field)
        {
            field.PreviewKeyDown += (_, e) =>
            {
                if (e.Key is not (Key.Up or Key.Down)) return;
                // With a modifier held the key falls through to the text box, so Shift+Up and the
                // like keep their usual meaning.
                if (Keyboard.Modifiers != ModifierKeys.None) return;
                Stepped?.Invoke(e.Key == Key.Up ? 1 : -1);
                // Marking it handled keeps the box from also moving its caret.
                e.Handled = true;
            };
            return this;
        }

        private UIElement Arrow(AppSettings settings, bool up)
        {
            // The chevron is 6 wide and 3 tall, pointing up or down.
            Path chevron = new()
            {
                Data = Geometry.Parse(up ? "M 0,3 L 3,0 L 6,3" : "M 0,0 L 3,3 L 6,0"),
                Stroke = new SolidColorBrush(settings.TextColor.WithOpacity(0.75)),
                StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // Cells are 13 by 11. The upper one has no bottom border, so the seam between the pair
            // is drawn once.
            Border cell = new()
            {
                Width = CaptionSize, Height = 11,
                CornerRadius = up ? new CornerRadius(4, 4, 0, 0) : new CornerRadius(0, 0, 4, 4),
                Background = new SolidColorBrush(settings.TextColor.WithOpacity(0.1)),
                BorderBrush = new SolidColorBrush(settings.TextColor.WithOpacity(0.22)),
                BorderThickness = new Thickness(1, 1, 1, up ? 0 : 1),
                Cursor = Cursors.Hand,
                Child = chevron
            };
            // Each click steps by one, +1 up and -1 down, the same as the arrow keys.
            PressRelease.OnClick(cell, (_, _) => Stepped?.Invoke(up ? 1 : -1));
            return cell;
        }
    }
}
