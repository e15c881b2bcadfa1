/*
 * Walks the user through connecting to Live and keeps the status current while the window is open.
 * A one-second timer calls Refresh, which rereads the installer's folders, the library choice,
 * whether Live is running and whether sync works, then rewrites the labels. Each button and link
 * runs its action and then calls Refresh at once, so the result shows before the next tick.
 * Between refreshes, _installFailed and the text of _installMessage hold the outcome of the last
 * install, and LibraryChanged clears both. The suppress checkbox is read from the store when the
 * window is built and written back when it closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// Connects VelteVo to Jalmetec Live through a Control Script that runs
/// inside Live.
/// </summary>
public sealed class LiveSetupWindow : Window
{
    readonly SongStore _store;
    readonly AppSettings _settings;
    readonly LiveSync _sync;
    /// <summary>
    /// Refresh rewrites all three boxes: _pathLabel lists each candidate script path, _libraryLabel
    /// names the folder in use, and _status holds the connection line.
    /// </summary>
    readonly TextBox _pathLabel, _libraryLabel, _status;
    /// <summary>
    /// The text of this box is swapped through SetRuns, and its Tag holds the text it last showed.
    /// </summary>
    readonly RichTextBox _scriptState;
    readonly TextBox _installMessage, _libraryWarning;
    /// <summary>
    /// Assigned in InstallContent, which runs from Build inside the constructor, so it is set
    /// before Loaded can trigger any Refresh.
    /// </summary>
    Button _useDefault = null!;
    /// <summary>
    /// Set by Install, cleared by LibraryChanged, and read by Refresh to choose red or grey for
    /// _installMessage.
    /// </summary>
    bool _installFailed;
    readonly CheckBox _suppress = new() { Content = "Don’t Show This Message Again" };
    /// <summary>
    /// Created on the UI thread, so its Tick runs on that dispatcher and Refresh can touch the
    /// controls directly.
    /// </summary>
    readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };

    public LiveSetupWindow(SongStore store, AppSettings settings, LiveSync sync)
    {
        _store = store;
        _settings = settings;
        _sync = sync;
        // These boxes are created before Build because Build and InstallContent place these same
        // instances in the layout, and Refresh later updates them.
        _pathLabel = MacKit.Prose("", settings, 11, 0.65);
        _libraryLabel = MacKit.Prose("", settings, 11, 0.65);
        _status = MacKit.Prose("", settings, 13, 1);
        _installMessage = MacKit.Prose("", settings, 11, 1);
        _libraryWarning = MacKit.Prose("", settings, 11);
        _libraryWarning.Foreground = new SolidColorBrush(AppTheme.Orange(settings.IsLightBackground));

        // Step 1’s right-hand sentence changes with the install state, so
        // it is one prose box whose runs are swapped — carrying the
        // semibold menu paths — rather than several labels to keep in step.
        _scriptState = RichProse(13,
            RowMetrics.Solid(AppTheme.WithOpacity(settings.TextColor, 0.55),
                SheetChrome.Ground(settings, false)));

        Title = "Connect to Jalmetec Live";
        SheetChrome.Dress(this, settings, width: 620, cornerRadius: 10);
        // Build runs here, not on Loaded, so every field that Refresh touches already exists when
        // the first tick or Loaded handler fires.
        Content = SheetChrome.Frame(Build(), settings, cornerRadius: 10);
        _suppress.IsChecked = _store.LinkSetupSuppressed;

        // The status line polls once a second while the window is open.
        _poll.Tick += (_, _) => Refresh();
        // The timer starts only once the window is loaded, and the immediate Refresh avoids
        // showing blank labels for the first second.
        Loaded += (_, _) => { _poll.Start(); Refresh(); };
        Closed += (_, _) =>
        {
            // Stopping the timer ends the ticks, which would otherwise keep calling Refresh after
            // the window has closed.
            _poll.Stop();
            // Written back however the window closes, whether by the Close button, Escape or the
            // title bar.
            _store.LinkSetupSuppressed = _suppress.IsChecked == true;
        };
    }

    // ====================================================================
    //  LAYOUT  —  Mac’s kit, so this reads as another sheet in the app
    // ====================================================================

    FrameworkElement Build()
    {
        // Five rows: the heading, a rule, the scrolling body (star-sized, so it takes the spare
        // height), a footer rule and the button bar.
        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var heading = SheetChrome.Heading("Connect to Jalmetec Live");
        heading.Margin = new Thickness(16);
        Grid.SetRow(heading, 0);
        root.Children.Add(heading);
        var rule = Hairline();
        Grid.SetRow(rule, 1);
        root.Children.Add(rule);

        // With horizontal scrolling disabled, the prose wraps to the window width instead of
        // widening the content.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(16) },
        };
        var body = (StackPanel)scroll.Content;
        Grid.SetRow(scroll, 2);
        root.Children.Add(scroll);

        var intro = MacKit.Prose(
            "VelteVo controls Jalmetec Live through a Control Script that runs inside Live. Once connected, VelteVo can start and stop the transport, jump to any Locator and follow the playhead.",
            _settings, 14);
        intro.Margin = new Thickness(0, 0, 0, 18);
        body.Children.Add(intro);

        // Step 1 gets _scriptState as its detail, so Refresh can change that sentence in place
        // without rebuilding the step.
        body.Children.Add(Step(1, "Install the Control Script", _scriptState, InstallContent()));
        body.Children.Add(Step(2, "Restart Jalmetec Live",
            Detail("Live loads control scripts on start.")));
        // The runs of this box are fixed. SetRuns is never called on it again, so its Tag key is
        // set only once.
        var surface = Step(3, "Choose VelteVo as a Control Surface in Live",
            RichProse(13, RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.55), SheetChrome.Ground(_settings, false)),
                ("In Live, open ", false), ("Settings ▸ Link, Tempo & MIDI", true),
                (" (", false), ("Preferences", true), (" in Live 11) and set any free ", false),
                ("Control Surface", true), (" slot to ", false), ("VelteVo", true),
                (". Leave Input and Output set to None — the Control Script doesn’t use MIDI ports.", false)));
        // This is the last step, so its usual 14-pixel bottom margin is removed to avoid extra
        // space above the footer.
        surface.Margin = new Thickness(0);
        body.Children.Add(surface);

        var footer = Hairline();
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);
        var bar = new StackPanel { Margin = new Thickness(16) };

        _suppress.ToolTip = "Stops this window from opening automatically. Reopen it any time from Options ▸ Setup ▸ Connect to Jalmetec Live.";
        bar.Children.Add(_suppress);

        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = MacKit.SheetButton("Close");
        close.VerticalAlignment = VerticalAlignment.Center;
        // The button is both default and cancel, so Enter and Escape each close the window.
        close.IsDefault = true;
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);
        _status.Margin = new Thickness(0, 0, 12, 0);
        _status.VerticalAlignment = VerticalAlignment.Center;
        // Added after the docked Close button, so the DockPanel's last-child fill gives the status
        // line the remaining width.
        row.Children.Add(_status);
        bar.Children.Add(row);
        Grid.SetRow(bar, 4);
        root.Children.Add(bar);
        return root;
    }

    /// <summary>
    /// Step 1’s buttons — its direct action first, then choosing the folder,
    /// while the detected default stays one click away.
    /// </summary>
    FrameworkElement InstallContent()
    {
        var panel = new StackPanel();
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        // The label is chosen from IsInstalled once, when the window is built.
        buttons.Children.Add(Action(
            LiveScriptInstaller.IsInstalled ? "Reinstall Script" : "Install Script",
            Install));
        buttons.Children.Add(Action("Choose Folder…", ChooseLibrary));
        // Kept in a field so Refresh can hide it while no folder choice is remembered.
        _useDefault = Action("Use Default", UseDetectedLibrary);
        buttons.Children.Add(_useDefault);
        panel.Children.Add(buttons);
        _installMessage.Margin = new Thickness(0, 4, 0, 0);
        // Starts collapsed. Refresh shows it only once it has text.
        _installMessage.Visibility = Visibility.Collapsed;
        panel.Children.Add(_installMessage);
        _pathLabel.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(_pathLabel);
        _libraryLabel.Margin = new Thickness(0, 3, 0, 0);
        panel.Children.Add(_libraryLabel);
        _libraryWarning.Margin = new Thickness(0, 4, 0, 0);
        _libraryWarning.Visibility = Visibility.Collapsed;
        panel.Children.Add(_libraryWarning);
        var finder = Link("Show in Explorer", LiveScriptInstaller.RevealInExplorer);
        finder.Margin = new Thickness(0, 6, 0, 0);
        finder.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(finder);
        return panel;
    }

    /// <summary>
    /// A numbered step: an accent badge, a title and an indented
    /// explanation.
    /// </summary>
    FrameworkElement Step(int number, string title,
        FrameworkElement? detail = null, FrameworkElement? content = null)
    {
        // A fixed 34-pixel column holds the badge, and the text takes the rest of the width.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 14) };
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
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = digit,
        };
        // A resource reference rather than a fixed brush, so the badge follows ChromeAccent
        // wherever it is resolved.
        badge.SetResourceReference(Border.BackgroundProperty, "ChromeAccent");
        Grid.SetColumn(badge, 0);
        var text = new StackPanel();
        text.Children.Add(new TextBox
        {
            Style = (Style)Application.Current.Resources["SheetProse"], Text = title,
            FontFamily = RowMetrics.UiFont, FontSize = 13, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3),
        });
        if (detail is not null) text.Children.Add(detail);
        // This overwrites any margin the caller set on the content, giving it a fixed 4-pixel gap
        // below the title and detail.
        if (content is not null) { content.Margin = new Thickness(0, 4, 0, 0); text.Children.Add(content); }
        Grid.SetColumn(text, 1);
        row.Children.Add(badge);
        row.Children.Add(text);
        return row;
    }

    TextBox Detail(string text) => MacKit.Prose(text, _settings, 13, 0.55);

    /// <summary>
    /// Read-only prose with bold runs. A plain text box can’t carry the
    /// semibold menu paths, so this is a rich box without the field border.
    /// </summary>
    static RichTextBox RichProse(double size, Color ink,
        params (string Text, bool Bold)[] runs)
    {
        // The box is read-only, borderless and transparent with no padding, so it reads like the
        // plain prose boxes around it.
        var box = new RichTextBox();
        box.IsReadOnly = true;
        box.IsReadOnlyCaretVisible = false;
        box.IsTabStop = false;
        box.BorderThickness = new Thickness(0);
        box.Padding = new Thickness(0);
        box.Background = Brushes.Transparent;
        box.FontFamily = RowMetrics.UiFont;
        box.FontSize = size;
        box.Foreground = new SolidColorBrush(ink);
        box.Cursor = System.Windows.Input.Cursors.IBeam;
        box.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        box.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        box.SetResourceReference(TextBoxBase.SelectionBrushProperty, "ChromeAccent");
        // Without zero page padding, the flow document would indent its text inside the box.
        box.Document.PagePadding = new Thickness(0);
        SetRuns(box, runs);
        return box;
    }

    /// <summary>
    /// Replaces a rich prose box’s content — only when it has changed, as
    /// its callers call from a poll, which would otherwise reset the
    /// selection every second.
    /// </summary>
    static void SetRuns(RichTextBox box, params (string Text, bool Bold)[] runs)
    {
        // The key joins only the texts. Runs whose texts join the same way count as unchanged even
        // if their bold flags differ. For example, ("Inst", false) then ("alls", true) and a
        // single ("Installs", false) both give "Installs".
        var key = string.Concat(runs.Select(r => r.Text));
        // On the first call the Tag is still null, so the content is always built once.
        if (box.Tag is string was && was == key) return;
        box.Tag = key;
        var paragraph = new System.Windows.Documents.Paragraph { Margin = new Thickness(0) };
        foreach (var (text, bold) in runs)
        {
            // Empty runs add no inline, but their empty text still leaves the key unchanged.
            if (text.Length == 0) continue;
            var run = new System.Windows.Documents.Run(text);
            if (bold) run.FontWeight = FontWeights.SemiBold;
            paragraph.Inlines.Add(run);
        }
        // Clearing first leaves the document with exactly one paragraph after every update.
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
        // The action runs first, then Refresh, so the labels reflect its effect immediately.
        button.Click += (_, _) => { onClick(); Refresh(); };
        return button;
    }

    TextBlock Link(string label, Action onClick, double size = 13)
    {
        var link = new TextBlock
        {
            Text = label, FontFamily = RowMetrics.UiFont, FontSize = size,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
        };
        link.SetResourceReference(TextBlock.ForegroundProperty, "ChromeAccent");
        // Fires on press and release over the same link.
        PressRelease.OnClick(link, (_, _) => { onClick(); Refresh(); });
        return link;
    }

    // ====================================================================
    //  ACTIONS
    // ====================================================================

    void Install()
    {
        try
        {
            // Install returns true when it replaced an older version, and that selects the longer
            // message pointing to step 3.
            var replaced = LiveScriptInstaller.Install();
            _installFailed = false;
            _installMessage.Text = replaced
                ? "Installed, and the old version was removed — set the Control Surface to VelteVo in step 3."
                : "Installed.";
        }
        catch (LiveScriptInstaller.InstallException ex)
        {
            _installFailed = true;
            _installMessage.Text = ex.Message;
        }
    }

    void LibraryChanged()
    {
        // The previous message described the old folder, so it is cleared along with the failure
        // flag.
        _installMessage.Text = string.Empty;
        _installFailed = false;
        Refresh();
    }

    /// <summary>
    /// Back to the detected User Library.
    /// </summary>
    void UseDetectedLibrary()
    {
        // Remembers the detected folder as the choice. Refresh then hides or shows Use Default
        // based on ChosenUserLibrary.
        LiveScriptInstaller.RememberChoice(LiveScriptInstaller.DetectedUserLibrary);
        LibraryChanged();
    }

    /// <summary>
    /// Remembers the folder, even a wrong one — the state then says exactly
    /// what is missing and this can be run again.
    /// </summary>
    void ChooseLibrary()
    {
        // The dialog starts in the current User Library if there is one, otherwise in the parent
        // of the detected one, and otherwise in an empty directory string.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose your Jalmetec User Library folder.",
            InitialDirectory = LiveScriptInstaller.UserLibrary
                ?? Path.GetDirectoryName(LiveScriptInstaller.DetectedUserLibrary)
                ?? "",
        };
        // If the dialog is cancelled, nothing is remembered and no refresh happens here. The
        // caller's Refresh still runs.
        if (dialog.ShowDialog(this) != true) return;
        // The picked folder goes through Resolved before it is remembered, so the stored choice
        // may differ from the exact folder picked.
        LiveScriptInstaller.RememberChoice(LiveScriptInstaller.Resolved(dialog.FolderName));
        LibraryChanged();
    }

    /// <summary>
    /// Shows or hides the warning about the User Library folder.
    /// </summary>
    void RefreshLibraryWarning()
    {
        // No warning is shown in application-folder mode. "Folder not found" appears only when a
        // choice is remembered but UserLibrary is null. With no choice and no library, nothing is
        // shown. Otherwise, a location failing LooksLikeUserLibrary gets the second warning.
        string? warning = null;
        if (!LiveScriptInstaller.UsingApplicationFolder)
        {
            if (LiveScriptInstaller.UserLibrary is null)
            {
                if (LiveScriptInstaller.ChosenUserLibrary is not null)
                    warning = "Folder not found. Choose your User Library.";
            }
            else if (!LiveScriptInstaller.LooksLikeUserLibrary(LiveScriptInstaller.LibraryLocation))
                warning = "This doesn’t look like an Jalmetec User Library. "
                    + "Live shows where yours is in Settings ▸ Library.";
        }
        _libraryWarning.Text = warning ?? string.Empty;
        _libraryWarning.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
    }

    void Refresh()
    {
        var light = _settings.IsLightBackground;
        // Both candidates, each ticked where the script lives.
        _pathLabel.Text = string.Join("\n",
            LiveScriptInstaller.DestinationFolders().Select(folder =>
            {
                var script = Path.Combine(folder, "__init__.py");
                return $"{(File.Exists(script) ? "✓" : "—")}  {LiveScriptInstaller.DisplayPath(script)}";
            }));
        _libraryLabel.Text = (LiveScriptInstaller.UsingApplicationFolder
                ? "Live folder: " : "User Library: ")
            + LiveScriptInstaller.DisplayPath(LiveScriptInstaller.LibraryLocation);
        // Use Default is visible only when a folder choice is remembered.
        if (_useDefault is not null)
            _useDefault.Visibility = LiveScriptInstaller.ChosenUserLibrary is null
                ? Visibility.Collapsed : Visibility.Visible;
        RefreshLibraryWarning();
        // Grey at rest, red only for what went wrong.
        _installMessage.Foreground = new SolidColorBrush(
            _installFailed ? AppTheme.Red(light)
                : RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.7), SheetChrome.Ground(_settings, false)));
        // Hidden when empty, so no gap remains after LibraryChanged clears the text.
        _installMessage.Visibility = _installMessage.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // All three checks are read once per refresh, and the status branches below decide from
        // these values only.
        var running = LivePresence.CheckNow();
        var synced = _sync.SyncWorking;
        var staleness = LiveScriptInstaller.GetStaleness(LiveLink.Shared.RunningScriptIsCurrent);
        // When installed, the sentence depends on staleness: NeedsInstall reports an older
        // version, and any other value reports it installed. When not installed, it names the
        // scripts folder in bold.
        if (LiveScriptInstaller.IsInstalled)
            SetRuns(_scriptState, (staleness == LiveScriptInstaller.Staleness.NeedsInstall
                ? "An older version of the Control Script is installed."
                : "The Control Script is installed.", false));
        else
            SetRuns(_scriptState,
                ("Installs the Control Script in ", false),
                (LiveScriptInstaller.DisplayPath(LiveScriptInstaller.ScriptsFolder), true),
                (", where Live looks for it.", false));
        _scriptState.Foreground = new SolidColorBrush(
            RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.55), SheetChrome.Ground(_settings, false)));
        (string Text, System.Windows.Media.Color Ink) state;
        // The cases are checked in order: synced but needing a restart is red, synced is green,
        // not running uses the plain text colour, and running without sync is red.
        if (synced && staleness == LiveScriptInstaller.Staleness.NeedsRestart)
            state = ($"Connected to an older Control Script ({LiveLink.Shared.ScriptVersion ?? "?"}) — restart Jalmetec Live.", AppTheme.Red(light));
        else if (synced)
        {
            var live = LiveLink.Shared.LiveVersion;
            var script = LiveLink.Shared.ScriptVersion;
            // With live "12.1" and script "3", this gives "Connected to Jalmetec Live 12.1 ·
            // Control Script 3". A null or "?" live version drops both versions, even when the
            // script version is known.
            var connected = live is not null && live != "?"
                ? script is not null
                    ? $"Connected to Jalmetec Live {live} · Control Script {script}"
                    : $"Connected to Jalmetec Live {live}"
                : "Connected to Jalmetec Live";
            state = (connected, AppTheme.Green(light));
        }
        else if (!running)
            state = ("Jalmetec Live isn’t running.", _settings.TextColor);
        else
            state = ("Live is running but the script isn’t answering. Check steps 2 and 3.", AppTheme.Red(light));
        _status.Text = state.Text;
        // A new brush is made on every refresh, built from the colour chosen above.
        _status.Foreground = new SolidColorBrush(state.Ink);
    }
}
