using System.Windows;
using Microsoft.Win32;

namespace VelteVo;

/// <summary>
/// What a freshly-built edition is asked to do on the way in — because which
/// one that is was only worked out at the moment of the choosing.
/// </summary>
public abstract record EditionStart
{
    /// <summary>Reopen what was last worked on: its Last Show, else an empty one.</summary>
    public sealed record ReopenLast : EditionStart;

    /// <summary>Open a particular show file.</summary>
    public sealed record OpenFile(string Path) : EditionStart;

    /// <summary>An empty, unsaved Show.</summary>
    public sealed record Empty : EditionStart;
}

/// <summary>
/// The window's switch between its personalities: nothing (the chooser),
/// Jalmetec, REAPER. It builds, starts and stops each edition, and is the
/// <see cref="IEditionShell"/> they call back into.
/// </summary>
public sealed class EditionHost : IEditionShell
{
    private readonly MainWindow _window;
    private readonly MidiControl _midi;
    private readonly WindowLayout _layout;

    public Edition? Current { get; private set; }
    public IEditionView? View { get; private set; }
    public bool PickerIsFirstRun { get; private set; }

    public EditionHost(MainWindow window, MidiControl midi, WindowLayout layout)
    {
        _window = window;
        _midi = midi;
        _layout = layout;
        // Pairing calls back here when a synced Show names an edition.
        Pairing.Shared.EditionSwitcher = SwitchForPairing;
        Licensing.LicenseManager.Instance.PropertyChanged += OnLicenseChanged;
    }

    private void Start(Edition edition, EditionStart start)
    {
        if (View is { } previous)
        {
            // The old edition is stopped and cleared from the window before the new one is built,
            // so two editions never run at once on the shared MIDI endpoint.
            previous.Stop();
            _window.ClearEdition();
        }
        var view = EditionBindings.Make(edition, _window, _layout, _midi, this);
        Current = edition;
        View = view;
        // With an edition up, the chooser is no longer first-run and may be dismissed.
        PickerIsFirstRun = false;
        // Recorded on every start, so the next launch opens on this edition.
        LastEdition.Stored = edition;
        _window.ShowEdition(view);
        // The view is already in the window when it is told how to start.
        view.Start(start);
        // The licence's state was settled before this view listened, so the view hears it once
        // now: the DAW sync starts only where the licence allows playback.
        view.LicenceChanged(Licensing.LicenseManager.Instance.IsBusy());
    }

    public void StartAtLaunch(string? handedOver)
    {
        // A Show named on the command line goes to the edition it belongs to,
        // whatever was open last; with none named, the one that was last
        // worked on, and the chooser only where there is no history.
        if (handedOver is { } path)
        {
            // Falls back from the file's extension, to the last edition, to the first in
            // Editions.All.
            var edition = Editions.ForFile(path) ?? LastEdition.Stored ?? Editions.All[0];
            Start(edition, new EditionStart.OpenFile(path));
        }
        else if (LastEdition.Stored is { } last)
        {
            Start(last, new EditionStart.ReopenLast());
        }
        else
        {
            // The first-run chooser is shown without animation and cannot be dismissed.
            PickerIsFirstRun = true;
            _window.ShowPicker(canDismiss: false);
        }
    }

    // MARK: IEditionShell

    public void NewShow()
    {
        if (Pairing.Shared.IsListening) return;        // not while listening
        // One DAW among several: let the chooser switch rather than assume
        // Show › New Show is about the one already up.
        PickerIsFirstRun = View is null;
        _window.ShowPicker(canDismiss: !PickerIsFirstRun);
    }

    public void ChooseEdition(Edition edition)
    {
        // The picker is hidden before any discard prompt. It stays hidden even if the discard is
        // refused.
        _window.HidePicker();
        // Choosing the edition already up hands New Show to that view instead of rebuilding it.
        if (Current == edition && View is { } current)
        {
            current.NewShow();
            return;
        }
        // A refused discard leaves the current edition and its Show untouched.
        if (View is { } from && !from.ConfirmDiscard()) return;
        Start(edition, new EditionStart.Empty());
    }

    public void DismissPicker()
    {
        // The very first chooser has nothing to dismiss to.
        if (PickerIsFirstRun) return;
        _window.HidePicker();
    }

    public void OpenShow()
    {
        if (Pairing.Shared.IsListening) return;            // not while listening
        var path = View is { } v ? v.ChooseFileToOpen() : ChooseFileWithoutEdition();
        if (path is not null) Open(path);
    }

    /// <summary>
    /// A synced Show named an edition — host it as that edition, discarding what
    /// was here like any New Show; decline, with nothing changed, when the
    /// discard is refused or the wire names no edition this app has.
    /// </summary>
    private bool SwitchForPairing(string? identifier)
    {
        if (Editions.ForShowIdentifier(identifier) is not { } edition)
        {
            ShowLog.Line($"·  Pairing: a Show for “{identifier}” arrived; this app has no such edition");
            return false;
        }
        // Returns true without asking to discard; the view keeps what it has.
        if (Current == edition) return true; // already up
        if (View is { } from && !from.ConfirmDiscard()) return false;
        // Set only once the discard is accepted, just before the new edition starts.
        Pairing.Shared.StartedForSyncedShow = true;
        Start(edition, new EditionStart.Empty());
        return true;
    }

    /// <summary>The one path every front end shares (Show › Open, the command
    /// line, a Setlist row): a Show opens in the edition its extension names,
    /// else the one that is up; a Show of the other edition switches to it.</summary>
    public void Open(string path)
    {
        // Not while Pairing is listening.
        if (Pairing.Shared.IsListening)
        {
            ShowLog.Line("·  Pairing: Show not opened — listening");
            return;
        }
        // Unlike at launch, the edition already up comes before the remembered one.
        var edition = Editions.ForFile(path) ?? Current ?? LastEdition.Stored ?? Editions.All[0];
        // Same edition: the view opens the file itself, and no discard is asked here.
        if (View is { } v && edition == Current)
        {
            v.OpenPath(path);
            return;
        }
        if (View is { } from && !from.ConfirmDiscard()) return;
        Start(edition, new EditionStart.OpenFile(path));
    }

    public void Exit() => _window.Close();

    /// <summary>
    /// Neither the window nor LastEdition is touched, so the next launch still opens on this
    /// edition.
    /// </summary>
    public void Stop()
    {
        View?.Stop();
        View = null;
        Current = null;
    }

    /// <summary>Reached only while no edition is up.</summary>
    private string? ChooseFileWithoutEdition()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "VelteVo Show|*.xdal;*.xdrp;*.xdlp|All files|*.*",
            Multiselect = false,
        };
        // With no show folder, the dialog keeps its own default directory.
        var folder = AppPaths.ShowFolder(false);
        if (folder is not null) dialog.InitialDirectory = folder;
        // ShowDialog returns a nullable bool; only true counts, so a cancel gives null.
        return dialog.ShowDialog(_window) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// A change in what the licence allows is passed on to the edition that is up.
    /// </summary>
    private void OnLicenseChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other licence properties are ignored.
        if (e.PropertyName == global::App.Strings.StringTable.StringEntry72())
            View?.LicenceChanged(Licensing.LicenseManager.Instance.IsBusy());
    }
}
