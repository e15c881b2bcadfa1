using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelteVo.Jalmetec.Core;

namespace VelteVo.Jalmetec.Views;

// A title-bar sheet carrying one activity alone: an indeterminate bar — the
// walk has no total to count against — the line the caller would otherwise
// show, and Cancel. Esc, Cancel and closing the window all ask for a rollback,
// and the app decides what "rollback" means. The caller keeps the sheet open
// until that work is done.
public sealed class ProgressSheet : Window
{
    private readonly Action onCancel;
    private readonly Button cancel;
    private bool finishing;

    private ProgressSheet(Window? owner, AppSettings settings, string caption, double width, Action onCancel)
    {
        this.onCancel = onCancel;
        Owner = owner;
        Title = "VelteVo";
        SheetChrome.Dress(this, settings, width: width);
        // Without an owner the sheet centres on the screen instead of over a window.
        if (owner is null)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        var light = settings.Background.IsLight();

        var stack = new StackPanel { Margin = new Thickness(30) };
        // The bar is 100 narrower than the sheet: a width of 400 gives a 300 bar inside the 30
        // margins.
        stack.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Height = 4,
            Width = width - 100,
            Margin = new Thickness(0, 0, 0, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(RowMetrics.DividerColor(light)),
            Foreground = new SolidColorBrush(settings.SelectionColor.Base(light)),
            BorderThickness = new Thickness(0),
        });
        stack.Children.Add(new TextBox
        {
            Style = (Style)Application.Current.Resources["SheetProse"],
            Text = caption,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16),
            Foreground = new SolidColorBrush(settings.TextColor),
        });
        cancel = new Button
        {
            Content = "Cancel",
            MinWidth = 78,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = RowMetrics.UiFont,
            FontSize = 13,
            Style = (Style)Application.Current.Resources["SheetButton"],
        };
        cancel.Click += (_, _) => RequestCancel();
        stack.Children.Add(cancel);

        Content = SheetChrome.Frame(stack, settings);
        PreviewKeyDown += OnKey;
        // Every close attempt goes through OnClosing, which turns it into a cancel request.
        Closing += OnClosing;
    }

    // Shows the sheet without waiting for it. Cancel turns off after the first
    // press, so a second press cannot queue a second rewind behind the first.
    public static ProgressSheet Open(Window? owner, AppSettings settings, string caption, double width, Action onCancel)
    {
        var sheet = new ProgressSheet(owner, settings, caption, width, onCancel);
        // Show, not ShowDialog, so the caller returns at once and keeps doing the work while the
        // sheet is up.
        sheet.Show();
        return sheet;
    }

    // Closes the sheet once the caller's work is done.
    public void Finish()
    {
        // Set before Close so OnClosing lets this one close through instead of treating it as a
        // cancel.
        finishing = true;
        Close();
    }

    private void RequestCancel()
    {
        // Cancel, Esc and closing all route here; once the button is disabled, onCancel has run
        // and none of them calls it again.
        if (!cancel.IsEnabled)
        {
            return;
        }
        cancel.IsEnabled = false;
        onCancel();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                RequestCancel();
                e.Handled = true;
                break;
            case Key.Space:
                // Swallowed rather than pressing the focused Cancel button.
                e.Handled = true;
                break;
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (finishing)
        {
            return;
        }
        // Refuses every close but Finish's, so the sheet stays up until the caller's work,
        // rollback included, is done.
        e.Cancel = true;
        RequestCancel();
    }
}
