/*
 * Builds two read-only windows, the tutorial and the About box, on one private constructor. That
 * constructor stacks a heading row with a Close button, a hairline rule and the page. The two
 * factory methods build the page and choose the size. Tutorial also passes a key prefix, which
 * makes its window resizable and lets it reopen at the size it was last left.
 */
using Licensing;
using VelteVo.Reaper.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace VelteVo.Reaper.Views
{
    public sealed class InfoWindow : Window
    {
        /// <summary>
        /// This is the padding around the heading row and around non-tutorial pages, reused as
        /// spacing inside About.
        /// </summary>
        private const double Pad = 16;

        /// <summary>
        /// Tutorial hands this public plain text to TutorialPage. Sections are separated by a blank
        /// line and each begins with an upper-case title line; bullet lines start with "•".
        /// </summary>
        public const string TutorialText =
            "OVERVIEW\n" +
            "VelteVo runs a live Show from a Setlist. Each Song points to a Marker or a Region in your REAPER project; VelteVo enables you to manage and export your Setlist and run your Show without having to touch REAPER on stage.\n" +
            "More tutorials: showcontrol.example/tutorials\n" +
            "\n" +
            "SETUP\n" +
            "• REAPER must be running, with a Marker at the start of every Song or a Region across it.\n" +
            "• Publisher Script: VelteVo controls REAPER through a small script that runs inside REAPER and through REAPER’s OSC control surface. Open Options (cog wheel) ▸ Setup ▸ Connect to REAPER: it installs the script, starts it with REAPER and adds the OSC surface. Restart REAPER once afterwards, then verify the connection there.\n" +
            "• VelteVo recognizes REAPER by the name of its program file, reaper.exe.\n" +
            "\n" +
            "WORKFLOW FOR REAPER\n" +
            "• Import the Markers and Regions of your project, or add Songs to your Setlist manually.\n" +
            "• Imported Markers pair up in order, a Song’s start and then its end; a Region is a Song with its own start and end, so its duration is known.\n" +
            "• Moved or deleted Markers and Regions are picked up automatically. Run a Scan after adding new ones.\n" +
            "\n" +
            "SHOW MODE\n" +
            "The SHOW key is at the top left. Click it and SHOW Mode is on: the toolbar clears to its lamps and a × appears in its place when the pointer is on the bar. Click it to exit SHOW Mode.\n" +
            "• SHOW Mode on: performance. Songs switched off are hidden and editing is locked. Stop advances to the next Song, double-clicking a row plays or stops it, and every row except the one playing dims.\n" +
            "• SHOW Mode off: build and check the Setlist — add, reorder, skip and edit freely. Stop keeps the same Song selected, and double-clicking a row opens the Song Editor.\n" +
            "\n" +
            "SONG EDITOR\n" +
            "• Song Name and Tag. A Tag is a short label — a count-in, a key, a reminder — shown beside the title.\n" +
            "• Start: the Marker or Region in REAPER’s project the Song starts on. Autoplay starts the Song automatically once the previous Song stops.\n" +
            "• End and Song Duration: a Region’s end, or an End Marker, measures the duration. Song duration can also be set manually; Stop at Song End stops playback once the duration has elapsed.\n" +
            "• Cue and Note are free text with their own colors and alignment — the stage-facing content.\n" +
            "\n" +
            "LOOPS\n" +
            "A Song can carry any number of Loops: sections of the project that repeat until released.\n" +
            "• Play / Stop releases the Loop.\n" +
            "• While the playhead is inside a Loop, the row shows LOOPING in place of the Song title.\n" +
            "• Loops are played in project order, whatever order they were added in, and Stop at Song End waits for them.\n" +
            "• When Queuing from a running Loop to another Song, first press of Play / Stop queues the next Song after the current Loop is finished; pressing Play / Stop another time transitions immediately.\n" +
            "\n" +
            "APPEARANCE\n" +
            "• When SHOW Mode is off, drag a column heading sideways to reorder, and drag the divider between two columns to resize them. Time, Cue and Note can be hidden in Options ▸ Appearance.\n" +
            "• Appearance settings are saved with the Show, so each Show reopens as you left it. Reset to Defaults restores the appearance only; Options ▸ Setup ▸ Reset All to Defaults also clears the Hotkeys and MIDI Triggers.\n" +
            "• The timer bar can be moved to the top of the Setlist by dragging.\n" +
            "\n" +
            "SHOW MARKERS & REGIONS\n" +
            "Show Markers & Regions, the key beside Scan, switches the Setlist to Song, Start and End. Show Notes switches it back. Choose each Song’s start and end from the Markers and Regions REAPER reported. Click A or S on a row to switch Autoplay or Stop at Song End. Not available in SHOW Mode.\n" +
            "\n" +
            "SHOW TIMER\n" +
            "The stopwatch in the toolbar adds a timing bar beside the Setlist: Runtime (the whole Show), Playing, Break and Remaining (Setlist playing time counting down). It runs while SHOW Mode is on. When SHOW Mode is off, click a counter to show or hide it, drag sideways to reorder, drag up or down to move the bar to the other side of the Setlist, right-click to color it, and drag the bar’s inner edge to resize it. The clock button beside the stopwatch, or its Hotkey in SHOW Mode, resets it. Right-click the timer bar and choose Schedule Show Start… to enter a time: Runtime counts down to it and the first Song starts playing at that moment. Reset Show Timer cancels it.\n" +
            "\n" +
            "REDUNDANT PLAYBACK\n" +
            "• Two computers, two linked DAWs, one Show. Linking the DAWs is explained on our website.\n" +
            "• Enable Redundant Playback in VelteVo on both computers, then Pair on the one that leads, or Pair and Sync to send its Show across.\n" +
            "• The other follows and its keys do nothing; SWITCH makes it the lead.\n" +
            "\n" +
            "HELP AND FEEDBACK\n" +
            "To report a bug, contact us at info@showcontrol.example and include a copy of the log file (Options ▸ Setup ▸ Show Log in Explorer). It records the versions of VelteVo, Windows and REAPER and a structured log of recent activity that helps us find and fix the issue. None of your Notes, Cues or Song names are included in the log file.";

        /// <summary>
        /// The width defaults to 540. When remembered is given, it is the key prefix under which
        /// the window's size is stored, and it also makes the window resizable.
        /// </summary>
        private InfoWindow(AppSettings settings, string title, string heading,
                           FrameworkElement page, double height, double width = 540,
                           string? remembered = null)
        {
            Title = title;
            SheetChrome.Dress(this, settings, width, height);
            if (remembered is not null)
            {
                ResizeMode = ResizeMode.CanResize;
                // The minimum size applies only to remembered windows, and a stored size below it
                // is not used.
                MinWidth = 600; MinHeight = 400;
                // Keys are the prefix plus a suffix, e.g. "veltevo.tutorial.size.v1.width".
                double w = Defaults.Double(remembered + ".width", width);
                double h = Defaults.Double(remembered + ".height", height);
                // Each dimension is checked on its own. For example, a stored width of 500 is
                // below MinWidth 600, so the tutorial keeps its 720 while a valid stored height
                // still applies.
                if (w >= MinWidth) Width = w;
                if (h >= MinHeight) Height = h;
                SizeChanged += (_, _) =>
                {
                    // Size changes made before the window is loaded are not saved, so only sizes
                    // reached after the window has opened are written.
                    if (!IsLoaded) return;
                    // Both dimensions are written on every change, including each step of a drag,
                    // so the next open uses the last size shown.
                    Defaults.Set(remembered + ".width", ActualWidth);
                    Defaults.Set(remembered + ".height", ActualHeight);
                };
            }
            var close = MacKit.SheetButton("Close");
            close.VerticalAlignment              = VerticalAlignment.Center;
            // Close is both default and cancel, so Enter and Esc close the window.
            close.IsDefault = true; close.IsCancel = true;
            close.Click += (_, _) => Close();
            // Space closes the window too, except when a button or text box has focus; there Space
            // must still press the button or type a space.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Space
                && Keyboard.FocusedElement is not (ButtonBase or TextBoxBase)) { Close(); e.Handled = true; } };

            var headingText = SheetChrome.Heading(heading);
            headingText.Margin = new Thickness(0, 0, 12, 0);
            headingText.VerticalAlignment = VerticalAlignment.Center;
            // Close is added first and docked right, so the heading, added last, fills the rest of
            // the row, because a DockPanel places children in the order they are added.
            var head = new DockPanel { Margin = new Thickness(Pad) };
            DockPanel.SetDock(close, Dock.Right);
            head.Children.Add(close);
            head.Children.Add(headingText);

            // A TutorialPage is placed as it is, with no margin and no outer ScrollViewer. Any
            // other page is padded and scrolls vertically, and horizontal scrolling is off so
            // wrapping text wraps to the window width.
            if (page is not TutorialPage) page.Margin = new Thickness(Pad);
            FrameworkElement body = page is TutorialPage ? page
                : new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                     HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                     Content = page };

            // The heading and the rule dock to the top in that order, and the body, added last,
            // fills the remaining height.
            var stack = new DockPanel();
            var rule = Rule(settings);
            DockPanel.SetDock(head, Dock.Top);
            DockPanel.SetDock(rule, Dock.Top);
            stack.Children.Add(head);
            stack.Children.Add(rule);
            stack.Children.Add(body);

            Content = SheetChrome.Frame(stack, settings, false, 10, false);
        }

        /// <summary>
        /// This one-unit hairline in the settings' hairline colour is used under the heading and
        /// again inside About.
        /// </summary>
        private static Border Rule(AppSettings settings)
            => new() { Height = 1, Background = new SolidColorBrush(SheetChrome.Hairline(settings)) };

        /// <summary>
        /// The tutorial page gets the text, two ink colours, the UI font, a divider brush chosen by
        /// whether the background is light, and a ground colour. The window opens at 720 × 560
        /// unless a remembered size replaces that.
        /// </summary>
        public static InfoWindow Tutorial(AppSettings settings)
        {
            var page = new TutorialPage(TutorialText, settings.TextColor,
                settings.Background.LampInk(), RowMetrics.UiFont,
                new SolidColorBrush(RowMetrics.DividerColor(settings.Background.IsLight())),
                SheetChrome.Ground(settings, false));
            return new InfoWindow(settings, "How to Use VelteVo for REAPER",
                                  "How to Use VelteVo for REAPER", page,
                                  height: 560, width: 720, remembered: "veltevo.tutorial.size.v1");
        }

        public static InfoWindow About(AppSettings settings)
        {
            var stack = new DockPanel { Margin = new Thickness(0, 0, 0, Pad) };
            // The icon is optional; when AppIcon.Image gives nothing, the text column starts at
            // the left edge.
            if (AppIcon.Image() is { } icon)
            {
                var img = new Image { Source = icon, Width = 72, Height = 72,
                    Margin = new Thickness(0, 0, Pad, 0), VerticalAlignment = VerticalAlignment.Top };
                // High-quality scaling smooths the icon when its source is drawn at 72 × 72.
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                DockPanel.SetDock(img, Dock.Left);
                stack.Children.Add(img);
            }
            var panel = new StackPanel();
            var name = MacKit.Prose("VelteVo", settings, 26);
            name.FontWeight = FontWeights.SemiBold;
            name.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(name);
            var line = MacKit.Prose("DAW setlist editor and controller.", settings, 14);
            line.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(line);
            // The licence status is read each time About is built, so a newly opened About shows
            // the current state.
            foreach (var s in new[] { AboutText.ReleaseLine, "© 2026 VelteVo. All rights reserved.", LicenseManager.Instance.GetStatusMessage() })
            {
                var t = MacKit.Prose(s, settings, 12, 0.6);
                t.Margin = new Thickness(0, 0, 0, 4);
                panel.Children.Add(t);
            }
            // Each link is a single inline in its own TextBlock, which carries the font, size,
            // margin and dimming.
            foreach (var l in new[] { "showcontrol.example", "info@showcontrol.example" })
            {
                var t = new TextBlock { FontFamily = RowMetrics.UiFont, FontSize = 12, Opacity = 0.6,
                    Margin = new Thickness(0, 0, 0, 4) };
                t.Inlines.Add(TutorialPage.Link(l, settings.TextColor));
                panel.Children.Add(t);
            }
            var check = MacKit.SheetButton("Check for Updates");
            check.HorizontalAlignment = HorizontalAlignment.Left;
            check.Margin = new Thickness(0, 4, 0, 0);
            check.Click += (_, _) =>
            {
                // The update check is given the application's main window rather than this one,
                // and nothing happens when there is no main window.
                if (Application.Current.MainWindow is { } owner)
                    UpdateCheck.CheckFromAbout(owner);
            };
            panel.Children.Add(check);
            stack.Children.Add(panel);
            // The header block, the rule and the credits stack vertically, and long credits scroll
            // inside the constructor's ScrollViewer.
            var bottom = new StackPanel();
            bottom.Children.Add(stack);
            var rule = Rule(settings);
            rule.Margin = new Thickness(0, 0, 0, Pad);
            bottom.Children.Add(rule);
            bottom.Children.Add(MacKit.Prose(
                "Jalmetec and Jalmetec Live are trademarks of Jalmetec AG. REAPER is a trademark of Cockos Incorporated. Windows is a trademark of Microsoft Corporation.\n\nVelteVo is an independent app, not endorsed by Jalmetec AG or Cockos Incorporated.\n\nICONS\nSome icons are from Fluent UI System Icons — Copyright (c) Microsoft Corporation, licensed under the MIT License.\n\nFONT\nThe font is Inter — Copyright (c) 2016 The Inter Project Authors, licensed under the SIL Open Font License 1.1.\n\nThank You for using VelteVo!",
                settings, 14));
            // About passes no remembered prefix, so it opens at 540 × 560 each time and its size
            // is never stored.
            return new InfoWindow(settings, "About VelteVo", "About VelteVo", bottom, height: 560);
        }
    }
}
