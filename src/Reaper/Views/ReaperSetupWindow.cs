/*
 * Installs REAPER's side of the link through ReaperInstaller and shows its state: the script
 * files, the veltevo OSC surface, and whether REAPER, the script and OSC answer. A one-second
 * DispatcherTimer runs Refresh from Loaded until Closed. Refresh re-reads the installer,
 * ReaperLink and ReaperSync, then calls ShowStatus to choose the single status line. Each button
 * and link made by Action or Link runs its handler and then Refresh, so a click shows at once
 * instead of on the next tick. Verify stores its answer in _verdict, which outranks the live
 * status until ReaperSync.SyncWorking changes from the value it had when that answer arrived.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Views;

/// <summary>
/// Connect to REAPER: installs the Publisher Script, the line that starts it with REAPER and the
/// veltevo OSC control surface (all through <see cref="ReaperInstaller"/>), shows whether REAPER
/// runs, which script answers and whether its OSC arrives, and verifies the connection on request.
/// </summary>
public sealed class ReaperSetupWindow : Window
{
    readonly SongStore _store;
    readonly AppSettings _settings;
    readonly ReaperSync _sync;
    /// <summary>
    /// _parts holds three tick lines, one each for the script file, the startup hook and the OSC
    /// surface in reaper.ini; _status is the footer's one status line.
    /// </summary>
    readonly TextBox _folderLabel, _parts, _surfaceState, _status, _installMessage;
    readonly RichTextBox _scriptState;
    /// <summary>
    /// These are created by Build and InstallContent, which the constructor calls before Loaded can
    /// start the poll, so Refresh never meets them unset.
    /// </summary>
    Button _install = null!, _useDefault = null!, _verify = null!;
    /// <summary>Set by a failed install and cleared by a good one or a folder change; it draws the message red.</summary>
    bool _installFailed;
    /// <summary>The last verification's answer, shown until the link changes state.</summary>
    (string Text, Color Ink)? _verdict;
    /// <summary>
    /// SyncWorking as it stood when the last verification finished; Refresh drops _verdict once
    /// SyncWorking no longer equals this.
    /// </summary>
    bool _verifiedWith;
    readonly CheckBox _suppress = new() { Content = "Don’t Show This Message Again" };
    /// <summary>
    /// The timer ticks on the dispatcher thread, so Refresh can set controls directly without
    /// marshalling.
    /// </summary>
    readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };

    public ReaperSetupWindow(SongStore store, AppSettings settings, ReaperSync sync)
    {
        _store = store;
        _settings = settings;
        _sync = sync;
        _folderLabel = MacKit.Prose("", settings, 11, 0.65);
        _parts = MacKit.Prose("", settings, 11, 0.65);
        _surfaceState = MacKit.Prose("", settings, 13, 0.55);
        _status = MacKit.Prose("", settings, 13, 1);
        _installMessage = MacKit.Prose("", settings, 11, 1);
        // Step 1's explanation is a RichTextBox rather than plain prose so that SetRuns can set
        // words such as Reinstall in semibold.
        _scriptState = RichProse(13, Dim(0.55));

        Title = "Connect to REAPER";
        SheetChrome.Dress(this, settings, 620, cornerRadius: 10);
        // Build runs here, before the window loads, so _install, _useDefault and _verify exist
        // before the first Refresh.
        Content = SheetChrome.Frame(Build(), settings, cornerRadius: 10);
        // The box starts from the stored choice and is written back on close, so the last state wins.
        _suppress.IsChecked = _store.LinkSetupSuppressed;
        _suppress.Foreground = new SolidColorBrush(settings.TextColor);

        _poll.Tick += (_, _) => Refresh();
        // Refreshing once at load fills the labels at once; otherwise they stay empty for the
        // first second, until the poll first ticks.
        Loaded += (_, _) => { _poll.Start(); Refresh(); };
        Closed += (_, _) =>
        {
            _poll.Stop();
            // The choice is stored only on close, however the window closes, so toggling the box
            // while the window is open changes nothing yet.
            _store.LinkSetupSuppressed = _suppress.IsChecked == true;
        };
    }

    /// <summary>
    /// The text colour at the given opacity is passed with the sheet's ground colour to
    /// RowMetrics.Solid, so each dim shade follows the current theme.
    /// </summary>
    Color Dim(double opacity) => RowMetrics.Solid(_settings.TextColor.WithOpacity(opacity), SheetChrome.Ground(_settings));

    FrameworkElement Build()
    {
        var root = new DockPanel();
        var heading = SheetChrome.Heading("Connect to REAPER");
        heading.Margin = new Thickness(16);
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        var top = Hairline();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // The footer docks before the body, so the body takes what is left and scrolls.
        var bar = new StackPanel { Margin = new Thickness(16) };
        _suppress.ToolTip = "Stops this window from opening automatically. Reopen it any time from Options ▸ Setup ▸ Connect to REAPER.";
        bar.Children.Add(_suppress);
        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = MacKit.SheetButton("Close");
        close.IsDefault = true;
        // The button is both default and cancel, so Enter and Escape each close the window.
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);
        _verify = Action("Verify Connection", Verify);
        _verify.ToolTip = "Waits for the Publisher Script’s heartbeat, then asks REAPER for OSC and listens for it.";
        DockPanel.SetDock(_verify, Dock.Right);
        row.Children.Add(_verify);
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.Margin = new Thickness(0, 0, 12, 0);
        row.Children.Add(_status);
        bar.Children.Add(row);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        var bottom = Hairline();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var body = new StackPanel { Margin = new Thickness(16) };
        // The scroll viewer is the last child and is not docked, so the DockPanel fills the
        // remaining space with it; horizontal scrolling is off so the prose wraps to the window's
        // width.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = body,
        });
        var intro = MacKit.Prose(
            "VelteVo controls REAPER through a Publisher Script that runs inside REAPER, and follows the playhead through REAPER’s OSC control surface. Once connected, VelteVo can start and stop the transport, jump to any Marker or Region and follow the playhead.",
            _settings, 14);
        intro.Margin = new Thickness(0, 0, 0, 18);
        body.Children.Add(intro);
        // Only step 1 carries extra controls; steps 2 and 3 show their explanation alone.
        body.Children.Add(Step(1, "Install the Publisher Script", _scriptState, InstallContent()));
        body.Children.Add(Step(2, "The OSC Control Surface", _surfaceState));
        var restart = Step(3, "Restart REAPER", RichProse(13, Dim(0.55),
            ("REAPER reads its control surfaces and starts the script only when it starts. Afterwards click ", false),
            ("Verify Connection", true), (".", false)));
        // The last step drops the 14-pixel bottom margin Step gives every row, so the body's own
        // padding is the only space left below it.
        restart.Margin = new Thickness(0);
        body.Children.Add(restart);
        return root;
    }

    /// <summary>Step 1’s buttons, the resource folder and what of VelteVo’s part is in it.</summary>
    FrameworkElement InstallContent()
    {
        var panel = new StackPanel();
        var buttons = new WrapPanel();
        _install = Action("Install", Install);
        buttons.Children.Add(_install);
        buttons.Children.Add(Action("Choose Folder…", ChooseFolder));
        // Passing null clears the chosen folder, so ReaperInstaller falls back to its default;
        // Refresh then hides this button.
        _useDefault = Action("Use Default", () => FolderChanged(null));
        buttons.Children.Add(_useDefault);
        panel.Children.Add(buttons);
        _installMessage.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(_installMessage);
        _folderLabel.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(_folderLabel);
        _parts.Margin = new Thickness(0, 3, 0, 0);
        panel.Children.Add(_parts);
        var explorer = Link("Show in Explorer", () =>
        {
            // Explorer opens only for a folder that exists; the path is quoted so a folder name
            // with spaces stays one argument.
            if (Directory.Exists(ReaperInstaller.ResourceFolder))
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{ReaperInstaller.ResourceFolder}\"") { UseShellExecute = true });
        });
        explorer.Margin = new Thickness(0, 6, 0, 0);
        explorer.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(explorer);
        return panel;
    }

    /// <summary>A numbered step: an accent badge, a title and an indented explanation.</summary>
    FrameworkElement Step(int number, string title, FrameworkElement detail, FrameworkElement? content = null)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        // The 34-pixel first column holds the 22-pixel badge left-aligned, leaving a 12-pixel gap
        // before the title and text.
        row.ColumnDefinitions.Add(new() { Width = new GridLength(34) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var digit = new TextBlock
        {
            Text = number.ToString(), FontFamily = RowMetrics.UiFont, FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        RowMetrics.CentreCaps(digit);
        var badge = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Child = digit,
        };
        badge.SetResourceReference(Border.BackgroundProperty, "ChromeAccent");
        var text = new StackPanel();
        var caption = MacKit.Prose(title, _settings, 13);
        caption.FontWeight = FontWeights.SemiBold;
        caption.Margin = new Thickness(0, 0, 0, 3);
        text.Children.Add(caption);
        text.Children.Add(detail);
        // Extra content gets a fixed 4-pixel top margin, replacing any margin it already had.
        if (content is not null) { content.Margin = new Thickness(0, 4, 0, 0); text.Children.Add(content); }
        Grid.SetColumn(text, 1);
        row.Children.Add(badge);
        row.Children.Add(text);
        return row;
    }

    /// <summary>Read-only prose with semibold runs for menu paths, without a field border.</summary>
    static RichTextBox RichProse(double size, Color ink, params (string Text, bool Bold)[] runs)
    {
        var box = new RichTextBox
        {
            IsReadOnly = true, IsReadOnlyCaretVisible = false, IsTabStop = false,
            BorderThickness = new Thickness(0), Padding = new Thickness(0), Background = Brushes.Transparent,
            FontFamily = RowMetrics.UiFont, FontSize = size, Foreground = new SolidColorBrush(ink),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        box.SetResourceReference(TextBoxBase.SelectionBrushProperty, "ChromeAccent");
        // A FlowDocument adds page padding by default; zeroing it lines this text up with the
        // plain prose boxes around it.
        box.Document.PagePadding = new Thickness(0);
        SetRuns(box, runs);
        return box;
    }

    /// <summary>Replaces the box’s text only when it changed, so the once-a-second poll keeps a selection.</summary>
    static void SetRuns(RichTextBox box, params (string Text, bool Bold)[] runs)
    {
        // The key joins only the texts, so ("Click ", "Reinstall", ".") gives "Click Reinstall.";
        // a call with the same words keeps the present document, and with it any selection.
        var key = string.Concat(runs.Select(r => r.Text));
        if (box.Tag is string was && was == key) return;
        box.Tag = key;
        var paragraph = new System.Windows.Documents.Paragraph { Margin = new Thickness(0) };
        foreach (var (text, bold) in runs)
        {
            // Empty texts add no run, though they still count toward the key above.
            if (text.Length == 0) continue;
            var run = new System.Windows.Documents.Run(text);
            if (bold) run.FontWeight = FontWeights.SemiBold;
            paragraph.Inlines.Add(run);
        }
        box.Document.Blocks.Clear();
        box.Document.Blocks.Add(paragraph);
    }

    Border Hairline() => new()
    {
        Height = 1, Background = new SolidColorBrush(RowMetrics.DividerColor(_settings.IsLightBackground)),
    };

    Button Action(string label, Action onClick)
    {
        var button = MacKit.SheetButton(label);
        button.Margin = new Thickness(0, 0, 8, 0);
        // Verify is async void, so onClick returns at its first await and Refresh runs while
        // verification is still pending; _verify is disabled by then, so Refresh keeps the
        // "Verifying…" verdict.
        button.Click += (_, _) => { onClick(); Refresh(); };
        return button;
    }

    TextBlock Link(string label, Action onClick)
    {
        var link = new TextBlock
        {
            Text = label, FontFamily = RowMetrics.UiFont, FontSize = 13, Cursor = Cursors.Hand,
        };
        link.SetResourceReference(TextBlock.ForegroundProperty, "ChromeAccent");
        PressRelease.OnClick(link, (_, _) => { onClick(); Refresh(); });
        return link;
    }

    // ---- Actions -----------------------------------------------------

    void Install()
    {
        try
        {
            // Both are read before installing, so the message describes REAPER as it was:
            // surfaceAdded is true when no veltevo surface was configured beforehand.
            var running = ReaperPresence.CheckNow();
            var surfaceAdded = ReaperLink.ConfiguredSurface() is null;
            ReaperInstaller.Install();
            // A successful install clears any earlier failure, so the next Refresh draws the
            // message dim instead of red.
            _installFailed = false;
            // A running REAPER writes its own reaper.ini back when it quits, which would drop a
            // surface added now.
            _installMessage.Text = !running ? "Installed. Start REAPER to run the script."
                : surfaceAdded ? "Installed, but REAPER was running: quit REAPER, click Reinstall so the OSC surface stays, then start REAPER."
                : "Installed. Restart REAPER to start the script.";
            ShowLog.Line("·  REAPER: Publisher Script installed");
        }
        catch (ReaperInstaller.InstallException e)
        {
            // Only InstallException is caught here; its message is shown, and the flag makes
            // Refresh draw it red.
            _installFailed = true;
            _installMessage.Text = e.Message;
        }
    }

    /// <summary>A portable REAPER keeps its resource folder beside the program, so it can be chosen.</summary>
    void ChooseFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose REAPER’s resource folder (the one holding reaper.ini).",
            InitialDirectory = Directory.Exists(ReaperInstaller.ResourceFolder) ? ReaperInstaller.ResourceFolder : "",
        };
        // Cancelling the dialog leaves the folder and the install message as they were.
        if (dialog.ShowDialog(this) != true) return;
        FolderChanged(dialog.FolderName);
    }

    void FolderChanged(string? folder)
    {
        ReaperInstaller.ChosenResourceFolder = folder;
        // The earlier install result was about the other folder.
        _installMessage.Text = string.Empty;
        _installFailed = false;
    }

    async void Verify()
    {
        // Disabling the button stops a second verification from overlapping this one, and Refresh
        // clears a verdict only while the button is enabled.
        _verify.IsEnabled = false;
        _verdict = ("Verifying…", _settings.TextColor);
        ShowStatus();
        var light = _settings.IsLightBackground;
        // The await resumes on the WPF dispatcher, so the fields and controls below are set on the
        // UI thread.
        var verdict = await _store.VerifyLinkAsync();
        // Any verdict other than Ok or NoOsc falls to the last arm: if REAPER is running, the
        // script is blamed in red; if it is not, the note is in the plain text colour.
        _verdict = verdict switch
        {
            SongStore.LinkVerdict.Ok => ("Verified: the Publisher Script answers and REAPER’s OSC arrives.", AppTheme.Green(light)),
            SongStore.LinkVerdict.NoOsc => ("The script answers, but no OSC arrives from REAPER. Check step 2, then restart REAPER.", AppTheme.Red(light)),
            _ => ReaperPresence.CheckNow()
                ? ("No answer from the Publisher Script. Check step 1, then restart REAPER.", AppTheme.Red(light))
                : ("REAPER isn’t running. Start it, then verify again.", _settings.TextColor),
        };
        // The log records the verdict's enum name, not the sentence shown.
        ShowLog.Line($"·  REAPER: connection verified — {verdict}");
        // This records whether sync was working when the verdict was given, so a later change of
        // link state clears the verdict.
        _verifiedWith = _sync.SyncWorking;
        _verify.IsEnabled = true;
        ShowStatus();
    }

    void Refresh()
    {
        var light = _settings.IsLightBackground;
        // A missing folder is still named, with "(not found)" appended, e.g. a chosen folder that
        // was later deleted.
        _folderLabel.Text = "REAPER resource folder: " + ReaperInstaller.ResourceFolder
            + (Directory.Exists(ReaperInstaller.ResourceFolder) ? "" : "  (not found)");
        // Use Default appears only while a folder other than the default is chosen.
        _useDefault.Visibility = ReaperInstaller.ChosenResourceFolder is null ? Visibility.Collapsed : Visibility.Visible;
        // Named as the messages below name it, once the script is in the chosen folder.
        _install.Content = ReaperInstaller.IsInstalled ? "Reinstall" : "Install";
        var surface = ReaperLink.ConfiguredSurface();
        // For example, a script that is copied but not hooked, with no surface, reads "✓ script",
        // "— startup file starts it", "— reaper.ini has the veltevo OSC surface".
        _parts.Text = string.Join("\n",
            Tick(ReaperInstaller.IsInstalled, ReaperInstaller.ScriptFile),
            Tick(ReaperInstaller.IsHooked, ReaperInstaller.StartupFile + " starts it"),
            Tick(surface is not null, ReaperInstaller.ReaperIni + " has the veltevo OSC surface"));
        _installMessage.Foreground = new SolidColorBrush(_installFailed ? AppTheme.Red(light) : Dim(0.7));
        _installMessage.Visibility = _installMessage.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The checks run in order and the first that applies wins, so a script that is both
        // outdated and not hooked is reported as outdated.
        if (!ReaperInstaller.IsInstalled)
            SetRuns(_scriptState, ("Copies the script into REAPER’s ", false), ("Scripts", true),
                (" folder, has REAPER start it at launch and adds the OSC surface.", false));
        else if (!ReaperInstaller.IsUpToDate)
            SetRuns(_scriptState, ("An older version of the Publisher Script is installed. Click ", false), ("Reinstall", true), (".", false));
        else if (!ReaperInstaller.IsHooked)
            SetRuns(_scriptState, ("The script is installed, but REAPER doesn’t start it. Click ", false), ("Reinstall", true), (".", false));
        else
            SetRuns(_scriptState, ("The Publisher Script is installed and starts with REAPER.", false));
        // The colour is recomputed on every poll, so a change of text or background colour shows
        // within a second.
        _scriptState.Foreground = new SolidColorBrush(Dim(0.55));

        // The surface line gives the surface's two ports, with the app's port as where REAPER
        // sends; without a surface it explains that REAPER must be closed while the surface is
        // added.
        _surfaceState.Text = surface is { } s
            ? $"REAPER’s OSC surface “{ReaperLink.SurfaceName}” sends to 127.0.0.1, port {s.AppPort}, and listens on port {s.ReaperPort}. In REAPER it is under Preferences ▸ Control/OSC/web."
            : "No veltevo OSC surface is set up yet; Install adds it. REAPER must be closed while it is added, or it writes its old settings back when it quits.";
        _surfaceState.Foreground = new SolidColorBrush(Dim(0.55));

        // A verification stands until the link changes under it.
        if (_verdict is not null && _verify.IsEnabled && _sync.SyncWorking != _verifiedWith) _verdict = null;
        ShowStatus();
    }

    /// <summary>
    /// A done item gets a tick and an open one a dash, each followed by two spaces so the names
    /// line up.
    /// </summary>
    static string Tick(bool done, string what) => (done ? "✓  " : "—  ") + what;

    /// <summary>REAPER’s presence, the script’s version and the link, or the last verification.</summary>
    void ShowStatus()
    {
        var light = _settings.IsLightBackground;
        // Checks run from the most basic failure upward: a stored verdict, REAPER absent, the
        // script silent, an old script, OSC silent, and only then connected or linked.
        var link = ReaperLink.Shared;
        (string Text, Color Ink) state;
        if (_verdict is { } verdict) state = verdict;
        else if (!ReaperPresence.CheckNow())
            state = ("REAPER isn’t running.", _settings.TextColor);
        else if (!_sync.IsReceiving)
            state = ("REAPER is running, but the Publisher Script isn’t answering. Check step 1 and restart REAPER.", AppTheme.Red(light));
        else if (link.RunningScriptIsCurrent == false)
            state = ($"REAPER runs an older Publisher Script ({link.ScriptVersion}). Reinstall, then restart REAPER.", AppTheme.Red(light));
        else if (_sync.OscSilent)
            state = ("The script answers, but REAPER isn’t sending OSC. Check step 2.", AppTheme.Red(light));
        else
        {
            // An empty ReaperVersion leaves plain "REAPER", and a missing ScriptVersion adds no
            // suffix, so the line can read just "Connected to REAPER".
            var reaper = string.IsNullOrEmpty(link.ReaperVersion) ? "REAPER" : "REAPER " + link.ReaperVersion;
            var script = link.ScriptVersion is { } version ? " · Publisher Script " + version : "";
            // With the script answering but SyncWorking false, the line says Linked and waiting
            // for OSC, in the text colour instead of green.
            state = (_sync.SyncWorking ? $"Connected to {reaper}{script}" : $"Linked to {reaper}{script}; waiting for OSC.",
                _sync.SyncWorking ? AppTheme.Green(light) : _settings.TextColor);
        }
        _status.Text = state.Text;
        _status.Foreground = new SolidColorBrush(state.Ink);
    }
}
