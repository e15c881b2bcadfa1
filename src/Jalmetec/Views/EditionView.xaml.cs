/*
 * Turns changes in the song store, settings, live sync and presence objects into targeted UI
 * refreshes, and routes keyboard input into one action dispatcher. Each store or settings property
 * name picks a narrow refresh, such as progress sheets, lyrics, title or undo menu state, and any
 * name not listed falls through to a full Apply. Foreground keys go through OnPreviewKeyDown in a
 * fixed order: the Alt menu reveal, then text fields and menus, then menu shortcuts, setlist,
 * lyrics and Delete/Home/End, and finally the configurable AppAction bindings. Background hotkeys
 * reach the same Perform only while the app is inactive. Errors and import prompts follow a flag
 * handshake: the store raises a flag, and the view clears it before showing a sheet.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

/// <summary>The player view: one <see cref="SongStore"/>, one
/// <see cref="AppSettings"/>, one <see cref="LiveSync"/>.</summary>
public sealed partial class EditionView : UserControl, IEditionView
{
    /// <summary>
    /// Each handler here is added with +=, and this method removes none of them.
    /// </summary>
    private void WireObservers()
    {
        _store.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // Errors are not shown inline; ShowErrorIfAny defers them to an idle dispatch.
                case nameof(SongStore.LastError): ShowErrorIfAny(); break;
                case nameof(SongStore.PendingImportCount): AskAboutFoundLocators(); break;
                case nameof(SongStore.PendingImportPrompt): OfferImport(); break;
                case nameof(SongStore.ImportOptionsRequested): OfferImportOptions(); break;
                case nameof(SongStore.SetlistEditorRequested): OpenSetlistAfterImport(); break;
                case nameof(SongStore.PendingPdfExport): OfferPdfExport(); break;
                // Both flags share one refresh, which re-evaluates the scan sheet and the import
                // sheet together.
                case nameof(SongStore.Importing):
                case nameof(SongStore.ScanningMarkers): RefreshProgressSheets(); break;
                case nameof(SongStore.CurrentMode):
                    // The pointer is hidden before Apply, but only on entering Show mode;
                    // switching to Check leaves it alone.
                    if (_store.CurrentMode == SongStore.Mode.Show) HidePointerUntilMoved();
                    Apply();
                    break;
                case nameof(SongStore.IsPlaying):
                    // Only the start of playback in Show mode hides the pointer; stopping just
                    // re-applies.
                    if (_store.IsPlaying && _store.CurrentMode == SongStore.Mode.Show) HidePointerUntilMoved();
                    Apply();
                    break;
                // The elapsed time changes often, so it refreshes only the rows instead of running
                // a full Apply.
                case nameof(SongStore.PlaybackElapsedSeconds):
                    RefreshRows();
                    break;
                case nameof(SongStore.Lyrics):
                    // A hidden lyrics bar is not refreshed; it has nothing on screen to update.
                    if (_lyricsBar.IsVisible) _lyricsBar.Refresh();
                    break;
                case nameof(SongStore.HasUnsavedChanges):
                    ApplyTitle();
                    break;
                case nameof(SongStore.CanUndo):
                case nameof(SongStore.CanRedo):
                    // through the Listener's lock too: Undo on a listener
                    // is refused no matter which way it's reached
                    bool locked = SongStore.ListenerLocked;
                    // Both items are recomputed whichever of CanUndo or CanRedo changed, so
                    // neither can go stale.
                    MenuUndo.IsEnabled = _store.CanUndo && !locked;
                    MenuRedo.IsEnabled = _store.CanRedo && !locked;
                    break;
                default: Apply(); break;
            }
        };
        _store.PlaybackProgressChanged += ApplyProgressLine;
        _settings.PropertyChanged += (_, e) =>
        {
            // This check runs before the switch, so a hotkey change also reaches the default Apply
            // below.
            if (e.PropertyName == nameof(AppSettings.SecondaryHotkey) ||
                e.PropertyName == nameof(AppSettings.IsHotkeyEnabled)) InstallGlobalKeysIfWanted();
            switch (e.PropertyName)
            {
                // sliders, tabs and the toggle apply to the open window now,
                // as you adjust — no closing, no re-fit
                case nameof(AppSettings.LyricsFit):
                case nameof(AppSettings.LyricsAlign):
                case nameof(AppSettings.LyricsScale):
                    if (_lyricsBar.IsVisible) _lyricsBar.Refresh();
                    break;
                default: Apply(); break;
            }
            // While IsApplying is set, no appearance check is scheduled for each property the bulk
            // apply changes.
            if (!_settings.IsApplying) ScheduleAppearanceCheck();
        };
        // Once the whole appearance is replaced, the store's baseline becomes the current
        // snapshot.
        _settings.AppearanceReplaced += () => _store.ResetAppearanceBaseline(_settings.Snapshot());
        _sync.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(LiveSync.IsReceiving):
                case nameof(LiveSync.SyncWorking):
                    _lights.Refresh(); break;
            }
            // MetronomeOn is handled outside the switch, so other sync properties only refresh the
            // lights.
            if (e.PropertyName == nameof(LiveSync.MetronomeOn)) Apply();
        };
        _presence.PropertyChanged += (_, __) =>
        {
            _lights.Refresh();
            if (_presence.IsRunning)
                Dispatcher.BeginInvoke(new Action(WarnIfOutdatedScriptAfterLaunch));
            else
            {
                // When presence stops, the reception state is reset, and the lights are refreshed
                // again so they show the reset state rather than the one drawn above.
                _sync.ResetReception();
                _lights.Refresh();
            }
        };
    }

    private void ToggleShowTimer()
    {
        // While the listener lock is held, the toggle is a no-op.
        if (SongStore.ListenerLocked) return;
        _settings.ShowTimer = !_settings.ShowTimer;
    }

    private void ToggleArrangementBar()
    {
        if (SongStore.ListenerLocked) return;
        _settings.ArrangementBar = !_settings.ArrangementBar;
    }

    private void SetBackground(BackgroundChoice choice)
    {
        // The undo entry is recorded before the change and only when the value actually differs.
        // Picking the current background again therefore adds no undo step, but it still
        // re-applies.
        if (_settings.Background != choice) _store.RecordUndo(false);
        _settings.Background = choice;
        Apply();
    }

    private void SetPlaybackTime(PlaybackTime mode)
    {
        // Same rule as SetBackground: undo is recorded only for a real change of mode.
        if (_settings.PlaybackTime != mode) _store.RecordUndo(false);
        _settings.PlaybackTime = mode;
        Apply();
    }

    public void ApplyAlwaysOnTop() => _layout.SetAlwaysOnTop(_settings.AlwaysOnTop);

    private void ToggleAlwaysOnTop()
    {
        if (SongStore.ListenerLocked) return;
        _settings.AlwaysOnTop = !_settings.AlwaysOnTop;
        // The layout is pushed directly as well as through the setting, so the window changes at
        // once.
        _layout.SetAlwaysOnTop(_settings.AlwaysOnTop);
        Apply();
    }

    private void RefreshMenuBar()
    {
        // In Show mode the menu stays hidden unless Alt revealed it. Windowed, the menu keeps a
        // fixed 30 px height and uses Hidden, so its row keeps its space. In full screen the
        // height is auto and it collapses entirely.
        bool hideMenu = _store.CurrentMode == SongStore.Mode.Show && !_menuRevealed;
        bool chrome = !_layout.IsFullScreen;
        MainMenu.Height = chrome ? 30 : double.NaN;
        MainMenu.Visibility = !hideMenu ? Visibility.Visible
            : chrome ? Visibility.Hidden : Visibility.Collapsed;
    }

    // ── keys ────────────────────────────────────────

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt alone (its chord joins a key) = Show mode's menu reveal
        if (e.Key == Key.System && (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt))
        {
            // Auto-repeat of a held Alt does not re-arm the flag. KeyUp toggles the menu only if
            // no other key arrived in between.
            if (!e.IsRepeat) _altAlone = true;
            return;
        }
        if (Keyboard.Modifiers == ModifierKeys.Alt)
        {
            _altAlone = false;
            if (MainMenu.Visibility != Visibility.Visible)  // Custom window: ALT summons the menus back
            {
                _menuRevealed = true;
                RefreshMenuBar();
                MainMenu.UpdateLayout();   // open in this same dispatch, so a held chord's menu opens the moment the row returns
            }
        }
        // From here on, keys in a text box, the rename field or an open menu are left to those
        // controls.
        if (IsTyping()) return;  // typing in a song's fields owns the keys
        // arrangement rename field owns its own keys
        if (_arrangementBar.IsRenaming) return;
        if (InMenu()) return;    // left-right walk top-level menu items
        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (PerformMenuShortcut(key, Keyboard.Modifiers)) { e.Handled = true; return; }
        if (HandleSetlistKey(key, e)) { e.Handled = true; return; }
        if (TabToLyrics(key))   { e.Handled = true; return; }
        // Only a bare Delete is handled here; Ctrl+Delete was already taken by PerformMenuShortcut
        // above.
        if (key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None &&
            MenuDelete.IsEnabled)
        {
            MenuDelete.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); e.Handled = true; return;
        }
        if ((key == Key.Home || key == Key.End) && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Jumping to the first or last song suppresses mirroring and hides the pointer, the
            // same as song-step actions in Perform.
            _store.SuppressMirroring(0.4);
            HidePointerUntilMoved();
            if (key == Key.Home) _store.MoveToFirstSong(); else _store.MoveToLastSong();
            Apply();
            e.Handled = true;
            return;
        }
        // The first action whose binding matches wins. A repeat of an action that doesn't allow
        // repeats is swallowed, not passed on.
        foreach (AppAction action in Enum.GetValues<AppAction>())
        {
            if (!_settings.KeyboardMatches(action, key, Keyboard.Modifiers)) continue;
            if (e.IsRepeat && !action.AllowsRepeat()) { e.Handled = true; return; }
            Perform(action, "key");
            e.Handled = true;
            return;
        }
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Show mode only: tapping Alt alone toggles the menu bar.
        if (e.Key != Key.System || e.SystemKey != Key.LeftAlt && e.SystemKey != Key.RightAlt) return;
        if (!_altAlone) return;
        _altAlone = false;
        // Outside Show mode the flag is still consumed, but nothing is toggled.
        if (_store.CurrentMode != SongStore.Mode.Show) return;
        _menuRevealed = !_menuRevealed;
        RefreshMenuBar();
        // Focus moves into the menu so the arrow keys walk it straight away.
        if (_menuRevealed) MainMenu.Focus();
        e.Handled = true;
    }

    private static bool IsTyping() => Keyboard.FocusedElement is TextBoxBase;

    /// <summary>True while keyboard focus is in the menu bar or an open menu —
    /// the arrows walk the top-level headers, then one more press into the menu,
    /// then within it.</summary>
    private bool InMenu()
    {
        // The search stops at the first test that succeeds; the tree walk below is the last
        // resort.
        if (MainMenu.IsKeyboardFocusWithin) return true;
        // entered from a header, focus may be momentarily outside
        if (MainMenu.Items.OfType<MenuItem>().Any(item => item.IsSubmenuOpen)) return true;

        // a key can land on an inner element whose own chain doesn't carry
        // the menu, so walk that element's visual-then-logical chain to it
        for (DependencyObject? walker = Keyboard.FocusedElement as DependencyObject; walker is not null;
             walker = (walker is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(walker)
                 : null) ?? LogicalTreeHelper.GetParent(walker))
        {
            // At each step a Visual or Visual3D climbs to its visual parent. When that parent is
            // null, or the element isn't visual, the logical parent is used instead, and the loop
            // ends when both are null.
            if (walker is MenuBase) return true;
        }
        return false;
    }

    /// <summary>
    /// Entry point for key events that arrive from outside this view; it runs only the Ctrl menu
    /// shortcuts, never AppAction bindings.
    /// </summary>
    public void HandleMenuShortcut(KeyEventArgs e)
    {
        if (IsTyping()) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (PerformMenuShortcut(key, Keyboard.Modifiers)) e.Handled = true;
    }

    private bool PerformMenuShortcut(Key key, ModifierKeys modifiers)
    {
        // Ctrl is required; a bare letter never triggers a menu item here.
        if (!modifiers.HasFlag(ModifierKeys.Control)) return false;
        // no Alt or Windows key either: a chord carrying Alt is the Show-mode
        // menu reveal, and a menu key must never fire what it reveals
        if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None) return false;
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);
        // Shift picks the variant: Ctrl+S saves and Ctrl+Shift+S saves as, Ctrl+Z undoes and
        // Ctrl+Shift+Z redoes. Ctrl+Shift+N maps to null and is ignored.
        MenuItem? item = key switch
        {
            Key.N when !shift => MenuNew,
            Key.O when !shift => MenuOpen,
            Key.S => shift ? MenuSaveAs : MenuSave,
            Key.Q when !shift => MenuExit,
            Key.Z => shift ? MenuRedo : MenuUndo,
            Key.Y when !shift => MenuRedo,
            Key.A when !shift => MenuSelectAll,
            Key.C when !shift => MenuCopySong,
            Key.V when !shift => MenuPasteSong,
            Key.D when !shift => MenuDuplicate,
            Key.Delete when !shift => MenuDelete,
            _ => null,
        };
        // A disabled or unmapped item returns false, so OnPreviewKeyDown carries on to its later
        // handlers.
        if (item is null || !item.IsEnabled) return false;
        // Raising Click reuses each menu item's own handler, so a shortcut does exactly what
        // clicking does.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        return true;
    }

    private void InstallGlobalKeysIfWanted()
    {
        // With no background hotkeys configured, the hook is removed, and the handler stays
        // attached but unused.
        if (!_settings.HasBackgroundHotkeys) { _globalKeys.Uninstall(); return; }
        _globalKeys.KeyPressed -= OnGlobalKey;   // never stack handlers
        _globalKeys.KeyPressed += OnGlobalKey;
        _globalKeys.Install();
    }

    private void OnGlobalKey(Key key, ModifierKeys modifiers, bool isRepeat)
    {
        // While the first-launch tour has a key handler, background keys are ignored entirely.
        if (FirstLaunchTour.KeyHandler is not null) return;   // tour up: pedals wait
        // Checking activation keeps a key from running twice, once here and once in
        // OnPreviewKeyDown.
        if (AppActivation.IsActive) return;   // foreground: OnPreviewKeyDown's turn
        foreach (AppAction action in Enum.GetValues<AppAction>())
        {
            if (!_settings.BackgroundMatches(action, key, modifiers)) continue;
            // A repeat of a non-repeating action ends the search rather than trying later actions.
            if (isRepeat && !action.AllowsRepeat()) return;
            Perform(action, "Key 2");
            return;
        }
    }

    /// <summary>
    /// The source text only labels log lines; the actions behave the same whichever path called
    /// them.
    /// </summary>
    private void Perform(AppAction action, string source = "menu")
    {
        if (action is AppAction.PlayStop or AppAction.StopStay)
            ShowLog.Line("·  " + (action == AppAction.PlayStop ? "Play/Stop" : "Stop (Stay on Song)") + " pressed — " + source);
        // Every action first calls SuppressMirroring with the same 0.4 as Home/End, even actions
        // that turn out to do nothing.
        _store.SuppressMirroring(0.4);
        if (action is AppAction.PreviousSong or AppAction.NextSong or AppAction.PreviousSection or AppAction.NextSection)
            HidePointerUntilMoved();
        switch (action)
        {
            case AppAction.PlayStop:
                _store.TogglePlayStop();
                break;
            case AppAction.StopStay:
                // the count-in's stop cancels it; only past the count-in
                // does playback itself stop
                if (!_store.CallOffCountIn()) _store.StopPlaybackOnly();
                break;
            case AppAction.PreviousSong: _store.Previous(); break;
            case AppAction.NextSong: _store.Next(); break;
            case AppAction.PreviousSection:
                ShowLog.Line("·  Section key ← (" + source + ")");  // which path carried it
                _store.StepSection(-1); break;
            case AppAction.NextSection:
                ShowLog.Line("·  Section key → (" + source + ")");
                _store.StepSection(1); break;
            case AppAction.ToggleMode:
                // A planned start blocks manual mode switching; otherwise the mode flips between
                // Show and Check.
                if (_store.PlannedStart is null)
                    _store.SetModeByHand(_store.CurrentMode == SongStore.Mode.Show ? SongStore.Mode.Check : SongStore.Mode.Show);
                break;
            case AppAction.ToggleMetronome:
                // Metronome on/off anywhere
                _store.ToggleMetronome();
                break;
            case AppAction.ToggleCountIn:
                ToggleCountIn(false);
                break;
            case AppAction.ToggleRecord:
                // Recording goes through the button's Click, so its handler holds the recording
                // logic for key and mouse alike.
                if (!_store.EditingLocked)
                    RecordButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                break;
            case AppAction.ToggleQueuing:
                // Queuing can be toggled only in Check mode and only without the listener lock.
                if (_store.CurrentMode == SongStore.Mode.Check && !SongStore.ListenerLocked)
                    _store.Queuing = !_store.Queuing;
                break;
            case AppAction.ToggleFullScreen: _layout.ToggleFullScreen(); break;
            case AppAction.ToggleStrip: _layout.ToggleStrip(); break;
            case AppAction.CustomWindow: _layout.ToggleCustom(); break;
            case AppAction.ToggleAlwaysOnTop: ToggleAlwaysOnTop(); break;
            case AppAction.ScanMarkers:
                if (!_store.EditingLocked && !_store.Scanning) _store.Scan();
                break;
            case AppAction.ToggleSetlist:
                ToggleSetlist();
                break;
            case AppAction.ToggleArrangementBar:
                ToggleArrangementBar();
                break;
            case AppAction.ToggleLyrics:
                ToggleLyrics();
                break;
            case AppAction.ToggleShowTimer:
                ToggleShowTimer();
                break;
            case AppAction.ResetShowTimer:
                _store.ResetShowTimer();
                break;
            case AppAction.TakeOver:
                // only while listening, and never when pairing is off
                if (Pairing.Shared.Enabled && Pairing.Shared.IsListening) Pairing.Shared.TakeOver();
                break;
        }
        // Apply runs after every action, including actions whose guard skipped them.
        Apply();
    }

    // ── errors, waits, prompts ──────────────────────

    /// <summary>A new error is shown once, then cleared, so it can't reappear.
    /// The whole turn is one idle-priority deferral: bring the window
    /// up, then show.</summary>
    private void ShowErrorIfAny()
    {
        // Several LastError changes before the idle dispatch are merged into one deferral.
        if (_errorQueued) return;
        _errorQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            _errorQueued = false;
            if (Window.GetWindow(this) is { } window)
            {
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Activate();
            }
            ShowErrorNow();
        }));
    }

    private void ShowErrorNow()
    {
        string? error = _store.LastError;
        // _shownError holds the text while the message sheet is up, so the same error raised again
        // meanwhile is skipped. It is cleared afterwards, so the same text can appear again later.
        if (string.IsNullOrEmpty(error) || error == _shownError) return;
        _shownError = error;
        // Clearing LastError notifies again and queues another ShowErrorIfAny. That dispatch finds
        // an empty error and returns.
        _store.LastError = null;
        Sheets.Message(_host, _settings, "VelteVo", error);
        _shownError = null;
    }

    private void RefreshProgressSheets()
    {
        // Each call reconciles one sheet with its flag, passing the title, the width and the
        // cancel callback the sheet's cancel uses.
        UpdateProgressSheet(ref _scanSheet, _store.ScanningMarkers, "Scanning Locator Positions…", 260, _store.CancelScan);
        UpdateProgressSheet(ref _importSheet, _store.Importing, "Importing Locators…", 240, _store.CancelImport);
    }

    private void AskAboutFoundLocators()
    {
        // A null count means no import is pending, so no question is asked.
        if (_store.PendingImportCount is null) return;
        if (Sheets.Confirm(_host, _settings, "Found New Locators",
            _store.PendingImportMessage, "Yes", "No")) _store.AcceptPendingImport(); else _store.DeclinePendingImport();
        Apply();
    }

    private void OfferImport()
    {
        if (!_store.PendingImportPrompt) return;
        // The flag is cleared first, so the notification it raises re-enters OfferImport, sees
        // false and returns without a second prompt.
        _store.PendingImportPrompt = false;  // raised from the song list
        AskAndImport();
    }

    private void OfferImportOptions()
    {
        if (!_store.ImportOptionsRequested) return;
        // Same handshake as OfferImport, for a separate request flag.
        _store.ImportOptionsRequested = false;  // raised from Song ▸ Re-import
        AskAndImport();
    }

    private void AskAndImport()
    {
        if (SongStore.ListenerLocked) return;  // UI can't reach here anyway — backstop only
        // A null answer means the sheet was dismissed, so nothing is imported.
        if (ImportLocatorsSheet.Ask(_host, _settings) is { } mode)
            _store.ImportMarkers(mode);
    }

    private void OfferRecovery(ShowRecovery.Envelope recovered, bool ask = true)
    {
        string name = ShowRecovery.DisplayName(recovered);
        // without asking, the Show simply comes back exactly as it was
        var sheet = new SheetWindow(_host, _settings,
            "Recover unsaved changes to “" + name + "”?", 460, bands: false)
            .Text("VelteVo closed before these changes were saved.");
        // Discard is both the default and the cancel button, so Enter and Esc both discard.
        sheet.Button("Recover");
        sheet.Button("Discard", isDefault: true, isCancel: true);
        // When not asking, the sheet is built but never shown, and its Result is not consulted
        // below.
        if (ask) sheet.ShowDialog();
        else ShowLog.Line("·  Update: the Show is back as it was before the update");
        // The stored recovery is discarded before it is applied, whichever choice was made.
        _store.DiscardRecovery();
        if (!ask || sheet.Result == "Recover")
        {
            AppearanceSnapshot? appearance = _store.ApplyRecovered(recovered);
            // An appearance comes back only when the recovered show carried one.
            if (appearance is not null) _settings.Apply(appearance);
        }
        // Recovery cancels any pending import prompt from the song list.
        _store.PendingImportPrompt = false;
        Apply();
    }

    // MARK: Sheets

    private SongStore.DiscardAnswer AskDiscard(bool quitting = false) => Sheets.Choose(
        _host, _settings, quitting ? "Save changes to your Show before quitting?" : "Save changes to your Show?",
        "Your changes will be lost if you don’t save them.", "Don’t Save", "Cancel", "Save") switch
        {
            "Save" => SongStore.DiscardAnswer.Save,
            "Don’t Save" => SongStore.DiscardAnswer.Discard,
            _ => SongStore.DiscardAnswer.Cancel,
        };

}
