namespace VelteVo.Reaper.Views;

using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Shapes = System.Windows.Shapes;

/// <summary>
///   The Edition screen — every choice there is to make about a show:
///   songs, sections, markers, cues, set lists, the clock, the pairing.
/// </summary>
public sealed partial class EditionView : UserControl, IEditionView
{
    private void WireCommands()
    {
        this.MenuSelectAll.Click += (_, _) => { this._store.SelectAll(); this.Apply(); };
        this.MenuCopySong.Click += (_, _) => { this._store.CopyCurrentSong(); this.Apply(); };
        // Pasting is refused while the listener lock holds, as the other song edits are.
        this.MenuPasteSong.Click += (_, _) => { if (SongStore.ListenerLocked) return; this._store.PasteSong(); this.Apply(); };

        this.RecordButton.Click += (_, _) =>
        {
            // No change to Record while editing is locked.
            if (this._store.EditingLocked) return;

            // Turning Record off is immediate; turning it on is the one
            // thing here that records over music, so it is confirmed.
            if (this._store.RecordArmed)
            {
                this._store.RecordArmed = false;
                this.Apply();
                return;
            }

            // Whether confirmed or cancelled, the screen is redrawn below; a cancel leaves Record
            // off.
            if (Sheets.Confirm(this._host, this._settings, "Enable Record Mode?",
                "Play will start recording in REAPER. Arm the tracks you want to record first.",
                "OK", "Cancel"))
            {
                this._store.RecordArmed = true;
            }

            this.Apply();
        };

        this.MetronomeButton.Click += (_, _) => { this._store.ToggleMetronome(); this.Apply(); };
        this.ListScroller.MouseRightButtonUp += (_, e) => this.ShowListMenu(e);
        this.WireCountInKey();

        this.OptionsButton.PreviewMouseLeftButtonDown += this.OnOptionsButtonPressed;
        this.OptionsButton.Click += (_, _) =>
        {
            // The press handler runs before Click, so a press that closes the open options menu
            // sets this flag and its Click is swallowed instead of reopening the menu.
            if (this._gearClosesOptions) { this._gearClosesOptions = false; return; }
            this.ShowOptionsMenu();
        };

        this.ScanButton.Click += (_, _) => { if (!this._store.EditingLocked) this._store.Scan(); };
        this.SetlistButton.Click += (_, _) => { this.ToggleSetlist(); this.Apply(); };
        this.FullScreenButton.Click += (_, _) => this._layout.ToggleFullScreen();
        this.StripButton.Click += (_, _) => this._layout.ToggleStrip();
        this.ArrangementButton.Click += (_, _) => { this.ToggleArrangementBar(); this.Apply(); };

        this.LyricsButton.Click += (_, _) => { this.ToggleLyrics(); this.Apply(); };
        this.ShowTimerButton.Click += (_, _) => { this.ToggleShowTimer(); this.Apply(); };
        this.ShowTimerResetButton.Click += (_, _) => { this._store.ResetShowTimer(); this.Apply(); };

        this._modeChip.ModePicked += mode => { this._store.SetModeByHand(mode); this.Apply(); };
        this.ExitShowButton.Click += (_, _) => { this._store.SetModeByHand(SongStore.Mode.Check); this.Apply(); };

        // The exit cross shows while the pointer is over the toolbar and
        // fades a moment after it leaves.
        this.Toolbar.Background = Brushes.Transparent;
        this.Toolbar.MouseEnter += (_, _) => { this._exitCrossHide.Stop(); this.ShowExitCross(true, true); };
        // Stopping before starting restarts the delay, so every leave waits the full interval from
        // that moment.
        this.Toolbar.MouseLeave += (_, _) => { this._exitCrossHide.Stop(); this._exitCrossHide.Start(); };
        // Stopped on the first tick so the timer fires once per leave.
        this._exitCrossHide.Tick += (_, _) => { this._exitCrossHide.Stop(); this.ShowExitCross(false, true); };
        // The cross starts hidden.
        this.ShowExitCross(false, false);

        this.MenuNew.Click += (_, _) => this._shell.NewShow();
        this.MenuOpen.Click += (_, _) => this._shell.OpenShow();
        this.MenuSave.Click += (_, _) => { this._store.SaveShow(this._settings.Snapshot()); this.Apply(); };
        this.MenuSaveAs.Click += (_, _) => { this._store.SaveShowAs(this._settings.Snapshot()); this.Apply(); };
        // Only raises the request; the store's change notice opens the export through
        // OfferPdfExport.
        this.MenuExportPdf.Click += (_, _) => this._store.PendingPdfExport = true;
        this.MenuExit.Click += (_, _) => this._shell.Exit();
        this.MenuUndo.Click += (_, _) => { if (!SongStore.ListenerLocked) { this._store.Undo(); this.Apply(); } };
        this.MenuRedo.Click += (_, _) => { if (!SongStore.ListenerLocked) { this._store.Redo(); this.Apply(); } };

        this.MenuAddSong.Click += (_, _) => { if (SongStore.ListenerLocked) return; this.AddAndEdit(this._store.AddBlankSong(this._store.CurrentSong?.Id)); };
        this.MenuAddNoteRow.Click += (_, _) => { if (SongStore.ListenerLocked) return; this.AddAndEdit(this._store.AddNoteRow(this._store.CurrentSong?.Id)); };
        this.MenuDuplicate.Click += (_, _) => { if (SongStore.ListenerLocked) return; this._store.DuplicateCurrentSong(); this.Apply(); };
        this.MenuDelete.Click += (_, _) => { if (SongStore.ListenerLocked) return; this._store.DeleteCurrentSong(); this.Apply(); };
        this.MenuOptionsAppearance.Click += (_, _) => this.ShowOptionsPage("appearance");
        this.MenuOptionsSetup.Click += (_, _) => this.ShowOptionsPage("setup");
        this.MenuShowTimerToggle.Click += (_, _) => { this.ToggleShowTimer(); this.Apply(); };

        this.MenuTutorial.Click += (_, _) => this.OpenTutorial();
        this.MenuAbout.Click += (_, _) => this.OpenAbout();

        this.MenuImportCues.Click += (_, _) => this.AskAndImport();
        this.MenuScan.Click += (_, _) => { if (!this._store.EditingLocked) this._store.Scan(); };
        this._midi.OnTrigger = trigger =>
        {
            // While the first-launch tour holds the keys, MIDI triggers are dropped as well.
            if (FirstLaunchTour.KeyHandler is not null) return;
            // Triggers not mapped to an action are ignored.
            if (this._settings.ActionForMidi(trigger) is { } action) this.Perform(action, "MIDI trigger");
        };
    }

