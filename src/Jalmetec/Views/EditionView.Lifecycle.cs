using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

public sealed partial class EditionView : UserControl, IEditionView
{
	// When the Pairing role flips, everything that depends on it is re-applied.
	private void OnPairingRoleChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Other property changes on Pairing are ignored; only these two change what the view
		// shows.
		if (e.PropertyName == "IsListening" || e.PropertyName == "IsMain") Apply();
	}

	// Runs once, after the first layout pass has given the controls their positions and sizes.
	private void OnFirstLoaded(object sender, RoutedEventArgs e)
	{
		// Unhooked before anything else, so this runs once even if the control is later unloaded
		// and loaded again.
		Loaded -= this.OnFirstLoaded;
		Apply();
	}

	// Coming back re-scans the Locators, but only when the app has actually been away first.
	private void OnHostDeactivated(object sender, EventArgs e)
	{
		// A deactivation while the app as a whole stays active, such as a switch to one of its own
		// windows, does not count as being away.
		if (!AppActivation.IsActive) _wasAway = true;
	}

	private void OnHostActivated(object sender, EventArgs e)
	{
		// An activation with no real absence before it does not trigger a rescan.
		if (!_wasAway) return;
		_wasAway = false;
		_store.ScanAllLocators();
	}

	/// <summary>
	/// The per-launch setup: opens the Show to start with, then the last project, starts the
	/// recovery autosave, and queues the recovery offer, the first-run guide and the tour.
	/// </summary>
	public void Start(EditionStart start)
	{
		// Taken before anything below opens a Show; offered once the window is up.
		var recovery = ShowRecovery.TakeAtLaunch();
		// Taken now, with the recovery, because the recovery offer depends on it; a Show carried
		// across an update is passed to the offer as false.
		bool showCarried = UpdateCheck.TakeCarriedShow();

		switch (start)
		{
			case EditionStart.OpenFile open:
				// A file that fails to open returns null and leaves the settings as they were.
				var opened = _store.OpenFile(open.Path);
				if (opened != null) _settings.Apply(opened);
				break;
			case EditionStart.Empty:
				_store.NewShow(false);
				break;
		}

		// The last project opens after the start file, and its settings are applied last, so they
		// win over the opened file's.
		var lastProjectAppearance = _store.OpenLastProject();
		if (lastProjectAppearance != null) _settings.Apply(lastProjectAppearance);
		_store.StartRecoveryAutosave();
		UpdateScriptOnDiskIfOlder();

		if (recovery != null)
		{
			// BeginInvoke so it opens once the window is up (the modal parent needs a shown
			// window).
			Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
				() => this.OfferRecovery(recovery, !showCarried));
		}

		var frame = _store.PendingWindowFrame;
		// Cleared before it is applied, so a saved frame is used once per launch.
		if (frame != null) { _store.PendingWindowFrame = null; _layout.ApplySavedFrame(frame); }
		// Runs after the saved frame, so a frame saved on a different screen layout is pulled back
		// onto a visible screen.
		_layout.FitToScreen();
		_layout.SetAlwaysOnTop(_settings.AlwaysOnTop);
		this.InstallGlobalKeysIfWanted();
		Apply();

		// Loaded fires after the initial measure/arrange.
		Loaded += this.OnFirstLoaded;

		// The first-run guide only when there is no recovery to offer.
		if (recovery == null)
			Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, this.OfferFirstRunGuide);
		// The tour waits on a timer until nothing else is on screen — see ScheduleTour.
		Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, this.ScheduleTour);
	}

	/// <summary>
	/// The first-launch tour, scheduled rather than fired once: it starts only after two
	/// ticks in a row with the window loaded, active, laid out and no owned window open.
	/// </summary>
	private void ScheduleTour()
	{
		// This guard keeps a second call from starting a second timer.
		if (FirstLaunchTour.HasBeenShown || _tourTimer != null) return;
		// Counts consecutive clear ticks and lives in the closure, so each schedule starts from
		// zero.
		int free = 0;
		_tourTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle)
		{
			Interval = TimeSpan.FromMilliseconds(500)
		};
		_tourTimer.Tick += (_, _) =>
		{
			if (FirstLaunchTour.HasBeenShown) { StopTourTimer(); return; }
			bool prompting = _host.OwnedWindows.Count > 0 || !_host.IsActive
				|| !IsLoaded || ContentHost.ActualWidth <= 0;
			// Any blocked tick resets the count: clear, blocked, clear gives 1, not 2. At 500 ms a
			// tick, the window has to stay clear for about a second.
			free = prompting ? 0 : free + 1;
			if (free < 2) return;
			// The timer stops before the tour starts, so a later tick cannot start it a second
			// time.
			StopTourTimer();
			StartTour();
		};
		_tourTimer.Start();
	}

	private void StopTourTimer()
	{
		_tourTimer?.Stop();
		_tourTimer = null;
	}

	/// <summary>
	/// Mounts the tour in ContentHost, above everything else there.
	/// </summary>
	private void StartTour()
	{
		// Only one overlay at a time; a repeated call keeps the one already mounted.
		if (_tour != null) return;
		bool light = _settings.IsLightBackground;
		_tour = new TourOverlay(
			TourSteps(),
			TourTargets,
			new TourColors(_settings.Background.WindowColor(), AppTheme.DefaultInk(light),
				_settings.Background.TagInk(), AppTheme.Red(light), light),
			OpenTutorial, CloseTour);
		// 100 keeps the overlay above the other children of ContentHost, as long as none of them
		// uses a higher index.
		Panel.SetZIndex(_tour, 100);   // over everything this host carries
		ContentHost.Children.Add(_tour);
	}

	/// <summary>Every way the tour ends runs here: take it off the screen and let go.</summary>
	private void CloseTour()
	{
		// A second close, for example from Stop after the tour already ended, does nothing.
		if (_tour == null) return;
		ContentHost.Children.Remove(_tour);
		_tour = null;
	}

	/// <summary>
	/// The controls each tour stop outlines; a stop with no controls outlines nothing.
	/// </summary>
	private IEnumerable<FrameworkElement> TourTargets(TourStop stop) => stop switch
	{
		TourStop.Lamps => new FrameworkElement[] { StatusLightsHost },
		TourStop.Scan => new FrameworkElement[] { SetlistButton, ScanButton },
		TourStop.Setlist => new FrameworkElement[] { ListPanel },
		TourStop.Bars => new FrameworkElement[] { ArrangementButton, LyricsButton },
		TourStop.Window => new FrameworkElement[] { StripButton, FullScreenButton },
		TourStop.Show => new FrameworkElement[] { ModeChipHost },
		TourStop.Timer => new FrameworkElement[] { ShowTimerButton, ShowTimerResetButton },
		TourStop.Record => new FrameworkElement[] { CountInButton, MetronomeButton, RecordButton },
		TourStop.Options => new FrameworkElement[] { OptionsButton },
		TourStop.TimerBar => new FrameworkElement[] { TimerPanelTop, TimerPanelBottom },
		TourStop.ArrangementBar => new FrameworkElement[] { ArrangementPanelTop, ArrangementPanelBottom },
		TourStop.LyricsBar => new FrameworkElement[] { LyricsPanelLeft, LyricsPanelRight },
		_ => Array.Empty<FrameworkElement>(),
	};

	/// <summary>
	/// The tour's steps, in order, each title carrying the hotkeys of the controls it names.
	/// </summary>
	private List<TourStep> TourSteps()
	{
		// The tour walks the steps in list order, so this order is the order the user sees.
		var steps = new List<TourStep>();
		steps.Add(new TourStep(TourStop.Lamps, "Connection lamps",
			"These lamps show the **connection status** to **Jalmetec Live**. Both lamps have to be green for the connection to work.", null));
		steps.Add(new TourStep(TourStop.Scan,
			"Show Locators" + HotkeySuffix(AppAction.ToggleSetlist) + ", Scan" + HotkeySuffix(AppAction.ScanMarkers),
			$"Click Scan{HotkeySuffix(AppAction.ScanMarkers)} to read the position of every **Locator** in your Live Set and import new ones. Run **Scan** after you add or delete Locators. Show Locators{HotkeySuffix(AppAction.ToggleSetlist)} lets you pick each Song’s **Start** and **End** Locator manually. For the smoothest setlist scan, use the word “end” or “stop” in the end locator’s name.", null));
		steps.Add(new TourStep(TourStop.Setlist, "Setlist",
			"Double-click a row to open the **Edit window**. Drag rows to rearrange your Setlist. You can reorder, resize or hide the columns. Use **Options ▸ Appearance** to change text sizes, colors and the background.", null));
		steps.Add(new TourStep(TourStop.Bars,
			"Arrangement Bar" + HotkeySuffix(AppAction.ToggleArrangementBar) + ", Lyrics" + HotkeySuffix(AppAction.ToggleLyrics),
			"The **Arrangement Bar** shows the sections of the current Song. The **Lyrics** bar displays the words for each section of the Song.",
			new[] { TourStop.ArrangementBar, TourStop.LyricsBar }));
		steps.Add(new TourStep(TourStop.Window,
			$"Full Screen{HotkeySuffix(AppAction.ToggleFullScreen)}, Bottom Strip{HotkeySuffix(AppAction.ToggleStrip)}, Custom Window{HotkeySuffix(AppAction.CustomWindow)}",
			"To save your preferred window size and position, use **Save Custom Window Shape** in **Options ▸ Appearance**. Custom Window" + HotkeySuffix(AppAction.CustomWindow) + " brings it back.", null));
		steps.Add(new TourStep(TourStop.Timer, "Show Timer bar" + HotkeySuffix(AppAction.ToggleShowTimer),
			"Click a timer to choose whether it appears in **SHOW Mode**. In SHOW Mode, double-click the bar to open **Schedule Show Start**. Press Reset Show Timer" + HotkeySuffix(AppAction.ResetShowTimer) + " to reset the timers or to cancel a scheduled Show start.",
			new[] { TourStop.TimerBar }));
		steps.Add(new TourStep(TourStop.Record,
			$"Count-In{HotkeySuffix(AppAction.ToggleCountIn)}, Metronome{HotkeySuffix(AppAction.ToggleMetronome)}, Record Mode{HotkeySuffix(AppAction.ToggleRecord)}",
			$"**Count-In**{HotkeySuffix(AppAction.ToggleCountIn)} starts playback one or two bars early. **Metronome**{HotkeySuffix(AppAction.ToggleMetronome)} toggles your DAW’s metronome. Turn on Record Mode{HotkeySuffix(AppAction.ToggleRecord)} to record your performance. While it is on, VelteVo runs **recording in your DAW** instead of playback.", null));
		steps.Add(new TourStep(TourStop.Show, "SHOW Mode" + HotkeySuffix(AppAction.ToggleMode),
			"Enter SHOW Mode" + HotkeySuffix(AppAction.ToggleMode) + " for your performance. It locks editing and most **Hotkeys**. When a Song ends, the next Song is armed automatically.", null));
		steps.Add(new TourStep(TourStop.Options, "Options",
			"Customize the **Appearance** and **Setup**, and assign custom Hotkeys or MIDI triggers.", null));
		steps.Add(new TourStep(null, "Need more help?",
			"Read the full Tutorial, or visit our website at showtools.example.", null));
		return steps;
	}

	/// <summary>
	/// Lets go of every subscription into shared objects, the timers and the background work,
	/// so nothing outlives the view. Safe to call more than once.
	/// </summary>
	public void Stop()
	{
		_host.Deactivated -= this.OnHostDeactivated;
		_host.Activated -= this.OnHostActivated;
		_layout.PropertyChanged -= this.OnLayoutChanged;
		Pairing.Shared.PropertyChanged -= this.OnPairingRoleChanged;
		_pairLamp.Unhook();
		_timerBar.Unhook();
		_midi.OnTrigger = null;
		DismissProgressSheets();
		_globalKeys.Dispose();
		_presence.Dispose();
		_store.Shutdown();
		_sync.Stop();
		StopTourTimer();
		CloseTour();
		// The hidden pointer is an application-wide override, so it must not outlive the view.
		if (_pointerHidden) RevealPointer();
	}

	public void LicenceChanged(bool allowed)
	{
		// Sync runs only while the licence allows it; Apply then refreshes the view for the new
		// state.
		if (allowed) _sync.Start();
		else _sync.Stop();
		Apply();
	}

	/// <summary>
	/// The "Before You Start" guide, then either the Link setup or a check that Link works.
	/// Skipped when a Show was opened or this Edition started for a paired Show.
	/// </summary>
	private void OfferFirstRunGuide()
	{
		ShowLog.Line("·  first-run windows: checking");
		if (_store.OpenedExistingShow)
		{
			ShowLog.Line("·  Before You Start: not shown — a Show was opened");
			return;
		}
		if (Pairing.Shared.StartedForSyncedShow)
		{
			// The flag is consumed here, so it skips the guide once.
			Pairing.Shared.StartedForSyncedShow = false;
			ShowLog.Line("·  Before You Start: not shown — this edition started for a paired Show");
			return;
		}

		bool guideShown = false;
		if (_store.StartupGuideHidden)
		{
			ShowLog.Line("·  Before You Start: not shown — switched off");
		}
		else
		{
			var guide = new StartupGuideWindow(_settings) { Owner = _host };
			ShowLog.Line("·  Before You Start: shown");
			guide.ShowDialog();
			ShowLog.Line("·  Before You Start: closed");
			guideShown = true;
			// This only ever switches the guide off; nothing here switches it back on.
			if (guide.Suppressed) _store.StartupGuideHidden = true;
		}

		// The Link setup opens after a shown guide unless it was suppressed, or whenever the store
		// asks for it. Otherwise the link is only checked.
		if ((guideShown && !_store.LinkSetupSuppressed) || _store.ShouldPromptLinkSetup)
		{
			_store.MarkLinkSetupPrompted();
			ShowSetupByItself();
		}
		else
		{
			CheckLinkWorking();
		}
	}

	/// <summary>
	/// Brings an installed but outdated Control Script up to date; Live has to be restarted
	/// to load the new copy.
	/// </summary>
	private void UpdateScriptOnDiskIfOlder()
	{
		// Only a script that is already installed and outdated is touched; a missing script is
		// never installed from here.
		if (!LiveScriptInstaller.IsInstalled || LiveScriptInstaller.IsUpToDate) return;
		try
		{
			int copiesBefore = LiveScriptInstaller.CurrentCopies;
			LiveScriptInstaller.Install();
			if (!LiveScriptInstaller.IsUpToDate)
				ShowLog.Line("·  Control Script update incomplete: a Live folder could not be written");
			// The restart notice appears only when the install raised the number of current
			// copies. An install that wrote no new copy is logged above but not shown to the user.
			if (LiveScriptInstaller.CurrentCopies <= copiesBefore) return;
			ShowLog.Line("·  Control Script on disk brought up to 1.17; Live must be restarted");
			_store.LastError = "The Control Script was updated. Restart Jalmetec Live.";
		}
		catch (Exception ex)
		{
			// A failed update is only logged, and the launch goes on.
			ShowLog.Line("·  Control Script update failed: " + ex.Message);
		}
	}

	/// <summary>
	/// Polls for up to a minute whether the running Control Script is current, and opens the
	/// setup when it is not and nothing else is on screen.
	/// </summary>
	private async void WarnIfOutdatedScriptAfterLaunch()
	{
		// 30 tries at 2000 ms each is about one minute of polling.
		for (int tries = 0; tries < 30; tries++)
		{
			await Task.Delay(2000);
			if (!LivePresence.IsLiveRunning || _store.LinkSetupSuppressed) return;
			// A null value means the running script's version is not known yet, so polling goes
			// on.
			if (LiveLink.Shared.RunningScriptIsCurrent is bool isCurrent)
			{
				// When another owned window is open, the setup is skipped rather than stacked on
				// top of it.
				if (isCurrent || _host.OwnedWindows.Count > 0) return;
				ShowSetupByItself();
				return;
			}
		}
	}

	/// <summary>
	/// Opens the setup when Live is running but the link does not work or runs an outdated script.
	/// </summary>
	private async void CheckLinkWorking()
	{
		if (!LivePresence.IsLiveRunning || _store.LinkSetupSuppressed) return;
		// The flag is set before the await, so a second call made while a check is pending returns
		// at once.
		if (_linkCheckRunning) return;
		_linkCheckRunning = true;
		bool working;
		try
		{
			working = await _store.VerifyLinkAsync();
		}
		finally
		{
			_linkCheckRunning = false;
		}
		// Only a script known to be outdated counts against it; an unknown version (null) passes
		// when the link works.
		if (working && LiveLink.Shared.RunningScriptIsCurrent != false) return;
		if (_host.OwnedWindows.Count > 0) return;
		ShowSetupByItself();
	}

	/// <summary>
	/// Whether the window may close: carries the Show across an update, and otherwise asks
	/// about unsaved changes.
	/// </summary>
	public bool ConfirmClose()
	{
		if (UpdateCheck.QuittingForUpdate)
		{
			// Closing for an update always goes ahead. The Show is carried across only if the
			// recovery file was written.
			if (_store.WriteRecoveryForUpdate()) UpdateCheck.CarryShowAcrossUpdate();
			DismissProgressSheets();
			return true;
		}
		if (!_store.HasUnsavedChanges)
		{
			DismissProgressSheets();
			return true;
		}
		// A Show from main closes without a prompt, and its recovery is dropped.
		if (_store.ShowFromMain)
		{
			_store.DiscardRecovery();
			DismissProgressSheets();
			return true;
		}

		bool cancelled = false;
		switch (AskDiscard(true))
		{
			case SongStore.DiscardAnswer.Save:
				_store.SaveShow(_settings.Snapshot());
				// If the save leaves changes unsaved, for example because it failed or was backed
				// out of, the close is cancelled.
				if (_store.HasUnsavedChanges) cancelled = true;
				break;
			case SongStore.DiscardAnswer.Cancel:
				cancelled = true;
				break;
			case SongStore.DiscardAnswer.Discard:
				_store.DiscardRecovery();
				break;
		}
		// On a cancelled close the sheets stay open and any running scan or import goes on.
		if (!cancelled) DismissProgressSheets();
		return !cancelled;
	}

	/// <summary>
	/// Ends any scan or import still running and closes their progress sheets.
	/// </summary>
	private void DismissProgressSheets()
	{
		// Closing a sheet only unmounts its page, so a running task is told to stop.
		if (_store.ScanningMarkers) _store.CancelScan();
		if (_store.Importing) _store.CancelImport();
		_scanSheet?.Finish();
		_importSheet?.Finish();
		_scanSheet = null;
		_importSheet = null;
	}

	/// <summary>
	/// Wires the menu items, the toolbar buttons and the MIDI triggers to their actions.
	/// </summary>
	private void WireCommands()
	{
		MenuSelectAll.Click += (_, _) => { _store.SelectAll(); Apply(); };
		MenuCopySong.Click += (_, _) => { _store.CopyCurrentSong(); Apply(); };
		MenuPasteSong.Click += (_, _) => { if (SongStore.ListenerLocked) return; _store.PasteSong(); Apply(); };
		RecordButton.Click += (_, _) =>
		{
			if (_store.EditingLocked) return;
			if (_store.RecordArmed) { _store.RecordArmed = false; }
			else if (Sheets.Confirm(_host, _settings, "Enable Record Mode?",
				"Play will start recording in Jalmetec Live. Arm the tracks you want to record first.", "OK", "Cancel", false))
				_store.RecordArmed = true;
			Apply();
		};
		MetronomeButton.Click += (_, _) => { _store.ToggleMetronome(); Apply(); };
		ListScroller.MouseRightButtonUp += (_, e) => ShowListMenu(e);
		WireCountInKey();
		OptionsButton.PreviewMouseLeftButtonDown += this.OnOptionsButtonPressed;
		// When the flag is set, this click is swallowed once and the flag cleared, so the menu
		// does not open on it.
		OptionsButton.Click += (_, _) => { if (_gearClosesOptions) { _gearClosesOptions = false; return; } ShowOptionsMenu(); };
		ScanButton.Click += (_, _) => { if (!_store.EditingLocked) _store.Scan(); };
		SetlistButton.Click += (_, _) => { ToggleSetlist(); Apply(); };
		FullScreenButton.Click += (_, _) => _layout.ToggleFullScreen();
		StripButton.Click += (_, _) => _layout.ToggleStrip();
		ArrangementButton.Click += (_, _) => { ToggleArrangementBar(); Apply(); };
		LyricsButton.Click += (_, _) => { ToggleLyrics(); Apply(); };
		ShowTimerButton.Click += (_, _) => { ToggleShowTimer(); Apply(); };
		ShowTimerResetButton.Click += (_, _) => { _store.ResetShowTimer(); Apply(); };
		_modeChip.ModePicked += picked => { _store.SetModeByHand(picked); Apply(); };
		ExitShowButton.Click += (_, _) => { _store.SetModeByHand(SongStore.Mode.Check); Apply(); };

		// Hover over the tools = see how to leave SHOW. The invisible brush is what makes
		// the whole area a hit-test target.
		Toolbar.Background = Brushes.Transparent;
		// Stopping the pending hide first keeps a delayed hide from removing the cross the pointer
		// has just brought back.
		Toolbar.MouseEnter += (_, _) => { _exitCrossHide.Stop(); this.ShowExitCross(true, animate: true); };
		// Stop then Start restarts the delay from the moment the pointer leaves.
		Toolbar.MouseLeave += (_, _) => { _exitCrossHide.Stop(); _exitCrossHide.Start(); };
		_exitCrossHide.Tick += (_, _) => { _exitCrossHide.Stop(); this.ShowExitCross(false, animate: true); };
		// The cross starts hidden, with no animation at startup.
		this.ShowExitCross(false, animate: false);

		// New, Open and Exit go through the shell.
		MenuNew.Click += (_, _) => _shell.NewShow();
		MenuOpen.Click += (_, _) => _shell.OpenShow();
		MenuSave.Click += (_, _) => { _store.SaveShow(_settings.Snapshot()); Apply(); };
		MenuSaveAs.Click += (_, _) => { _store.SaveShowAs(_settings.Snapshot()); Apply(); };
		// This only flags the export for the store to pick up; nothing is redrawn here.
		MenuExportPdf.Click += (_, _) => { _store.PendingPdfExport = true; };
		MenuExit.Click += (_, _) => _shell.Exit();
		MenuUndo.Click += (_, _) => { if (SongStore.ListenerLocked) return; _store.Undo(); Apply(); };
		MenuRedo.Click += (_, _) => { if (SongStore.ListenerLocked) return; _store.Redo(); Apply(); };
		MenuAddSong.Click += (_, _) => { if (SongStore.ListenerLocked) return; AddAndEdit(_store.AddBlankSong(_store.CurrentSong?.Id)); };
		MenuAddNoteRow.Click += (_, _) => { if (SongStore.ListenerLocked) return; AddAndEdit(_store.AddNoteRow(_store.CurrentSong?.Id)); };
		MenuDuplicate.Click += (_, _) => { if (SongStore.ListenerLocked) return; _store.DuplicateCurrentSong(); Apply(); };
		MenuDelete.Click += (_, _) => { if (SongStore.ListenerLocked) return; _store.DeleteCurrentSong(); Apply(); };
		MenuOptionsAppearance.Click += (_, _) => ShowOptionsPage("appearance");
		MenuOptionsSetup.Click += (_, _) => ShowOptionsPage("setup");
		MenuShowTimerToggle.Click += (_, _) => { ToggleShowTimer(); Apply(); };
		MenuTutorial.Click += (_, _) => OpenTutorial();
		MenuAbout.Click += (_, _) => OpenAbout();
		MenuImportLocators.Click += (_, _) => AskAndImport();
		MenuScan.Click += (_, _) => { if (!_store.EditingLocked) _store.Scan(); };

		// A matched MIDI trigger runs the same action its hotkey does.
		_midi.OnTrigger = trigger =>
		{
			if (FirstLaunchTour.KeyHandler != null) return;       // the tour walks its own stops; a note is not a step
			if (_settings.ActionForMidi(trigger) is { } a) Perform(a, "MIDI trigger");
		};
	}

	// --- Hiding the cursor while the app is running --------------------------

	/// <summary>
	/// The pointer goes blank and is back the moment it moves.
	/// </summary>
	private void HidePointerUntilMoved()
	{
		// Without this guard, a second call would add another move handler.
		if (_pointerHidden) return;
		_pointerHidden = true;
		Mouse.OverrideCursor = Cursors.None;
		// Stored in screen coordinates. When the host is not loaded it is NaN, which never equals
		// any point, so the first move reveals the pointer.
		Point at = _host.IsLoaded ? _host.PointToScreen(Mouse.GetPosition(_host)) : new Point(double.NaN, double.NaN);
		_pointerWatch = (_, ev) =>
		{
			// Where it sat when it was hidden is not a move.
			if (IsLoaded && at == _host.PointToScreen(ev.GetPosition(_host))) return;
			RevealPointer();
		};
		_host.PreviewMouseMove += _pointerWatch;
	}

	/// <summary>The move handler of the pointer now hidden; RevealPointer takes it off again.</summary>
	private MouseEventHandler? _pointerWatch;

	/// <summary>
	/// The pointer is back; the move handler goes, so the next hide adds the only one.
	/// </summary>
	private void RevealPointer()
	{
		if (_pointerWatch != null) _host.PreviewMouseMove -= _pointerWatch;
		_pointerWatch = null;
		_pointerHidden = false;
		Mouse.OverrideCursor = null;
	}

	// --- Window appearance --------------------------------------------------

	/// <summary>
	/// Queues one appearance check for the next idle moment, however often it is asked
	/// for before then.
	/// </summary>
	private void ScheduleAppearanceCheck()
	{
		if (_appearanceCheckQueued) return;
		_appearanceCheckQueued = true;
		Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
		{
			// The flag is cleared before the note, so a request made during the note queues a new
			// check.
			_appearanceCheckQueued = false;
			_store.NoteAppearanceChange(_settings.Snapshot());
		});
	}

	private void ApplyTitle()   // the title lives on the host window the shell carries
	{
		// ?? binds tighter than ?:, so "Untitled Show" is used only when there is no file path and
		// no suggested name. An unsaved Show "Tour" gives "Tour • VelteVo for Jalmetec Live".
		string title = (_store.CurrentFilePath != null ? _store.ShowName : _store.SuggestedName ?? "Untitled Show")
			+ (_store.HasUnsavedChanges ? " • " : " – ") + "VelteVo for Jalmetec Live";
		// Assigned only on a change, so the host is not retitled on every call.
		if (_host.Title != title) _host.Title = title;
	}
}
