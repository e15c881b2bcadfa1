using System;
using System.Windows;
using System.Windows.Controls;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

// The modal colour picker: a SheetChrome-dressed window around a ColorPickerPanel. Live: the
// panel's Changed flows through the host-wired setter; Done keeps it, Cancel (window close)
// runs the cancel callback to restore the previous colour.
public sealed class ColorPickerWindow : Window
{
    private readonly ColorPickerPanel _panel;
    private bool _accepted;

    private ColorPickerWindow(AppSettings settings, string title, System.Windows.Media.Color start,
        Action<System.Windows.Media.Color> live, Action cancel, Window owner)
    {
        Title = title;
        SheetChrome.Dress(this, settings, 300, null, 10, false, false);
        // Beside the owner: the picker's right edge just left of it, bottoms aligned, not
        // WPF's default spawn. KeepOnScreen pulls it back when it would leave the work area.
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // ActualWidth and ActualHeight are only known after layout, so placement waits for Loaded.
        Loaded += (_, _) =>
        {
            // Example: owner at Left 500 with a 300-wide picker gives Left 192, an 8-pixel gap.
            Left = owner.Left - ActualWidth - 8;
            // Example: owner Top 100 and height 600 with a 400-high picker gives Top 300.
            Top = owner.Top + owner.ActualHeight - ActualHeight;
            SheetChrome.KeepOnScreen(this);
        };
        var root = new StackPanel { Margin = new Thickness(16) };
        var heading = SheetChrome.Heading(title);
        heading.Margin = new Thickness(0, 0, 0, 12);
        root.Children.Add(heading);
        _panel = new ColorPickerPanel(start, settings.TextColor, RowMetrics.UiFont,
            SheetChrome.Ground(settings, false));
        // Each intermediate colour is pushed to the host, not only the final one.
        _panel.Changed += () => live(_panel.Selected);
        root.Children.Add(_panel);
        // Done trails Cancel at the right of the button row.
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(Key("Cancel", true, Close));
        // _accepted must be set before Close, because Closed is raised during Close and would
        // otherwise run the cancel callback.
        var done = Key("Done", false, () => { _accepted = true; Close(); });
        done.IsDefault = true;
        done.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(done);
        // Every close path except Done (the Cancel key, Esc, the title-bar close) reaches here
        // with _accepted still false, so the host's cancel callback restores the previous colour.
        Closed += (_, _) => { if (!_accepted) cancel(); };
        root.Children.Add(row);
        // Esc cancels through the Cancel key.
        Content = SheetChrome.Frame(root, settings, true, 10, false);
    }

    // Sheet-styled button wired to the given action.
    private static Button Key(string label, bool isCancel, Action onClick)
    {
        var button = MacKit.SheetButton(label);
        button.IsCancel = isCancel;
        button.Click += (_, _) => onClick();
        return button;
    }

    // Blocks until Done or Cancel; null = cancelled (the panel's last values were
    // already pushed live, and reverted through the cancel callback).
    public static System.Windows.Media.Color? Pick(Window owner, AppSettings settings, string title,
        System.Windows.Media.Color start, Action<System.Windows.Media.Color> live, Action cancel)
    {
        var window = new ColorPickerWindow(settings, title, start, live, cancel, owner);
        window.ShowDialog();
        return window._accepted ? window._panel.Selected : null;
    }
}