    /// <summary>
    ///   Hides the pointer until the mouse next moves.
    /// </summary>
    private void HidePointerUntilMoved()
    {
        if (this._pointerHidden) return;   // already waiting
        this._pointerHidden = true;
        Mouse.OverrideCursor = Cursors.None;
        // Screen coordinates are compared because a mouse-move event can arrive without the mouse
        // moving. When the host is not loaded the NaN point never equals any position, so the
        // first move always brings the pointer back.
        Point at = this._host.IsLoaded ? this._host.PointToScreen(Mouse.GetPosition(this._host)) : new(double.NaN, double.NaN);
        // Moves are compared against the position taken when hiding began, so a move event raised
        // by the cursor change itself does not count.
        this._pointerWatch = (_, e) =>
        {
            Point now = this._host.PointToScreen(e.GetPosition(this._host));
            if (now == at) return;   // not actually moved
            // Taken off again, so a later hide is watched by its own handler alone.
            this._host.PreviewMouseMove -= this._pointerWatch;
            this._pointerWatch = null;
            Mouse.OverrideCursor = null;
            this._pointerHidden = false;
            // In Show mode, or while the options menu is open, the override stays cleared and the
            // elements' own cursors apply.
            if (this._store.CurrentMode != SongStore.Mode.Show && this._optionsPanel is null)
                Mouse.OverrideCursor = Cursors.Arrow;
        };
        this._host.PreviewMouseMove += this._pointerWatch;
    }

    /// <summary>The move handler of the pointer now hidden, taken off when it shows again.</summary>
    private MouseEventHandler? _pointerWatch;

