/*
 * Runs the main window: a custom caption over WindowChrome, an empty start screen, an edition
 * picker and whatever edition view the EditionHost supplies. Most actions go to the host, and the
 * host's current View decides how keys, errors, picker colours and minimum size are handled.
 * Minimum size is recomputed when the window, the pairing setting or the view's MinWidth changes.
 * Startup work runs once, on Loaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Licensing;
using Microsoft.Win32;

namespace VelteVo;

public partial class MainWindow : Window
{
    internal const double CaptionHeight = 30;
    /// <summary>
    /// Content minimums exclude the frame; SettleMinimumSize adds the frame and menu height, and
    /// widens to 680 while pairing is enabled or to a larger view MinWidth.
    /// </summary>
    private const double ContentMinWidth = 560;
    private const double ContentMinHeight = 200;

    private readonly EditionHost _host;
    private readonly WindowLayout _layout;
    private LicenceWindow? _licenceWindow;
    /// <summary>
    /// Element whose MinWidth is being observed, kept so its handler can be detached when another
    /// view replaces it.
    /// </summary>
    private FrameworkElement? _minWidthWatched;

    public MainWindow(MidiControl midi)
    {
        InitializeComponent();
        _layout = new WindowLayout(this);
        _host = new EditionHost(this, midi, _layout);
        EmptyGround.Background = new SolidColorBrush(AppTheme.White(0.14));
        CaptionMinimize.Content = Glyph(0xE921);
        CaptionMaximize.Content = Glyph(0xE922);
        CaptionClose.Content = Glyph(0xE8BB);
        CaptionMinimize.Click += (_, _) => WindowState = WindowState.Minimized;
        CaptionMaximize.Click += (_, _) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        CaptionClose.Click += (_, _) => Close();
        StateChanged += (_, _) =>
        {
            Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            CaptionMaximize.Content = Glyph(WindowState == WindowState.Maximized ? 0xE923 : 0xE922);
        };
        StyleCaption(AppTheme.White(0.14), Colors.White, false, false);
        // The empty menu sizes the caption menu column only while no edition view is shown.
        EmptyMenu.SizeChanged += (_, _) =>
        {
            if (_host.View == null)
            {
                SetCaptionMenuWidth(EmptyMenu.ActualWidth);
            }
        };
        EmptyOpen.Click += (_, _) => _host.OpenShow();
        EmptyExit.Click += (_, _) => Close();
        Picker.Chosen += edition => _host.ChooseEdition(edition);
        Picker.Dismissed += () => _host.DismissPicker();
        Loaded += OnLoaded;
        SizeChanged += (_, _) => SettleMinimumSize();
        // Pairing changes the content minimum width, so the minimums are recomputed.
        Pairing.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "Enabled")
            {
                SettleMinimumSize();
            }
        };
        Closing += OnClosing;
        Closed += (_, _) => _host.Stop();
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += (_, e) => _host.View?.HandlePreviewKeyUp(e);
        Licensing.LicenseManager.Instance.AddListener(() =>
        {
            // Queues the licence window on this window's dispatcher, so the listener may fire from
            // any thread.
            Dispatcher.BeginInvoke(new Action(ShowLicenceWindow));
        });
    }

    private static string Glyph(int codePoint)
    {
        return ((char)codePoint).ToString();
    }

    /// <summary>
    /// Bare keeps the title's space but collapses the buttons; collapsed also zeroes the chrome
    /// caption height and resize border. Caption ink is ink at 55% opacity flattened onto the band.
    /// </summary>
    public void StyleCaption(Color ground, Color ink, bool bare, bool collapsed)
    {
        Background = new SolidColorBrush(ground);
        bool light = IsLightGround(ground);
        Color band = CaptionBand(ground);
        Caption.Background = new SolidColorBrush(band);
        CaptionLine.Background = new SolidColorBrush(light ? AppTheme.WithOpacity(Colors.Black, 0.12) : Colors.Black);
        SolidColorBrush captionInk = new SolidColorBrush(AppTheme.Solid(AppTheme.WithOpacity(ink, 0.55), band));
        CaptionTitle.Foreground = captionInk;
        foreach (Button button in new[] { CaptionMinimize, CaptionMaximize, CaptionClose })
        {
            button.Foreground = captionInk;
        }
        CaptionTitle.Visibility = bare ? Visibility.Hidden : Visibility.Visible;
        CaptionButtons.Visibility = bare ? Visibility.Collapsed : Visibility.Visible;
        Caption.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        CaptionOverlay.Visibility = Caption.Visibility;

        double captionHeight = collapsed ? 0 : CaptionHeight;
        int resizeBorder = collapsed ? 0 : 6;
        WindowChrome? chrome = WindowChrome.GetWindowChrome(this);
        // The chrome is only replaced when height or border differs, and is cloned and reassigned
        // rather than edited in place.
        if (chrome != null && (chrome.CaptionHeight != captionHeight || chrome.ResizeBorderThickness.Top != resizeBorder))
        {
            WindowChrome updated = (WindowChrome)chrome.Clone();
            updated.CaptionHeight = captionHeight;
            updated.ResizeBorderThickness = new Thickness(resizeBorder);
            WindowChrome.SetWindowChrome(this, updated);
        }
    }

    internal static Color CaptionBand(Color ground)
    {
        // Moves 3% toward black on light grounds and toward white on dark ones: ground
        // (200,200,200) becomes 194 per channel, (20,20,20) becomes 27.
        return IsLightGround(ground) ? Mix(ground, Colors.Black, 0.03) : Mix(ground, Colors.White, 0.03);
    }

    private static bool IsLightGround(Color ground)
    {
        // Weighted luminance against a midpoint of 128: pure green scores about 182 and counts as
        // light, pure blue about 18 and counts as dark.
        return 0.2126 * ground.R + 0.7152 * ground.G + 0.0722 * ground.B > 128;
    }

    private static Color Mix(Color from, Color to, double amount)
    {
        // Linear blend per channel; FromRgb returns an opaque colour.
        return Color.FromRgb(
            (byte)Math.Round(from.R + (to.R - from.R) * amount),
            (byte)Math.Round(from.G + (to.G - from.G) * amount),
            (byte)Math.Round(from.B + (to.B - from.B) * amount));
    }

    internal void SetCaptionMenuWidth(double width)
    {
        CaptionMenuColumn.Width = new GridLength(Math.Max(0, width));
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes the startup work below run once even if Loaded is raised again.
        Loaded -= OnLoaded;
        App app = (App)Application.Current;
        string? showFile = app.PendingShowFile;
        app.PendingShowFile = null;
        string licenseTitle = Licensing.LicenseManager.Instance.GetStatusTitle();
        _host.StartAtLaunch(showFile);
        ShowLog.Line("·  License: " + licenseTitle);
        SingleInstance.OnShowHandedOver(path =>
        {
            // Handover runs on the UI thread; BringForward only raises the window, and visible
            // owned windows are activated after it so they stay in front.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (path != SingleInstance.BringForward)
                {
                    _host.Open(path);
                }
                if (!IsVisible)
                {
                    Show();
                }
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
                foreach (Window owned in OwnedWindows)
                {
                    if (owned.IsVisible)
                    {
                        owned.Activate();
                    }
                }
            }));
        });
        Licensing.LicenseManager.Instance.NotifyIfDaysChanged();
        Licensing.LicenseManager.Instance.CheckLicenseIfDue();
        Licensing.LicenseManager.Instance.FetchTrialDatesIfMissing();
        UpdateCheck.RunAtStartup(this);
    }

    internal (Color, Color, Color, bool) Chrome =>
        _host.View?.Chrome ?? (AppTheme.White(0.14), AppTheme.White(0.93), AppTheme.White(0.22), false);

    internal void ShowLicenceWindow()
    {
        // Only one licence window exists at a time; a repeat call just activates it.
        if (_licenceWindow != null)
        {
            _licenceWindow.Activate();
            return;
        }
        _licenceWindow = new LicenceWindow(Licensing.LicenseManager.Instance, Chrome) { Owner = this };
        _licenceWindow.Closed += (_, _) => _licenceWindow = null;
        // ShowDialog blocks until the window closes, and the Closed handler clears the field so
        // the next call builds a new one.
        _licenceWindow.ShowDialog();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        IEditionView? view = _host.View;
        // A view that declines cancels closing; flushing happens only when closing goes ahead.
        if (view != null && !view.ConfirmClose())
        {
            e.Cancel = true;
            return;
        }
        Defaults.Flush();
        ShowLog.Flush();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the picker is visible, Escape dismisses it; with a view present, other keys go
        // nowhere, and with no view they fall through.
        if (Picker.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape)
            {
                _host.DismissPicker();
                e.Handled = true;
                return;
            }
            if (_host.View != null)
            {
                return;
            }
        }

        // During the first-launch tour, Alt or Control chords still reach the view's menu
        // shortcuts, and all other keys go to the tour and are marked handled.
        Action<KeyEventArgs>? tourKeys = FirstLaunchTour.KeyHandler;
        if (tourKeys != null)
        {
            if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) != 0)
            {
                _host.View?.HandleMenuShortcut(e);
                return;
            }
            tourKeys(e);
            e.Handled = true;
            return;
        }

        IEditionView? view = _host.View;
        if (view != null)
        {
            view.HandlePreviewKeyDown(e);
            return;
        }

        // Only plain Control counts, so Ctrl+Shift+O does nothing here.
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }
        if (e.Key == Key.O)
        {
            _host.OpenShow();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Q)
        {
            Close();
            e.Handled = true;
        }
    }

    internal void ShowEdition(IEditionView view)
    {
        EmptyState.Visibility = Visibility.Collapsed;
        EditionContent.Content = view.Element;
        DependencyPropertyDescriptor minWidth =
            DependencyPropertyDescriptor.FromProperty(FrameworkElement.MinWidthProperty, typeof(FrameworkElement));
        // The old element's handler is removed first, so a replaced view no longer triggers
        // resizing.
        if (_minWidthWatched != null)
        {
            minWidth.RemoveValueChanged(_minWidthWatched, OnViewMinWidth);
        }
        _minWidthWatched = view.Element;
        minWidth.AddValueChanged(view.Element, OnViewMinWidth);
        HidePicker();
        // Deferred to Loaded priority so the new content has been laid out before sizes are read.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(SettleMinimumSize));
    }

    internal void ClearEdition()
    {
        EditionContent.Content = null;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(SettleMinimumSize));
    }

    private void OnViewMinWidth(object? sender, EventArgs e)
    {
        SettleMinimumSize();
    }

    private void SettleMinimumSize()
    {
        // Before the first layout these sizes are zero and the frame could not be measured, so
        // nothing is changed.
        if (ActualWidth <= 0 || ActualHeight <= 0 || Root.ActualWidth <= 0 || Root.ActualHeight <= 0)
        {
            return;
        }
        // Example: a window of 800×600 over a Root of 786×586 gives a 14 frame, so with pairing
        // off MinWidth is 574 and, with a 30-high menu, MinHeight is 244.
        double frameWidth = Math.Max(0, ActualWidth - Root.ActualWidth);
        double frameHeight = Math.Max(0, ActualHeight - Root.ActualHeight);
        IEditionView? view = _host.View;
        double menuHeight = view != null ? view.MenuBarHeight : EmptyMenu.ActualHeight;
        menuHeight = Math.Max(menuHeight, Caption.Visibility == Visibility.Visible ? Caption.ActualHeight : 0);
        double contentMinWidth = Pairing.Shared.Enabled ? 680 : ContentMinWidth;
        if (EditionContent.Content is FrameworkElement content && content.MinWidth > contentMinWidth)
        {
            contentMinWidth = content.MinWidth;
        }
        MinWidth = contentMinWidth + frameWidth;
        MinHeight = ContentMinHeight + frameHeight + menuHeight;
    }

    internal void ShowPicker(bool canDismiss)
    {
        Picker.CanDismiss = canDismiss;
        IEditionView? view = _host.View;
        if (view != null)
        {
            // With a view, the picker takes its colours and sits below its menu bar; without one
            // it keeps its paint and sits below the empty menu.
            var (ground, ink, line, _) = view.Chrome;
            Picker.Paint(ground, ink, line);
            Picker.Margin = new Thickness(0, view.MenuBarHeight, 0, 0);
        }
        else
        {
            Picker.Margin = new Thickness(0, EmptyMenu.ActualHeight, 0, 0);
        }
        Picker.Visibility = Visibility.Visible;
        Picker.Focus();
    }

    internal void HidePicker()
    {
        Picker.Visibility = Visibility.Collapsed;
    }

    public void ReportError(string message)
    {
        IEditionView? view = _host.View;
        if (view != null)
        {
            view.ReportError(message);
            return;
        }
        MessageBox.Show(this, message, "VelteVo", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
