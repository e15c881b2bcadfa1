using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using VelteVo.Reaper.Core;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfKeys = System.Windows.Input.Key;

namespace VelteVo.Reaper.Views;

/// <summary>
/// A modal sheet in the Add dialog's idiom (Liquid Glass, `SheetStyle`): a
/// themed card on the main window, `title` plus paragraphs of body copy,
/// choices as rows of radio buttons (the arrow keys step through the body's
/// radio buttons, Space away from a button presses the default one), and
/// buttons right-aligned with the accent on the default one. Every dialog in
/// the app is one of these, via the Sheets helpers below.
/// </summary>
public sealed class SheetWindow : Window
{
    private readonly StackPanel _buttons;
    private readonly AppSettings _settings;
    private const double Band = 16; // one shared content inset for every band

    /// <summary>Direct children must be <see cref="UIElement"/>s.</summary>
    public StackPanel Body { get; }

    public SheetWindow(Window? owner, AppSettings settings, string heading,
        double width = 460, bool bands = false)
    {
        _settings = settings;
        Owner = owner;
        Title = "VelteVo";
        // No chrome row at all: transparent title bar, body under it, button off.
        SheetChrome.Dress(this, settings, width);
        if (owner is null)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // A StackPanel, not a Grid: WPF special-cases Grid.Row="0" on a child
        // added to an *existing* Grid and binds it to the Grid's *last* row,
        // which left the body blank.
        var frame = new StackPanel { Margin = new Thickness(bands ? 0 : 24) };
        Content = SheetChrome.Frame(frame, settings);
        // An empty heading adds neither the heading nor the hairline under it, so the body opens
        // the card.
        if (heading.Length > 0)
        {
            var headingBox = SheetChrome.Heading(heading);
            if (bands) headingBox.Margin = new Thickness(Band);
            frame.Children.Add(headingBox);
            if (bands) frame.Children.Add(Hairline());
        }
        // With bands the frame has no margin, so each band carries its own Band inset and the
        // hairlines run the card's full width.
        Body = new StackPanel { Margin = bands ? new Thickness(Band) : new Thickness(0) };
        frame.Children.Add(Body);
        if (bands) frame.Children.Add(Hairline());
        _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = bands ? new Thickness(Band) : new Thickness(0, 20, 0, 0)
        };
        frame.Children.Add(_buttons);
        // This is a preview handler, so the sheet sees Space and the arrows before the focused
        // control handles them.
        PreviewKeyDown += OnSheetKey;
    }

    private void OnSheetKey(object sender, WpfKeyEventArgs e)
    {
        // A text field keeps Space and the arrows for editing.
        if (WpfKeyboard.FocusedElement is TextBoxBase) return; // typing in a field
        switch (e.Key)
        {
            // A focused button handles Space itself. Elsewhere Space clicks the first enabled
            // default button, and the key is marked handled only when there is one.
            case WpfKeys.Space when WpfKeyboard.FocusedElement is not ButtonBase:
                if (DefaultButton() is { } button)
                {
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    e.Handled = true;
                }
                break;
            // StepRadio returns false only when the body has no radio buttons, which lets the
            // arrows through. Otherwise they are swallowed, even at either end.
            case WpfKeys.Up or WpfKeys.Left:
                e.Handled = StepRadio(-1);
                break;
            case WpfKeys.Down or WpfKeys.Right:
                e.Handled = StepRadio(1);
                break;
        }
    }

    private Border Hairline() =>
        new() { Height = 1, Background = new SolidColorBrush(SheetChrome.Hairline(_settings)) };

    /// <summary>
    /// Buttons are searched in the order they were added, and a disabled default is skipped.
    /// </summary>
    private Button? DefaultButton() =>
        _buttons.Children.OfType<Button>().FirstOrDefault(b => b.IsDefault && b.IsEnabled);

    /// <summary>Move the checked state along the body's radio buttons from
    /// the checked one; up/left goes back, down/right forward.</summary>
    private bool StepRadio(int direction)
    {
        var radios = Radios(Body).ToList();
        if (radios.Count == 0) return false;
        var index = radios.FindIndex(r => r.IsChecked == true);
        // With none checked, either direction lands on the first radio. Steps clamp rather than
        // wrap: with three radios and the last checked, Down gives clamp(3, 0, 2) = 2, so nothing
        // changes.
        var next = Math.Clamp(index < 0 ? 0 : index + direction, 0, radios.Count - 1);
        if (next != index)
        {
            radios[next].IsChecked = true;
            radios[next].Focus();
        }
        return true;
    }

    private static IEnumerable<RadioButton> Radios(DependencyObject root)
    {
        // This walks the logical tree depth-first in child order, so stepping follows the order
        // the radios were added. The children of a RadioButton are not searched.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is RadioButton radio) yield return radio;
            else foreach (var nested in Radios(child)) yield return nested;
        }
    }

    public SheetWindow Text(string text)
    {
        Body.Children.Add(MacKit.Prose(text, _settings));
        return this;
    }

    public SheetWindow Button(string label, bool isDefault = false, bool isCancel = false,
        Action? action = null, bool destructive = false)
    {
        var light = _settings.Background.IsLight();
        var button = MacKit.SheetButton(label);
        // The panel is right-aligned, so the first button added sits leftmost and the last sits
        // rightmost.
        button.Margin = new Thickness(8, 0, 0, 0);
        button.IsDefault = isDefault;
        button.IsCancel = isCancel;
        button.Tag = isDefault; // SheetHandlers' default-row rule paints the accent fill
        // Mojave: destructive labels stay ordinary and red - the default button
        // alone wears the accent fill; aqua paints even destructive defaults.
        if (destructive) button.Foreground = new SolidColorBrush(AppTheme.Red(light)); // SheetDestructive ignores the theme glyph tints
        // A Space press raises this same Click. Result is set before the action runs, so the
        // action can read it. Setting DialogResult then closes the modal sheet.
        button.Click += (_, _) =>
        {
            Result = label;
            action?.Invoke();
            // Only a cancel button that is not also the default yields false. Every other button
            // yields true.
            DialogResult = isDefault || !isCancel;
        };
        _buttons.Children.Add(button);
        return this;
    }

    /// <summary>
    /// This is the label of the clicked button, and it stays unset if the sheet closes without a
    /// click.
    /// </summary>
    public string Result { get; private set; }

    /// <summary>The button showing <paramref name="label"/>, for callers that
    /// poll part of a sheet while it stays open (the progress sheet's Cancel).</summary>
    public Button? ButtonLabelled(string label) =>
        _buttons.Children.OfType<Button>().FirstOrDefault(b => (string)b.Content == label);
}