    /// <summary>
    ///   Queues one appearance-change check at background priority, however
    ///   many settings change before it runs.
    /// </summary>
    private void ScheduleAppearanceCheck()
    {
        if (this._appearanceCheckQueued) return;
        this._appearanceCheckQueued = true;
        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is cleared before the check runs, so a setting changed during the check
            // queues a fresh one.
            this._appearanceCheckQueued = false;
            this._store.NoteAppearanceChange(this._settings.Snapshot());
        });
    }

    /// <summary>
    ///   <b>The one place the title is written</b>, from the show's name and
    ///   whether it has unsaved changes.
    /// </summary>
    private void ApplyTitle()
    {
        // For example, a saved show "Tour" with unsaved edits reads "Tour • VelteVo for REAPER",
        // and "Tour – VelteVo for REAPER" once saved.
        string title = (this._store.CurrentFilePath is not null
                            ? this._store.ShowName
                            : this._store.SuggestedName ?? "Untitled Show")
                     + (this._store.HasUnsavedChanges ? " • " : " – ")
                     + "VelteVo for REAPER";
        // Written only when it differs.
        if (this._host.Title != title) this._host.Title = title;
    }

    private void WireObservers()
    {
        this._store.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // Each property named here has its own narrow update;
                // anything else falls through to the full redraw.
                case nameof(SongStore.LastError):
                    this.ShowErrorIfAny();
                    break;
                case nameof(SongStore.PendingImportCount):
                    this.AskAboutFoundCues();
                    break;
                case nameof(SongStore.PendingImportPrompt):
                    this.OfferImport();
                    break;
                case nameof(SongStore.ImportOptionsRequested):
                    this.OfferImportOptions();
                    break;
                case nameof(SongStore.SetlistEditorRequested):
                    this.OpenSetlistAfterImport();
                    break;
                case "PendingPdfExport":
                    this.OfferPdfExport();
                    break;
                case nameof(SongStore.Importing):
                case nameof(SongStore.ScanningMarkers):
                    this.RefreshProgressSheets();
                    break;

                case nameof(SongStore.CurrentMode):
                    // Entering Show mode hides the pointer until the mouse moves.
                    if (this._store.CurrentMode == SongStore.Mode.Show) this.HidePointerUntilMoved();
                    this.Apply();
                    break;
                case nameof(SongStore.IsPlaying):
                    // Starting playback in Show mode hides it too.
                    if (this._store.IsPlaying && this._store.CurrentMode == SongStore.Mode.Show) this.HidePointerUntilMoved();
                    this.Apply();
                    break;
                // Elapsed time touches only the rows, not the whole screen.
                case nameof(SongStore.PlaybackElapsedSeconds):
                    this.RefreshRows();
                    break;
                case "Lyrics":
                    // Re-layout only when the strip is actually up.
                    if (this._lyricsBar.IsVisible) this._lyricsBar.Refresh();
                    break;
                case nameof(SongStore.HasUnsavedChanges):
                    // Only the title depends on this.
                    this.ApplyTitle();
                    break;
                case nameof(SongStore.CanUndo):
                case nameof(SongStore.CanRedo):
                    // Set directly: a full redraw behind an open menu would close it.
                    bool locked = SongStore.ListenerLocked;
                    this.MenuUndo.IsEnabled = this._store.CanUndo && !locked;
                    this.MenuRedo.IsEnabled = this._store.CanRedo && !locked;
                    break;
                default:
                    this.Apply();
                    break;
            }
        };

        this._store.PlaybackProgressChanged += this.ApplyProgressLine;

        this._settings.PropertyChanged += (_, e) =>
        {
            // Either hotkey setting reinstalls or removes the background watcher.
            if (e.PropertyName is nameof(AppSettings.SecondaryHotkey)
                               or nameof(AppSettings.IsHotkeyEnabled))
                this.InstallGlobalKeysIfWanted();

            if (e.PropertyName is nameof(AppSettings.LyricsFit) or nameof(AppSettings.LyricsAlign) or nameof(AppSettings.LyricsScale))
            {
                // Re-laid only when the strip shows; nothing else depends on these.
                if (this._lyricsBar.IsVisible) this._lyricsBar.Refresh();
            }
            else
            {
                this.Apply();
            }

            // Each settings change queues at most one pending check; none is queued while the
            // settings report IsApplying.
            if (!this._settings.IsApplying) this.ScheduleAppearanceCheck();
        };

        // A whole appearance put back is the new baseline, not a drift.
        this._settings.AppearanceReplaced += () => this._store.ResetAppearanceBaseline(this._settings.Snapshot());

        this._sync.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ReaperSync.IsReceiving)
                                  or nameof(ReaperSync.SyncWorking)
                                  or nameof(ReaperSync.OscSilent))
            {
                this._lights.Refresh();
            }

            if (e.PropertyName == nameof(ReaperSync.MetronomeOn)) this.Apply();
        };

        this._presence.PropertyChanged += (_, _) =>
        {
            this._lights.Refresh();

            // Once the watcher stops, no reception can be trusted any more,
            // so its state is dropped.
            if (!this._presence.IsRunning)
            {
                this._sync.ResetReception();
                // Refreshed again so the lights show the reception just dropped.
                this._lights.Refresh();
                return;
            }

            // Deferred so the warning runs after this change has been handled.
            this.Dispatcher.BeginInvoke(this.WarnIfOutdatedScriptAfterLaunch);
        };
    }

    private void ToggleShowTimer()
    {
        if (SongStore.ListenerLocked) return;
        this._settings.ShowTimer = !this._settings.ShowTimer;
    }

    private void ToggleArrangementBar()
    {
        if (SongStore.ListenerLocked) return;
        this._settings.ArrangementBar = !this._settings.ArrangementBar;
    }

    private void SetBackground(BackgroundChoice choice)
    {
        // A discrete choice, so recorded for undo.
        if (this._settings.Background != choice) this._store.RecordUndo(coalescing: false);
        this._settings.Background = choice;
        this.Apply();
    }

    private void SetPlaybackTime(PlaybackTime mode)
    {
        // A discrete choice, recorded like the background is.
        if (this._settings.PlaybackTime != mode) this._store.RecordUndo(coalescing: false);
        this._settings.PlaybackTime = mode;
        this.Apply();
    }

    /// <summary>
    ///   Applies the Always on Top setting to the window layout.
    /// </summary>
    public void ApplyAlwaysOnTop()
    {
        this._layout.SetAlwaysOnTop(this._settings.AlwaysOnTop);
    }

    private void ToggleAlwaysOnTop()
    {
        if (SongStore.ListenerLocked) return;
        this._settings.AlwaysOnTop = !this._settings.AlwaysOnTop;
        // The layout is updated straight away rather than waiting for the settings notice.
        this._layout.SetAlwaysOnTop(this._settings.AlwaysOnTop);
        this.Apply();
    }

    private void RefreshMenuBar()
    {
        // Gone in Show mode unless Alt has brought it back for a moment.
        // In a window it keeps its room (Hidden); full screen gives the
        // room up (Collapsed).
        bool show = this._store.CurrentMode == SongStore.Mode.Show && !this._menuRevealed;
        bool inWindow = !this._layout.IsFullScreen;
        // NaN lets the bar size itself; the fixed 30 keeps the same room in a window whether it
        // shows or not.
        this.MainMenu.Height = inWindow ? 30 : double.NaN;

        this.MainMenu.Visibility = !show ? Visibility.Visible
                                 : inWindow ? Visibility.Hidden : Visibility.Collapsed;
    }

    /// <summary>
    ///   The window's keys: a lone Alt, the menu shortcuts, the set list
    ///   editor's keys, Tab to the lyrics, Delete, Home/End, and then the
    ///   configured key bindings.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.System && e.SystemKey is Key.LeftAlt or Key.RightAlt)
        {
            // Only the first press arms it, so auto-repeats of a held Alt cannot re-arm it after a
            // combination has cleared it.
            if (!e.IsRepeat) this._altAlone = true;
            return;
        }

        // Alt held with another key is a combination, not a lone Alt; it reveals the bar so the
        // key can reach the menu.
        if (Keyboard.Modifiers == ModifierKeys.Alt)
        {
            this._altAlone = false;
            if (this.MainMenu.Visibility != Visibility.Visible)
            {
                this._menuRevealed = true;
                this.RefreshMenuBar();
                // Laid out now, within this key stroke, not on a later layout pass.
                this.MainMenu.UpdateLayout();
            }
        }

        if (IsTyping()) return;                       // a field is being edited
        if (this._arrangementBar.IsRenaming) return;   // its own box's keys
        if (this.InMenu()) return;                     // a menu is open and being navigated

        // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        // The menu's own shortcuts are shown there but never lived there —
        // the menu only draws the gesture.
        if (this.PerformMenuShortcut(key, Keyboard.Modifiers)) { e.Handled = true; return; }

        // The set list editor's own keys.
        if (this.HandleSetlistKey(key, e)) { e.Handled = true; return; }

        if (this.TabToLyrics(key)) { e.Handled = true; return; }

        if (key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None
            && this.MenuDelete.IsEnabled)
        {
            // Raised as a click so the menu item's own handler runs, including its lock check.
            this.MenuDelete.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            e.Handled = true;
            return;
        }

        if (key is Key.Home or Key.End && Keyboard.Modifiers == ModifierKeys.None)
        {
            // The same pause on mirroring that Perform gives a manual action.
            this._store.SuppressMirroring(0.4);
            this.HidePointerUntilMoved();
            if (key == Key.Home) this._store.MoveToFirstSong(); else this._store.MoveToLastSong();
            this.Apply();
            e.Handled = true;
            return;
        }

        // Actions are tried in enum order, and only the first one bound to the stroke runs.
        foreach (AppAction action in Enum.GetValues<AppAction>())
        {
            if (!this._settings.KeyboardMatches(action, key, Keyboard.Modifiers)) continue;

            // A held key repeats only the actions that allow it; the
            // repeats of the rest are swallowed.
            if (e.IsRepeat && !action.AllowsRepeat()) { e.Handled = true; return; }

            this.Perform(action, "key");
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    ///   A lone Alt pressed and released in Show mode toggles the menu bar.
    /// </summary>
    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.System || e.SystemKey is not (Key.LeftAlt or Key.RightAlt)) return;
        if (!this._altAlone) return;
        this._altAlone = false;
        if (this._store.CurrentMode != SongStore.Mode.Show) return;   // edition: always on
        this._menuRevealed = !this._menuRevealed;
        this.RefreshMenuBar();
        // Focus goes to the revealed bar so the keys reach the menu.
        if (this._menuRevealed) this.MainMenu.Focus();
        e.Handled = true;
    }

    /// <summary>
    ///   True while an edit box has the keyboard — the shortcut must type a
    ///   letter there, not switch to Edit.
    /// </summary>
    private static bool IsTyping() =>
        Keyboard.FocusedElement is TextBoxBase;

    /// <summary>
    ///   Whether a menu is on the screen or being navigated — in which case
    ///   its own handling of the keys has to be left alone.
    /// </summary>
    private bool InMenu()
    {
        if (this.MainMenu.IsKeyboardFocusWithin) return true;
        if (this.MainMenu.Items.OfType<MenuItem>().Any(item => item.IsSubmenuOpen)) return true;

        // The visual parent is taken first; where there is none the logical parent carries the
        // walk on, which reaches from a popup's content to its owner. VisualTreeHelper.GetParent
        // accepts only Visual and Visual3D, so other elements go straight to the logical tree.
        for (DependencyObject? element = Keyboard.FocusedElement as DependencyObject;
             element is not null;
             element = (element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : null)
                     ?? LogicalTreeHelper.GetParent(element))
        {
            if (element is MenuBase) return true;       // menu or context menu
        }

        return false;
    }

    /// <summary>
    ///   Called from the switch window's key handler, which sees the keys
    ///   first and marks them handled.
    /// </summary>
    public void HandleMenuShortcut(KeyEventArgs e)
    {
        if (IsTyping()) return;

        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (this.PerformMenuShortcut(key, Keyboard.Modifiers)) e.Handled = true;
    }

    /// <summary>
    ///   The menu's own shortcuts act ON THE MENU ITEMS — the same
    ///   event a mouse click raises, so whatever each item does is
    ///   what they do.
    /// </summary>
    private bool PerformMenuShortcut(Key key, ModifierKeys modifiers)
    {
        // Ctrl, with or without Shift; never with Alt or Windows.
        if ((modifiers & ModifierKeys.Control) == 0) return false;
        if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return false;

        bool shift = (modifiers & ModifierKeys.Shift) != 0;
        // Ctrl+Shift+Z and Ctrl+Y both redo; Ctrl+Delete deletes just as a bare Delete does.
        MenuItem? item = key switch
        {
            Key.N when !shift => this.MenuNew,
            Key.O when !shift => this.MenuOpen,
            Key.S => shift ? this.MenuSaveAs : this.MenuSave,
            Key.Q when !shift => this.MenuExit,
            Key.Z => shift ? this.MenuRedo : this.MenuUndo,
            Key.Y when !shift => this.MenuRedo,

            // Edit's: selection, the song clipboard, duplicate and delete.
            Key.A when !shift => this.MenuSelectAll,
            Key.C when !shift => this.MenuCopySong,
            Key.V when !shift => this.MenuPasteSong,
            Key.D when !shift => this.MenuDuplicate,
            Key.Delete when !shift => this.MenuDelete,

            _ => null,
        };

        // A missing or disabled item returns false, so the key goes on to the set list keys and
        // the configured bindings.
        if (item is null || !item.IsEnabled) return false;

        // Raised directly, the same event a click raises.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        return true;
    }

    /// <summary>
    ///   (Re)installs the background hotkey watcher from the current settings.
    /// </summary>
    private void InstallGlobalKeysIfWanted()
    {
        // With no background hotkeys configured, the watcher is taken down instead.
        if (!this._settings.HasBackgroundHotkeys) { this._globalKeys.Uninstall(); return; }

        // Removed before it is added, so reinstalling after each settings change leaves exactly
        // one subscription.
        this._globalKeys.KeyPressed -= this.OnGlobalKey;
        this._globalKeys.KeyPressed += this.OnGlobalKey;
        this._globalKeys.Install();
    }

    private void OnGlobalKey(Key key, ModifierKeys modifiers, bool isRepeat)
    {
        // While the first-launch tour holds the keys, they are its own.
        if (FirstLaunchTour.KeyHandler is not null) return;

        // A stroke that belongs to the window in front runs that window's
        // bindings, not this background table.
        if (AppActivation.IsActive) return;

        foreach (AppAction action in Enum.GetValues<AppAction>())
        {
            if (!this._settings.BackgroundMatches(action, key, modifiers)) continue;

            // Unlike the window keys, nothing is marked handled here; a swallowed repeat simply
            // does nothing.
            if (isRepeat && !action.AllowsRepeat()) return;     // see OnPreviewKeyDown
            this.Perform(action, "Key 2");
            return;
        }
    }

    // ---- Acting on things (shared by the menu, buttons, and keys) --------

    private void Perform(AppAction action, string source = "menu")
    {
        if (action is AppAction.PlayStop or AppAction.StopStay)
            ShowLog.Line("·  " + (action == AppAction.PlayStop ? "Play/Stop" : "Stop (Stay on Song)") + " pressed — " + source);

        // A manual action overrides the mirrored position for a moment.
        this._store.SuppressMirroring(0.4);

        if (action is AppAction.PreviousSong or AppAction.NextSong
                    or AppAction.PreviousSection or AppAction.NextSection)
            this.HidePointerUntilMoved();

        if (action is AppAction.PreviousSection or AppAction.NextSection)
            ShowLog.Line("·  Section key " + (action == AppAction.NextSection ? "→" : "←") + " (" + source + ")");

        switch (action)
        {
            case AppAction.PlayStop: this._store.TogglePlayStop(); break;
            case AppAction.StopStay:
                // A count-in still standing is called off; otherwise playback stops.
                if (!this._store.CallOffCountIn()) this._store.StopPlaybackOnly();
                break;
            case AppAction.PreviousSong: this._store.Previous(); break;
            case AppAction.NextSong: this._store.Next(); break;
            case AppAction.PreviousSection: this._store.StepSection(-1); break;
            case AppAction.NextSection: this._store.StepSection(1); break;
            case AppAction.ToggleMode:
                // While a planned start is set, the mode is not switched from a key, MIDI or the
                // menu.
                if (!this._store.PlannedStart.HasValue) this._store.SetModeByHand(this._store.CurrentMode == SongStore.Mode.Show ? SongStore.Mode.Check : SongStore.Mode.Show);
                break;
            case AppAction.ToggleMetronome: this._store.ToggleMetronome(); break;
            case AppAction.ToggleCountIn: this.ToggleCountIn(); break;
            case AppAction.ToggleRecord:
                if (!this._store.EditingLocked)
                    this.RecordButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                break;
            case AppAction.ToggleQueuing:
                // Queuing can be switched only in Check mode.
                if (this._store.CurrentMode == SongStore.Mode.Check && !SongStore.ListenerLocked) this._store.Queuing = !this._store.Queuing;
                break;
            case AppAction.ToggleFullScreen: this._layout.ToggleFullScreen(); break;
            case AppAction.ToggleStrip: this._layout.ToggleStrip(); break;
            case AppAction.CustomWindow: this._layout.ToggleCustom(); break;
            case AppAction.ToggleAlwaysOnTop: this.ToggleAlwaysOnTop(); break;
            // The key starts a scan only when none is already running.
            case AppAction.ScanMarkers: if (!this._store.EditingLocked && !this._store.Scanning) this._store.Scan(); break;
            case AppAction.ToggleSetlist: this.ToggleSetlist(); break;
            case AppAction.ToggleArrangementBar: this.ToggleArrangementBar(); break;
            case AppAction.ToggleLyrics: this.ToggleLyrics(); break;
            case AppAction.ToggleShowTimer: this.ToggleShowTimer(); break;
            case AppAction.ResetShowTimer: this._store.ResetShowTimer(); break;

            case AppAction.TakeOver:
                if (Pairing.Shared.Enabled && Pairing.Shared.IsListening) Pairing.Shared.TakeOver();
                break;
        }

        // Redrawn after every action, including ones that changed nothing.
        this.Apply();
    }
}
