using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelteVo.Jalmetec.Core;

namespace VelteVo.Jalmetec.Views;

/// <summary>A modal sheet: a dialog dressed by SheetChrome, with an optional heading,
/// a body panel for the content and a right-aligned row of action buttons
/// (IsDefault / IsCancel).</summary>
public sealed class SheetWindow : Window
{
    /// <summary>The margin of the heading, body and button row on banded sheets.</summary>
    const double Band = 16;

    readonly StackPanel _buttons;
    readonly AppSettings _settings;
    /// <summary>The panel the sheet's content goes into.</summary>
    public StackPanel Body { get; }

    public SheetWindow(Window? owner, AppSettings settings, string heading,
        double width = 460, bool bands = false)
    {
        _settings = settings;
        Owner = owner; Title = "VelteVo";
        SheetChrome.Dress(this, settings, width);
        if (owner is null) WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // On banded sheets the outer margin is zero so the hairlines run edge to edge; each band
        // carries its own margin.
        var content = new StackPanel { Margin = new Thickness(bands ? 0 : 24) };
        Content = SheetChrome.Frame(content, settings);
        // With an empty heading there is no heading and no top hairline.
        if (heading.Length > 0)
        {
            var head = SheetChrome.Heading(heading);
            if (bands) head.Margin = new Thickness(Band);
            content.Children.Add(head);
            if (bands) content.Children.Add(Hairline());
        }
        Body = new StackPanel { Margin = bands ? new Thickness(Band) : new Thickness(0) };
        content.Children.Add(Body);
        if (bands) content.Children.Add(Hairline());
        _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = bands ? new Thickness(Band) : new Thickness(0, 20, 0, 0)
        };
        content.Children.Add(_buttons);
        PreviewKeyDown += OnSheetKey;
    }

    /// <summary>Space clicks the enabled default button unless a button has focus;
    /// the arrow keys step through the body's radio buttons. Keys are left alone
    /// while a text box has focus.</summary>
    void OnSheetKey(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return;  // caret/selection
        switch (e.Key)
        {
            case Key.Space:
                // A focused button already handles Space itself; going on would also click the
                // default button.
                if (Keyboard.FocusedElement as System.Windows.Controls.Primitives.ButtonBase is not null) return;
                if (DefaultButton() is { } enter)
                {
                    enter.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    e.Handled = true;
                }
                return;
            case Key.Left: case Key.Up:
                // The key is marked handled whenever the body holds radios, even at an end, so
                // arrow keys never move focus out of the group.
                e.Handled = StepRadio(-1); return;
            case Key.Right: case Key.Down:
                e.Handled = StepRadio(1); return;
        }
    }

    Border Hairline() => new() { Height = 1, Background = new SolidColorBrush(SheetChrome.Hairline(_settings)) };

    Button? DefaultButton() => _buttons.Children.OfType<Button>().FirstOrDefault(b => b.IsDefault && b.IsEnabled);

    /// <summary>Checks and focuses the next radio button in the given direction,
    /// stopping at the ends; with none checked, the first one. Returns whether
    /// the body holds any radio buttons.</summary>
    bool StepRadio(int direction)
    {
        var radios = Radios(Body).ToList();
        if (radios.Count == 0) return false;
        int current = radios.FindIndex(r => r.IsChecked == true);
        // Example: with three radios and the third checked, +1 clamps to index 2 and nothing
        // changes. With none checked, -1 and +1 both pick index 0.
        int target = Math.Clamp(current < 0 ? 0 : current + direction, 0, radios.Count - 1);
        if (target != current)
        {
            radios[target].IsChecked = true;
            radios[target].Focus();
        }
        return true;
    }

    /// <summary>The radios in document order, however deep the content nests them.</summary>
    static IEnumerable<RadioButton> Radios(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            // A radio's own content is not searched.
            if (child is RadioButton radio) yield return radio;
            else foreach (var nested in Radios(child)) yield return nested;
        }
    }

    public SheetWindow Text(string text)
    {
        Body.Children.Add(MacKit.Prose(text, _settings, 14, 1)); return this;
    }

    public SheetWindow Button(string label, bool isDefault = false, bool isCancel = false,
        Action? action = null, bool destructive = false)
    {
        bool light = _settings.Background.IsLight();
        var button = MacKit.SheetButton(label);
        button.Margin = new Thickness(8, 0, 0, 0);
        button.IsDefault = isDefault; button.IsCancel = isCancel;
        button.Tag = isDefault;
        if (destructive) button.Foreground = new SolidColorBrush(AppTheme.Red(light));
        button.Click += (_, _) =>
        {
            Result = label;
            action?.Invoke();
            // Only a pure cancel button closes the sheet with a negative result.
            DialogResult = isDefault || !isCancel;
        };
        _buttons.Children.Add(button);
        return this;
    }

    /// <summary>The label of the button that closed the sheet.</summary>
    public string? Result { get; private set; }

    /// <summary>The action button whose content is the given label, if any.</summary>
    public Button? ButtonLabelled(string label) =>
        _buttons.Children.OfType<Button>().FirstOrDefault(b => (string)b.Content == label);
}

/// <summary>The common sheets.</summary>
public static class Sheets
{
    public static void Message(Window? owner, AppSettings settings, string heading, string body)
        => new SheetWindow(owner, settings, heading).Text(body).Button("OK", isDefault: true, isCancel: true).ShowDialog();

    public static bool Confirm(Window? owner, AppSettings settings, string heading, string body,
        string confirmLabel = "OK", string cancelLabel = "Cancel", bool destructive = false)
    {
        var sheet = new SheetWindow(owner, settings, heading).Text(body);
        // The positional second argument is isDefault, so a destructive confirm makes Cancel the
        // default button: Enter and Space pick Cancel, and the confirm button is neither default
        // nor cancel.
        sheet.Button(cancelLabel, destructive, isCancel: true)
             .Button(confirmLabel, isDefault: !destructive, destructive: destructive);
        sheet.ShowDialog();
        // This compares labels rather than DialogResult, because a default Cancel also closes with
        // DialogResult true. Closing from the title bar leaves Result null, which counts as
        // declined.
        return sheet.Result == confirmLabel;
    }

    /// <summary>Three actions, as in a save prompt: returns the label of the button
    /// that closed the sheet, null when it was dismissed otherwise.</summary>
    public static string? Choose(Window? owner, AppSettings settings, string heading, string body,
        string discardLabel, string cancelLabel, string confirmLabel)
    {
        var sheet = new SheetWindow(owner, settings, heading).Text(body);
        // Escape clicks the cancel button, so Result is cancelLabel in that case; null only comes
        // from closing the window some other way. Discard is neither default nor cancel and closes
        // with a positive DialogResult.
        sheet.Button(discardLabel).Button(cancelLabel, isCancel: true).Button(confirmLabel, isDefault: true);
        sheet.ShowDialog();
        return sheet.Result;
    }
}
