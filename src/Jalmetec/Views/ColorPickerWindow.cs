/*
 * Shows a modal color chooser docked to the left of its owner window. Pick builds the window and
 * blocks in ShowDialog until it closes, then returns the panel's color only if Done set _accepted.
 * Each panel change is passed to the live callback as it happens, and any close other than Done
 * runs the cancel callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelteVo.Jalmetec.Core;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// A modal color chooser shown as a sheet docked beside its owner window.
/// It reports every change through the live callback and calls the cancel
/// callback when it is closed without Done.
/// </summary>
public sealed class ColorPickerWindow : Window
{
    private readonly ColorPickerPanel _panel;
    private bool _accepted;

    private ColorPickerWindow(
        AppSettings settings, string title, Color start,
        Action<Color> live, Action cancel, Window owner)
    {
        Title = title;
        SheetChrome.Dress(this, settings, 300, null, 10, false, false);
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Placement waits for Loaded because ActualWidth and ActualHeight are only known after
        // layout; with owner Left 500 and sheet width 300, Left becomes 500 - 300 - 8 = 192, and
        // the bottom edges line up.
        Loaded += (_, _) =>
        {
            Left = owner.Left - ActualWidth - 8;
            Top = owner.Top + owner.ActualHeight - ActualHeight;   // docked to the strip
            SheetChrome.KeepOnScreen(this);
        };

        var column = new StackPanel { Margin = new Thickness(16) };
        column.Children.Add(SheetChrome.Heading(title).Also(t => t.Margin = new Thickness(0, 0, 0, 12)));

        _panel = new ColorPickerPanel(
            start, settings.TextColor, RowMetrics.UiFont, SheetChrome.Ground(settings, false));
        // The caller can preview each selection before it is accepted.
        _panel.Changed += () => live(_panel.Selected);
        column.Children.Add(_panel);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // IsCancel lets Escape press this button, and it closes without setting _accepted, so the
        // cancel callback runs.
        row.Children.Add(Key("Cancel", isCancel: true, onClick: Close));
        // The flag is set before Close so the Closed handler, which runs during Close, skips
        // cancel; IsDefault lets Enter press Done.
        row.Children.Add(
            Key("Done", isCancel: false, onClick: () => { _accepted = true; Close(); })
                .Also(b => { b.IsDefault = true; b.Margin = new Thickness(8, 0, 0, 0); }));

        Closed += (_, _) => { if (!_accepted) cancel(); };

        column.Children.Add(row);
        Content = SheetChrome.Frame(column, settings, true, 10, false);
    }

    private static Button Key(string label, bool isCancel, Action onClick)
    {
        var b = MacKit.SheetButton(label);
        b.IsCancel = isCancel;
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Shows the sheet; returns the chosen color, or null if cancelled.</summary>
    public static Color? Pick(
        Window owner, AppSettings settings, string title, Color start,
        Action<Color> live, Action cancel)
    {
        var window = new ColorPickerWindow(settings, title, start, live, cancel, owner);
        window.ShowDialog();
        // _accepted is final here because ShowDialog has returned.
        return window._accepted ? window._panel.Selected : null;
    }
}

file static class Helpers
{
    /// <summary>
    /// Runs body on the value and returns that same value, so a control can be adjusted inline
    /// where it is added.
    /// </summary>
    public static T Also<T>(this T value, Action<T> body) { body(value); return value; }
}
