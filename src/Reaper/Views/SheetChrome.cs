using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/// One window costume for every sheet, so the sheets cannot drift apart again.
public static class SheetChrome
{
    /// Inset from every screen edge, so a sheet's bottom controls stay reachable.
    private const double ScreenInset = 20;

    /// Wires a sheet window to the shared chrome: no title bar, no resize, no
    /// taskbar button, the palette's ground and ink, tabular digits and drag on
    /// its body.
    public static void Dress(Window window, AppSettings settings, double width, double? height = null,
        double cornerRadius = 0, bool centreOnScreen = false, bool showColour = false)
    {
        // Hands activation back to a visible owner when the active sheet closes.
        window.Closing += (_, e) =>
        {
            // Activation is handed back only if the close is going ahead, the owner is visible,
            // and this sheet holds focus. Otherwise focus would be taken from another window.
            if (!e.Cancel && window.Owner is { IsVisible: true } owner && window.IsActive)
            {
                owner.Activate();
            }
        };

        window.WindowStyle = WindowStyle.None;
        if (cornerRadius > 0)
        {
            // AllowsTransparency requires WindowStyle.None, which is why it is set after the line
            // above. It must also be set before the window is shown.
            window.AllowsTransparency = true;
        }

        window.ResizeMode = ResizeMode.NoResize;
        window.Width = width;

        if (height is { } sheetHeight)
        {
            window.Height = sheetHeight;
            // Clamp to the work area once the window exists, so the bottom edge
            // (its Close button) is never taken off-screen by the Height we set.
            window.SourceInitialized += (_, _) =>
            {
                // Uses the owner's screen when there is an owner, so the sheet is clamped to the
                // screen it opens on.
                var area = WindowLayout.WorkArea(window.Owner ?? window);
                if (area.Height > 0)
                {
                    // A 1040-high work area allows 1000. Even a tiny area still allows 200.
                    window.MaxHeight = Math.Max(200, area.Height - ScreenInset * 2);
                }
            };
        }
        else
        {
            // A fixed-width, content-height dialog: size-to-content makes its height the
            // natural one.
            window.SizeToContent = SizeToContent.Height;
            // The same clamp applies here, so a tall content-height sheet scrolls instead of
            // running off-screen.
            window.SourceInitialized += (_, _) =>
            {
                var area = WindowLayout.WorkArea(window.Owner ?? window);
                if (area.Height > 0)
                {
                    window.MaxHeight = Math.Max(200, area.Height - ScreenInset * 2);
                }
            };
        }

        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Once loaded, the sheet's rendered size is known, so it can be centred and
        // kept on screen.
        window.Loaded += (_, _) =>
        {
            // Centring on the screen replaces owner centring. The on-screen clamp below still runs
            // afterwards.
            if (centreOnScreen)
            {
                CentreOnScreen(window);
            }

            KeepOnScreen(window);
        };

        // A sheet's height can still grow after Loaded, so it is clamped again on
        // every resize.
        window.SizeChanged += (_, _) =>
        {
            // Before Loaded, no clamp is applied here. The Loaded handler does the first one.
            if (window.IsLoaded)
            {
                KeepOnScreen(window);
            }
        };

        window.ShowInTaskbar = false;
        // A rounded sheet keeps the window transparent so the corners outside Frame's radius show
        // through. Frame then paints the ground.
        window.Background = cornerRadius > 0 ? Brushes.Transparent : new SolidColorBrush(Ground(settings, showColour));
        window.Foreground = new SolidColorBrush(Ink(settings, showColour));
        window.FontFamily = RowMetrics.UiFont;
        System.Windows.Documents.Typography.SetNumeralAlignment(window, System.Windows.FontNumeralAlignment.Tabular);

        BodyDrag.Attach(window);
    }

    /// Centres the sheet in the work area of its owner's screen, or of its own
    /// when it has no owner.
    private static void CentreOnScreen(Window window)
    {
        var area = WindowLayout.WorkArea(window.Owner ?? window);
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        window.Left = area.Left + ((area.Width - window.ActualWidth) / 2);
        window.Top = area.Top + ((area.Height - window.ActualHeight) / 2);
    }

    /// Pulls the sheet fully onto the nearest screen so its chrome (Close) and its
    /// bottom controls are always reachable, regardless of where it was opened.
    public static void KeepOnScreen(Window window)
    {
        var area = WindowLayout.WorkArea(window);
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        // Without a resolved position there is nothing to clamp.
        if (double.IsNaN(window.Left) || double.IsNaN(window.Top))
        {
            return;
        }

        // Max is applied after Min, so a sheet larger than the area keeps its top-left in view.
        // With an area running 0 to 1000 and a height of 1200, Top becomes 0.
        var left = Math.Max(area.Left, Math.Min(window.Left, area.Right - window.ActualWidth));
        var top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - window.ActualHeight));
        if (left != window.Left)
        {
            window.Left = left;
        }

        if (top != window.Top)
        {
            window.Top = top;
        }
    }

    /// Hairline frame, palette ground, optional corner radius and clip, and an
    /// optional vertical scroller around the content.
    public static FrameworkElement Frame(FrameworkElement content, AppSettings settings, bool scrolls = true,
        double cornerRadius = 0, bool showColour = false)
    {
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Hairline(settings)),
            CornerRadius = new CornerRadius(cornerRadius),
            Background = new SolidColorBrush(Ground(settings, showColour))
        };
        // The clip applies only when the corners are rounded, so content cannot spill past them.
        frame.ClipToBounds = cornerRadius > 0;

        FrameworkElement inner;
        if (scrolls)
        {
            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            scroller.Content = content;
            inner = scroller;
        }
        else
        {
            inner = content;
        }

        frame.Child = inner;
        return frame;
    }

    /// Window colour solid and opaque at its own alpha, no foreign bounds.
    public static Color Ground(AppSettings settings, bool showColour = false)
    {
        // With colour shown, the user's window colour is used. Otherwise the ground is a fixed
        // grey chosen by lightness.
        return showColour
            ? settings.Background.WindowColor()
            : settings.Background.IsLight() ? AppTheme.White(0.925) : AppTheme.White(0.196);
    }

    /// The user's text colour when colour is shown, otherwise the row ink made
    /// solid on the sheet's ground.
    public static Color Ink(AppSettings settings, bool showColour = false)
    {
        return showColour
            ? settings.TextColor
            : RowMetrics.Solid(
                AppTheme.WithOpacity(settings.Background.IsLight() ? Colors.Black : Colors.White, RowMetrics.MacInk),
                Ground(settings));
    }

    public static Color Hairline(AppSettings settings)
    {
        return AppTheme.WithOpacity(settings.Background.IsLight() ? Colors.Black : Colors.White, 0.21175);
    }

    /// The sheet header: prose in the SheetProse style, set semibold.
    public static TextBox Heading(string text)
    {
        return new TextBox
        {
            Style = (Style)System.Windows.Application.Current.Resources["SheetProse"],
            Text = text,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };
    }
}
