/*
 * Shows a first-run sheet with a heading, a lead sentence, two numbered steps, a divider and a
 * bottom row holding a suppress checkbox and a Done button. The checkbox state is copied into
 * Suppressed only when the window closes through Done or Space, so a caller should read Suppressed
 * after the window has closed. Closing it any other way leaves Suppressed false.
 */
using VelteVo.Reaper.Core;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace VelteVo.Reaper.Views
{
    /// A first-run guide. It lists the two steps needed before the app can control REAPER and
    /// offers a Done button and an option to stop showing the guide.
    public sealed class StartupGuideWindow : Window
    {
        /// <summary>
        /// Set only by the Done click or the Space handler, each of which reads the checkbox just
        /// before closing.
        /// </summary>
        public bool Suppressed { get; private set; }

        public StartupGuideWindow(AppSettings settings)
        {
            Title = "VelteVo";
            SheetChrome.Dress(this, settings, 470);

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(SheetChrome.Heading("Before You Start"));
            panel.Children.Add(MacKit.Prose(
                "Two steps are needed before VelteVo can control REAPER:", settings));
            panel.Children.Add(Step(settings,
                "1. The Publisher Script", "VelteVo controls REAPER through its OSC control surface and a small script that runs inside REAPER. The next window installs both and verifies the connection; reopen it any time from Options ▸ Setup ▸ Connect to REAPER."));
            panel.Children.Add(Step(settings,
                "2. Markers and Regions Mark Your Songs",
                "Each Song in the Setlist points to a Marker or a Region in REAPER’s project. Place a Marker at the start of every Song, or a Region across it."));

            panel.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(0, 16, 0, 16),
                Background = new SolidColorBrush(
                    RowMetrics.DividerColor(settings.Background.IsLight())),
            });

            // The suppress box goes on the left and Done goes on the right.
            var bottom = new DockPanel { LastChildFill = false };
            // Its state is read only at the moment of closing, not on each toggle.
            var suppress = new CheckBox
            {
                Content = "Don’t Show This Message Again",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(settings.TextColor),
                FontFamily = RowMetrics.UiFont,
                FontSize = 13,
            };
            // The DockPanel's LastChildFill is false, so Done keeps its own width at the right
            // edge instead of stretching over the space between the two controls.
            DockPanel.SetDock(suppress, Dock.Left);
            bottom.Children.Add(suppress);

            // IsDefault and IsCancel make both Enter and Escape click this button, so either key
            // also records the checkbox state and closes.
            var done = new Button
            {
                Content = "Done",
                MinWidth = 78,
                Height = 24,
                IsDefault = true,
                IsCancel = true,
                FontFamily = RowMetrics.UiFont,
                FontSize = 13,
                Style = (Style)Application.Current.Resources["SheetButton"],
            };
            // Suppressed is set before Close so that code running once the window has closed sees
            // the final value.
            done.Click += (_, _) => { Suppressed = suppress.IsChecked == true; Close(); };
            DockPanel.SetDock(done, Dock.Right);
            bottom.Children.Add(done);

            // Space also means Done, unless a button has the focus.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Space) return;
                // CheckBox is a ButtonBase too, so Space on the focused checkbox toggles it
                // instead of closing the window.
                if (Keyboard.FocusedElement is ButtonBase) return;   // that button's own verb
                Suppressed = suppress.IsChecked == true;
                Close();
                // Handled stops the Space from also reaching the focused element.
                e.Handled = true;
            };

            panel.Children.Add(bottom);
            Content = SheetChrome.Frame(panel, settings);
        }

        /// <summary>
        /// Builds one step as a semibold heading in a wrapping TextBox with the SheetProse style,
        /// then the body from MacKit.Prose. The 16-unit top margin separates it from whatever comes
        /// before.
        /// </summary>
        private static FrameworkElement Step(AppSettings settings, string name, string body)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            stack.Children.Add(new TextBox
            {
                Style = (Style)Application.Current.Resources["SheetProse"],
                Text = name, FontFamily = RowMetrics.UiFont, FontSize = 13, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4), Foreground = new SolidColorBrush(settings.TextColor),
            });
            stack.Children.Add(MacKit.Prose(body, settings));
            return stack;
        }
    }
}
