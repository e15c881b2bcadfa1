using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Views;

public sealed partial class EditionView : UserControl, IEditionView
{
	/// <summary>Surfaces a REAPER error once the dispatcher is idle, bringing the window forward first.</summary>
	private void ShowErrorIfAny()
	{
		// Calls that arrive before the idle callback runs collapse into one, so a burst of errors
		// queues a single sheet.
		if (_errorQueued)
		{
			return;
		}
		_errorQueued = true;
		Dispatcher.BeginInvoke(new Action(() =>
		{
			// Cleared before the sheet opens, so an error raised while it is up can queue another
			// callback.
			_errorQueued = false;
			var own = Window.GetWindow(this);
			if (own is not null)
			{
				if (own.WindowState == WindowState.Minimized)
				{
					own.WindowState = WindowState.Normal;
				}
				own.Activate();
			}
			ShowErrorNow();
		}), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
	}

	private void ShowErrorNow()
	{
		var message = _store.LastError;
		// _shownError holds the text while its sheet is open, so the same message reached again
		// meanwhile is not stacked on top.
		if (string.IsNullOrEmpty(message) || message == _shownError)
		{
			return;
		}
		_shownError = message;
		// Cleared before showing, so this error is shown only once.
		_store.LastError = null;
		Sheets.Message(_host, _settings, "VelteVo", message!);
		// Reset afterwards, so the same text can be shown again if it recurs later.
		_shownError = null;
	}

	private void RefreshProgressSheets()
	{
		UpdateProgressSheet(ref _scanSheet, _store.ScanningMarkers, "Scanning Markers and Regions…", 260, _store.CancelScan);
		UpdateProgressSheet(ref _importSheet, _store.Importing, "Importing Markers and Regions…", 260, _store.CancelImport);
	}

	/// <summary>Asks whether to import the Markers and Regions that were found.</summary>
	private void AskAboutFoundCues()
	{
		// A null count means nothing is pending. The count itself is not used past this check.
		if (_store.PendingImportCount is not int count)
		{
			return;
		}
		var hasMarkers = _store.PendingImportMarkerCount > 0;
		var hasRegions = _store.PendingImportRegionCount > 0;
		// Only the kinds actually found are preselected.
		var defaults = new HashSet<SongKind>();
		if (hasMarkers)
		{
			defaults.Add(SongKind.Marker);
		}
		if (hasRegions)
		{
			defaults.Add(SongKind.Region);
		}
		var chosen = ImportCuesSheet.Ask(_host, _settings, "Found New Markers and Regions", defaults, _store.PendingImportMessage, hasMarkers, hasRegions);
		if (chosen is not null)
		{
			_store.AcceptPendingImport(chosen);
		}
		else
		{
			_store.DeclinePendingImport();
		}
		Apply();
	}

	// import

	/// <summary>Offers the import once when one is pending.</summary>
	private void OfferImport()
	{
		if (!_store.PendingImportPrompt)
		{
			return;
		}
		// Cleared before asking, so an offer is made once even if the question is refused below.
		_store.PendingImportPrompt = false;
		AskAndImport();
	}

	/// <summary>Opens the import options at REAPER's request.</summary>
	private void OfferImportOptions()
	{
		if (!_store.ImportOptionsRequested)
		{
			return;
		}
		_store.ImportOptionsRequested = false;
		AskAndImport();
	}

	/// <summary>One import question for every way it is started, last answers standing as the defaults.</summary>
	private void AskAndImport()
	{
		// While the listener is locked nothing is asked. Flags already cleared by the callers mean
		// the offer is dropped, not deferred.
		if (SongStore.ListenerLocked)
		{
			return;
		}
		var kinds = ImportCuesSheet.Ask(_host, _settings, "Import Markers and Regions from REAPER?", _store.LastImportKinds);
		if (kinds is not null)
		{
			_store.ImportMarkers(kinds);
		}
	}

	/// <summary>Carries on where a crash, lost link, or REAPER update left off, or sets the sheet aside.</summary>
	private void OfferRecovery(ShowRecovery.Envelope recovered, bool ask = true)
	{
		var name = ShowRecovery.DisplayName(recovered);
		var offer = new SheetWindow(_host, _settings, $"Recover unsaved changes to “{name}”?", 460, bands: false)
			.Text("VelteVo closed before these changes were saved.");
		offer.Button("Recover");
		// Discard is the default answer, so confirming without choosing discards.
		offer.Button("Discard", isDefault: true, isCancel: true);
		// Without asking, no sheet is shown and the recovered state is always applied.
		if (ask)
		{
			offer.ShowDialog();
		}
		else
		{
			ShowLog.Line("·  Update: the Show is back as it was before the update");
		}
		// Runs before the recovered state is applied, and on both answers.
		_store.DiscardRecovery();
		if (!ask || offer.Result == "Recover")
		{
			var recovery = _store.ApplyRecovered(recovered);
			if (recovery is not null)
			{
				_settings.Apply(recovery);
			}
		}
		// Keeps an import offer from following straight after recovery.
		_store.PendingImportPrompt = false;
		Apply();
	}

	private SongStore.DiscardAnswer AskDiscard(bool quitting = false)
	{
		var result = Sheets.Choose(
			_host,
			_settings,
			quitting ? "Save changes to your Show before quitting?" : $"Save changes to your Show?",
			"Your changes will be lost if you don’t save them.",
			"Don’t Save",
			"Cancel",
			"Save");
		// Closing the sheet or any other answer counts as Cancel.
		return result switch
		{
			"Save" => SongStore.DiscardAnswer.Save,
			"Don’t Save" => SongStore.DiscardAnswer.Discard,
			_ => SongStore.DiscardAnswer.Cancel,
		};
	}

	/// <summary>Restyles the whole view from the store and the settings.</summary>
	private void Apply()
	{
		// Nested calls during a rebuild are dropped, not deferred. The finally block always
		// reopens the guard, even after an exception.
		if (_rebuilding)
		{
			return;
		}
		_rebuilding = true;
		try
		{
			var background = _settings.Background;
			var light = background.IsLight();
			PublishChromeBrushes(background);
			Root.Background = Brushes.Transparent;
			RefreshMenuBar();
			var gutter = 26 + RowMetrics.ListGutter;
			// The right padding works out to gutter + 10.
			ToolbarHost.Padding = new Thickness(gutter, 8, gutter + 26 - 16, 8);
			ToolbarHost.Background = Brushes.Transparent;
			ExitShowButton.Margin = new Thickness(0, 0, 16 + RowMetrics.ListGutter - 10, 0);
			var iconBrush = new SolidColorBrush(_settings.TextColor);
			// This loop tints the old full-screen icon too. The replacement built below is tinted
			// on its own.
			foreach (var (button, icon) in _icons)
			{
				IconTint.Tint(icon, ReferenceEquals(button, RecordButton) && _store.RecordArmed
					? new SolidColorBrush(AppTheme.Red(light))
					: iconBrush);
			}
			var fullIcon = _layout.IsFullScreen ? Icons.ExitFullScreen() : Icons.FullScreen();
			IconTint.Tint(fullIcon, iconBrush);
			// Replaces the entry so the next loop over _icons tints the current icon.
			_icons[FullScreenButton] = fullIcon;
			FullScreenButton.Content = fullIcon;
			var inShow = _store.CurrentMode == SongStore.Mode.Show;
			BuildRecordChip(light, inShow);
			ScanButton.ToolTip = _store.Scanning ? "Scanning…" : Tooltip(AppAction.ScanMarkers, "Reads the position of every Marker and Region and imports any new ones.");
			ScanButton.IsEnabled = !_store.EditingLocked && !_store.Scanning;
			_icons[SetlistButton].Opacity = _setlistView ? 1.0 : 0.45;
			SetlistButton.IsEnabled = !SongStore.ListenerLocked;
			SetlistButton.ToolTip = Tooltip(AppAction.ToggleSetlist, title: _setlistView ? "Show Notes" : "Show Markers & Regions");
			// Stays enabled while armed even when editing is locked, so recording can still be
			// disarmed.
			RecordButton.IsEnabled = !_store.EditingLocked || _store.RecordArmed;
			RecordButton.ToolTip = Tooltip(AppAction.ToggleRecord, "Play records in REAPER instead of starting playback.");
			_icons[MetronomeButton].Opacity = _store.MetronomeOn == true ? 1.0 : 0.45;
			MetronomeButton.IsEnabled = !SongStore.ListenerLocked;
			MetronomeButton.ToolTip = Tooltip(AppAction.ToggleMetronome, inShow ? null : "Turns the metronome in REAPER on or off.");
			ApplyCountInKey();
			FullScreenButton.ToolTip = Tooltip(AppAction.ToggleFullScreen, title: _layout.IsFullScreen ? "Exit Full Screen" : null);
			StripButton.ToolTip = Tooltip(AppAction.ToggleStrip,
				_layout.IsStrip ? null : "Shrinks the window to a strip along the bottom of the screen.",
				_layout.IsStrip ? "Restore Window" : null);
			ShowTimerButton.ToolTip = Tooltip(AppAction.ToggleShowTimer, "Shows a bar of timers beside the Setlist.");
			_icons[ShowTimerButton].Opacity = _settings.ShowTimer ? 1.0 : 0.45;
			ShowTimerButton.IsEnabled = !SongStore.ListenerLocked;
			_icons[ArrangementButton].Opacity = _settings.ArrangementBar ? 1.0 : 0.45;
			ArrangementButton.IsEnabled = !SongStore.ListenerLocked;
			ArrangementButton.ToolTip = Tooltip(AppAction.ToggleArrangementBar);
			ApplyLyricsKey();
			ShowTimerResetButton.ToolTip = Tooltip(AppAction.ResetShowTimer, "Resets the Show Timer to zero.");
			OptionsButton.ToolTip = "Options";
			// Enabled when time has accrued or the timer is not stopped.
			ShowTimerResetButton.IsEnabled = _store.ShowTimer.TotalSeconds > 0 || _store.ShowTimer.State != ShowTimer.ShowState.Idle;
			ApplyTitle();
			_modeChip.Update(_store.CurrentMode, _settings, SongStore.ListenerLocked);
			var (chipState, chipDetail) = ModeChip.TooltipParts();
			_modeChip.ToolTip = Tooltip(AppAction.ToggleMode, chipDetail, chipState);
			ModeChipHost.Visibility = inShow ? Visibility.Collapsed : Visibility.Visible;
			// Hidden rather than Collapsed keeps its space in Show mode, so the toolbar does not
			// shift when it is hidden.
			ExitShowButton.Visibility = inShow ? ((_store.PlannedStart is null && !SongStore.ListenerLocked) ? Visibility.Visible : Visibility.Hidden) : Visibility.Collapsed;
			ExitShowButton.ToolTip = Tooltip(AppAction.ToggleMode, title: "Exit SHOW Mode");
			// Stops any pending hide before the cross is set from the current hover state.
			_exitCrossHide.Stop();
			ShowExitCross(inShow && Toolbar.IsMouseOver);
			IconTint.Tint(_icons[ExitShowButton], new SolidColorBrush(AppTheme.WithOpacity(_settings.TextColor, 0.6)));
			foreach (UIElement child in UtilityKeys.Children)
			{
				// Metronome and Record stay in Show mode as marks, visible only when on or armed.
				// Record then takes no clicks.
				if (!ReferenceEquals(child, MetronomeButton) && !ReferenceEquals(child, RecordButton))
				{
					child.Visibility = inShow ? Visibility.Collapsed : Visibility.Visible;
				}
			}
			var utilityStyle = (Style)Application.Current.Resources[inShow ? "ToolbarMark" : "ToolbarButton"];
			MetronomeButton.Style = utilityStyle;
			MetronomeButton.Margin = new Thickness(inShow ? 3 : 0, 0, 0, 0);
			RecordButton.Style = utilityStyle;
			MetronomeButton.Visibility = inShow && _store.MetronomeOn != true ? Visibility.Collapsed : Visibility.Visible;
			RecordButton.Visibility = inShow && !_store.RecordArmed ? Visibility.Collapsed : Visibility.Visible;
			RecordButton.IsHitTestVisible = !inShow;
			RecordButton.Background = Brushes.Transparent;
			Toolbar.Height = inShow ? 22 : 38;
			_lights.Refresh();
			_pairLamp.ShowMode = _store.CurrentMode == SongStore.Mode.Show;
			_pairLamp.Refresh();
			if (_host is MainWindow main)
			{
				main.StyleCaption(background.WindowColor(), _settings.TextColor, inShow, _layout.IsFullScreen);
			}

			MenuShowTimerToggle.IsChecked = _settings.ShowTimer;
			var listening = SongStore.ListenerLocked;
			MenuNew.IsEnabled = !listening;
			MenuOpen.IsEnabled = !listening;
			MenuUndo.IsEnabled = _store.CanUndo && !listening;
			MenuRedo.IsEnabled = _store.CanRedo && !listening;
			MenuAddSong.IsEnabled = !_store.EditingLocked;
			MenuAddNoteRow.IsEnabled = !_store.EditingLocked;
			MenuShowTimerToggle.IsEnabled = !listening;
			MenuImportCues.IsEnabled = !listening;
			var current = _store.CurrentSong is not null;
			var editable = current && _store.CurrentMode != SongStore.Mode.Show && !_store.EditingLocked;
			MenuCopySong.IsEnabled = current && _store.CurrentMode != SongStore.Mode.Show;
			MenuPasteSong.IsEnabled = editable && _store.HasCopiedSong;
			MenuDuplicate.IsEnabled = editable;
			MenuDelete.IsEnabled = editable;
			MenuSelectAll.IsEnabled = _store.CurrentMode != SongStore.Mode.Show;
			MenuDelete.Header = _store.DeleteCount > 1 ? "De_lete Songs" : "De_lete Song";
			MenuScan.IsEnabled = ScanButton.IsEnabled;
			RebuildRecentMenu();

			StylePanel(ListPanel, ListFrame, background);
			FadeListEdges();
			ApplyShowLight(background);
			RoundedClip(ListPanel, RowMetrics.PanelRadius);
			// Before the first layout the width is 0, and the previous backdrop area is kept.
			if (ListPanel.ActualWidth > 0)
			{
				_backdrop.Area = new Size(
					ListPanel.ActualWidth,
					Math.Max(ListPanel.ActualHeight, PanelArea.ActualHeight - 10));
				_backdrop.AreaOffset = new Vector(
					0,
					ListPanel.TranslatePoint(new Point(0, 0), PanelArea).Y);
			}
			_backdrop.Show(_settings.BackgroundBitmap, _settings.BackgroundImage?.Settings ?? new BackgroundImageSettings());
			LayoutTimerBar(background);
			LayoutArrangementBar(background);
			LayoutLyricsBar(background);
			RefreshOverview(light);
			UpdateTitleMinimum();
			_columnBar.SetlistView = SetlistOn;
			_columnBar.Refresh();
			RefreshRows();
			// Gaps are set without animation so the rebuilt rows land in place at once.
			if (_drag is not null)
			{
				// rows came back fresh and transparent; put the lifted one forward again
				MoveLiftedRow();
				ApplyGaps(animate: false);
			}
		}
		finally
		{
			_rebuilding = false;
		}
	}

	private void RefreshOverview(bool light)
	{
		if (_store.CurrentMode == SongStore.Mode.Show)
		{
			OverviewFooter.Visibility = Visibility.Collapsed;
			return;
		}
		OverviewFooter.Visibility = Visibility.Visible;
		OverviewFooter.BorderBrush = new SolidColorBrush(RowMetrics.DividerColor(light));
		var songs = _store.Songs.Where(s => !s.IsNoteRow && s.Enabled).ToList();
		// OfType<int> drops songs with no known length. For example, 5 songs with 3 lengths shows
		// the sum of the 3 and the missing note.
		var lengths = songs.Select(_store.SongLengthSeconds).OfType<int>().ToList();
		// 1 gives "1 Song" and 0 gives "0 Songs". With no lengths at all, no duration is shown.
		var total = $"{songs.Count} Song{(songs.Count == 1 ? "" : "s")}";
		if (lengths.Count > 0)
		{
			total += " — " + Song.FormatLength(lengths.Sum());
			if (lengths.Count < songs.Count)
			{
				total += " (Song durations are missing)";
			}
		}
		OverviewLabel.Text = total;
		OverviewLabel.FontFamily = RowMetrics.DigitFont;
		RowMetrics.TabularDigits(OverviewLabel);
		OverviewLabel.Foreground = new SolidColorBrush(RowMetrics.SecondaryInk(_settings.IsLightBackground, _settings.Background.PanelColor()));
		if (_store.OverlappingSongs is (int first, int second))
		{
			OverlapLabel.Text = $"Songs {first} and {second} overlap. Check Markers.";
			OverlapLabel.Foreground = new SolidColorBrush(AppTheme.Red(light));
			OverlapLabel.Visibility = Visibility.Visible;
		}
		else
		{
			OverlapLabel.Visibility = Visibility.Collapsed;
		}
	}

	// ambient transport glow — builds only while playing back in Show mode, off in Editing

	/// <summary>Red edge light while playing back in Show mode.</summary>
	private void ApplyShowLight(BackgroundChoice background)
	{
		if (_store.CurrentMode != SongStore.Mode.Show || !_store.IsPlaying || !_settings.PlaybackVignette)
		{
			ShowLight.Visibility = Visibility.Collapsed;
			return;
		}
		var span = Math.Min(ContentHost.ActualWidth, ContentHost.ActualHeight);
		// Before layout the size is 0. This returns without collapsing, so the light keeps its
		// previous visibility.
		if (span <= 0)
		{
			return;
		}
		// Span 400 gives depth 72, so the sides are 48 and the top is 72. Span 600 gives depth
		// 108, so the sides are 48 and the top is 88. The bottom uses the side width.
		var depth = span * RowMetrics.ShowLightMaxShare;
		var sideWidth = Math.Min(RowMetrics.ShowLightReach, depth);
		var barHeight = Math.Min(RowMetrics.ShowLightTopReach, depth);
		var ink = AppTheme.Red(background.IsLight());
		var strength = background.ShowLightStrength();
		LightTop.Height = barHeight;
		LightTop.Fill = ShowLightBand(ink, strength, new Point(0, 0), new Point(0, 1));
		LightBottom.Height = sideWidth;
		LightBottom.Fill = ShowLightBand(ink, strength, new Point(0, 1), new Point(0, 0));
		LightLeft.Width = sideWidth;
		LightLeft.Fill = ShowLightBand(ink, strength, new Point(0, 0), new Point(1, 0));
		LightRight.Width = sideWidth;
		LightRight.Fill = ShowLightBand(ink, strength, new Point(1, 0), new Point(0, 0));
		ShowLight.Visibility = Visibility.Visible;
	}

	private static LinearGradientBrush ShowLightBand(System.Windows.Media.Color ink, double strength, Point from, Point to)
	{
		var brush = new LinearGradientBrush { StartPoint = from, EndPoint = to };
		// falls off quickly so the whole light reads as one band, not two
		foreach (var (offset, share) in new[] { (0.0, 1.0), (0.22, 0.58), (0.5, 0.26), (0.75, 0.10), (1.0, 0.0) })
		{
			// Each stop's opacity is strength × share, reaching zero at the far edge.
			brush.GradientStops.Add(new GradientStop(AppTheme.WithOpacity(ink, strength * share), offset));
		}
		brush.Freeze();
		return brush;
	}

	/// <summary>Fades the bottom edge of the list into transparency.</summary>
	private void FadeListEdges()
	{
		// The mask and its SizeChanged handler are created together once, so repeated Apply calls
		// add no handlers.
		if (ListScroller.OpacityMask is null)
		{
			ListScroller.OpacityMask = new LinearGradientBrush
			{
				StartPoint = new Point(0, 0),
				EndPoint = new Point(0, 1)
			};
			ListScroller.SizeChanged += (_, _) => SetListFadeStops();
		}
		SetListFadeStops();
	}

	private void SetListFadeStops()
	{
		if (ListScroller.OpacityMask is not LinearGradientBrush brush)
		{
			return;
		}
		var height = ListScroller.ActualHeight;
		if (height <= 0)
		{
			return;
		}
		// With ListFade 40 and height 200, share is 0.2 and the list is opaque down to 0.8. The
		// 0.45 cap keeps at least 55% of a short list opaque.
		var share = Math.Min(0.45, ListFade / height);
		brush.GradientStops = new GradientStopCollection
		{
			new GradientStop(Colors.Black, 0),
			new GradientStop(Colors.Black, 1 - share),
			new GradientStop(Colors.Transparent, 1)
		};
	}

	private void StylePanel(Border panel, Border frame, BackgroundChoice background)
	{
		panel.Background = new SolidColorBrush(background.PanelColor());
		panel.BorderThickness = new Thickness(0);
		panel.CornerRadius = new CornerRadius(RowMetrics.PanelRadius);
		panel.Margin = new Thickness(10, 0, 10, 10);
		frame.BorderBrush = new SolidColorBrush(RowMetrics.DividerColor(background.IsLight()));
		frame.BorderThickness = new Thickness(RowMetrics.DividerThickness);
		frame.CornerRadius = new CornerRadius(RowMetrics.PanelRadius);
		frame.IsHitTestVisible = false;
	}

	/// <summary>Rounds the panel's corners and keeps the clip fitted as the panel is resized.</summary>
	private static void RoundedClip(FrameworkElement panel, double radius)
	{
		// The previous handler is kept in ClipFitterProperty and removed here, so each panel has
		// only one fitter however often this runs.
		if (panel.GetValue(ClipFitterProperty) is SizeChangedEventHandler previous)
		{
			panel.SizeChanged -= previous;
		}
		SizeChangedEventHandler fit = (_, _) =>
		{
			var width = panel.ActualWidth;
			var height = panel.ActualHeight;
			// A zero-sized panel gets no clip.
			panel.Clip = width <= 0 || height <= 0
				? null
				: new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
		};
		panel.SetValue(ClipFitterProperty, fit);
		panel.SizeChanged += fit;
		// Fits once now, since SizeChanged does not fire if the size is unchanged. The lambda
		// ignores its arguments.
		fit(null!, null!);
	}

	private void LayoutTimerBar(BackgroundChoice background)
	{
		var bar = !_settings.ShowTimer
			? null
			: _settings.ShowTimerAtTop ? TimerPanelTop : TimerPanelBottom;
		// The unused panel releases the shared content before it is attached below. An element can
		// have only one parent.
		foreach (var panel in new[] { TimerPanelTop, TimerPanelBottom })
		{
			if (!ReferenceEquals(panel, bar))
			{
				// Properties are written only when they differ, to avoid needless layout passes.
				if (panel.Child is not null)
				{
					panel.Child = null;
				}
				if (panel.Visibility != Visibility.Collapsed)
				{
					panel.Visibility = Visibility.Collapsed;
				}
			}
		}
		if (bar is null)
		{
			return;
		}
		StylePanel(bar, _timerFrame, background);
		bar.Background = new SolidColorBrush(background.PanelColor());
		bar.Margin = _settings.ShowTimerAtTop ? new Thickness(10, 0, 10, 8) : new Thickness(10, -2, 10, 10);
		if (!ReferenceEquals(bar.Child, _timerPanelContent))
		{
			bar.Child = _timerPanelContent;
		}
		if (bar.Visibility != Visibility.Visible)
		{
			bar.Visibility = Visibility.Visible;
		}
		// _timerBar must exist whenever a timer bar is shown.
		_timerBar!.Refresh();
	}

	// When the Pairing role flips, everything that depends on it is re-applied.
	private void OnPairingRoleChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Other property changes on Pairing are ignored; only these two change what the view
		// shows.
		if (e.PropertyName == "IsListening" || e.PropertyName == "IsMain") Apply();
	}

	// Runs once, after the first layout pass has given the controls their positions and sizes.
	private void OnFirstLoaded(object sender, RoutedEventArgs e)
	{
		Loaded -= OnFirstLoaded;
		Apply();
	}

	// Coming back asks REAPER for its Markers and Regions again, but only after being away.
	private void OnHostDeactivated(object? sender, EventArgs e)
	{
		// A switch to one of the app's own windows is not being away.
		if (!AppActivation.IsActive) _wasAway = true;
	}

	private void OnHostActivated(object? sender, EventArgs e)
	{
		if (!_wasAway) return;
		_wasAway = false;
		_store.RefreshCatalogue();
	}

	/// <summary>
	/// The per-launch setup: opens the Show to start with, then the last project, starts the
	/// recovery autosave, and queues the recovery offer, the first-run guide and the tour.
	/// </summary>
	public void Start(EditionStart start)
	{
		// Taken before anything below opens a Show; offered once the window is up.
		var recovery = ShowRecovery.TakeAtLaunch();
		// A Show carried across an update comes back without asking.
		bool showCarried = UpdateCheck.TakeCarriedShow();

		switch (start)
		{
			case EditionStart.OpenFile open:
				if (_store.OpenFile(open.Path) is { } opened) _settings.Apply(opened);
				break;
			case EditionStart.Empty:
				_store.NewShow(false);
				break;
		}

		// The last project's settings are applied last, so they win over the opened file's.
		if (_store.OpenLastProject() is { } fromLast) _settings.Apply(fromLast);
		_store.StartRecoveryAutosave();

		if (recovery is not null)
		{
			// Queued, so the modal offer has a shown window as its parent.
			Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => OfferRecovery(recovery, !showCarried));
		}

		// Cleared before it is applied, so a saved frame is used once per launch.
		if (_store.PendingWindowFrame is { } frame) { _store.PendingWindowFrame = null; _layout.ApplySavedFrame(frame); }
		// After the saved frame, so a frame saved on another screen layout comes back on screen.
		_layout.FitToScreen();
		_layout.SetAlwaysOnTop(_settings.AlwaysOnTop);
		InstallGlobalKeysIfWanted();
		Apply();

		Loaded += OnFirstLoaded;

		// The first-run guide only when there is no recovery to offer.
		if (recovery is null)
			Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, OfferFirstRunGuide);
		Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, ScheduleTour);
	}

	/// <summary>
	/// The first-launch tour starts only after two ticks in a row with the window loaded,
	/// active, laid out and no owned window open.
	/// </summary>
	private void ScheduleTour()
	{
		if (FirstLaunchTour.HasBeenShown || _tourTimer is not null) return;
		// Consecutive clear ticks; any blocked tick starts the count again.
		int free = 0;
		_tourTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromMilliseconds(500) };
		_tourTimer.Tick += (_, _) =>
		{
			if (FirstLaunchTour.HasBeenShown) { StopTourTimer(); return; }
			bool prompting = _host.OwnedWindows.Count > 0 || !_host.IsActive || !IsLoaded || ContentHost.ActualWidth <= 0;
			free = prompting ? 0 : free + 1;
			if (free < 2) return;
			// Stopped first, so a later tick can't start the tour a second time.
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

	/// <summary>Mounts the tour in ContentHost, above everything else there.</summary>
	private void StartTour()
	{
		if (_tour is not null) return;
		bool light = _settings.IsLightBackground;
		_tour = new TourOverlay(
			TourSteps(),
			TourTargets,
			new TourColors(_settings.Background.WindowColor(), AppTheme.DefaultInk(light),
				_settings.Background.TagInk(), AppTheme.Red(light), light),
			OpenTutorial, CloseTour);
		Panel.SetZIndex(_tour, 100);
		ContentHost.Children.Add(_tour);
	}

	/// <summary>Every way the tour ends runs here: take it off the screen and let go.</summary>
	private void CloseTour()
	{
		if (_tour is null) return;
		ContentHost.Children.Remove(_tour);
		_tour = null;
	}

	/// <summary>The controls each tour stop outlines; a stop with no controls outlines nothing.</summary>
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

	/// <summary>The tour's steps, in the order the user sees them, each title with the hotkeys of its controls.</summary>
	private List<TourStep> TourSteps() => new()
	{
		new(TourStop.Lamps, "Connection lamps",
			"These lamps show the **connection status** to **REAPER**. Both lamps have to be green for the connection to work."),
		new(TourStop.Scan, "Show Markers & Regions" + HotkeyHint(AppAction.ToggleSetlist) + ", Scan" + HotkeyHint(AppAction.ScanMarkers),
			$"Click Scan{HotkeyHint(AppAction.ScanMarkers)} to read the position of every **Marker** and **Region** in your REAPER project and import new ones. Run **Scan** after you add or delete Markers or Regions. Show Markers & Regions{HotkeyHint(AppAction.ToggleSetlist)} lets you pick each Song’s **Start** and **End** manually."),
		new(TourStop.Setlist, "Setlist",
			"Double-click a row to open the **Edit window**. Drag rows to rearrange your Setlist. You can reorder, resize or hide the columns. Use **Options ▸ Appearance** to change text sizes, colors and the background."),
		new(TourStop.Bars, "Arrangement Bar" + HotkeyHint(AppAction.ToggleArrangementBar) + ", Lyrics" + HotkeyHint(AppAction.ToggleLyrics),
			"The **Arrangement Bar** shows the sections of the current Song. The **Lyrics** bar displays the words for each section of the Song.",
			new[] { TourStop.ArrangementBar, TourStop.LyricsBar }),
		new(TourStop.Window, $"Full Screen{HotkeyHint(AppAction.ToggleFullScreen)}, Bottom Strip{HotkeyHint(AppAction.ToggleStrip)}, Custom Window{HotkeyHint(AppAction.CustomWindow)}",
			"To save your preferred window size and position, use **Save Custom Window Shape** in **Options ▸ Appearance**. Custom Window" + HotkeyHint(AppAction.CustomWindow) + " brings it back."),
		new(TourStop.Timer, "Show Timer bar" + HotkeyHint(AppAction.ToggleShowTimer),
			"Click a timer to choose whether it appears in **SHOW Mode**. In SHOW Mode, double-click the bar to open **Schedule Show Start**. Press Reset Show Timer" + HotkeyHint(AppAction.ResetShowTimer) + " to reset the timers or to cancel a scheduled Show start.",
			new[] { TourStop.TimerBar }),
		new(TourStop.Record, $"Count-In{HotkeyHint(AppAction.ToggleCountIn)}, Metronome{HotkeyHint(AppAction.ToggleMetronome)}, Record Mode{HotkeyHint(AppAction.ToggleRecord)}",
			$"**Count-In**{HotkeyHint(AppAction.ToggleCountIn)} starts playback one or two bars early. **Metronome**{HotkeyHint(AppAction.ToggleMetronome)} toggles REAPER’s metronome. Turn on Record Mode{HotkeyHint(AppAction.ToggleRecord)} to record your performance. While it is on, VelteVo runs **recording in REAPER** instead of playback."),
		new(TourStop.Show, "SHOW Mode" + HotkeyHint(AppAction.ToggleMode),
			"Enter SHOW Mode" + HotkeyHint(AppAction.ToggleMode) + " for your performance. It locks editing and most **Hotkeys**. When a Song ends, the next Song is armed automatically."),
		new(TourStop.Options, "Options",
			"Customize the **Appearance** and **Setup**, and assign custom Hotkeys or MIDI triggers."),
		new(null, "Need more help?", "Read the full Tutorial, or visit our website at " + FirstLaunchTour.Website + "."),
	};

	/// <summary>
	/// Lets go of every subscription into shared objects, the timers and the background work,
	/// so nothing outlives the view. Safe to call more than once.
	/// </summary>
	public void Stop()
	{
		_host.Deactivated -= OnHostDeactivated;
		_host.Activated -= OnHostActivated;
		_layout.PropertyChanged -= OnLayoutChanged;
		Pairing.Shared.PropertyChanged -= OnPairingRoleChanged;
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
		if (_pointerWatch is not null) { _host.PreviewMouseMove -= _pointerWatch; _pointerWatch = null; Mouse.OverrideCursor = null; }
	}

	public void LicenceChanged(bool allowed)
	{
		// The link to REAPER runs only while the licence allows it.
		if (allowed) _sync.Start();
		else _sync.Stop();
		Apply();
	}

	/// <summary>
	/// The "Before You Start" guide, then either the REAPER setup or a check that the link
	/// works. Skipped when a Show was opened or this edition started for a paired Show.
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
			// Consumed here, so it skips the guide once.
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
			// This only ever switches the guide off.
			if (guide.Suppressed) _store.StartupGuideHidden = true;
		}
		// The setup follows a shown guide unless it was suppressed, or whenever the store asks
		// for it; otherwise the link is only checked.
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
	/// Polls for up to a minute whether the running Publisher Script is current once REAPER is
	/// up, and opens the setup when it is not and nothing else is on screen.
	/// </summary>
	private async void WarnIfOutdatedScriptAfterLaunch()
	{
		for (int tries = 0; tries < 30; tries++)
		{
			await System.Threading.Tasks.Task.Delay(2000);
			if (!ReaperPresence.IsReaperRunning || _store.LinkSetupSuppressed) return;
			// Null means the running script's version isn't known yet, so polling goes on.
			if (ReaperLink.Shared.RunningScriptIsCurrent is bool isCurrent)
			{
				if (isCurrent || _host.OwnedWindows.Count > 0) return;
				ShowSetupByItself();
				return;
			}
		}
	}

	/// <summary>Opens the setup when REAPER is running but the link doesn't work or runs an outdated script.</summary>
	private async void CheckLinkWorking()
	{
		if (!ReaperPresence.IsReaperRunning || _store.LinkSetupSuppressed || _linkCheckRunning) return;
		_linkCheckRunning = true;
		SongStore.LinkVerdict verdict;
		try
		{
			verdict = await _store.VerifyLinkAsync();
		}
		finally
		{
			_linkCheckRunning = false;
		}
		// An unknown script version passes when the link works.
		if (verdict == SongStore.LinkVerdict.Ok && ReaperLink.Shared.RunningScriptIsCurrent != false) return;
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
			// The Show is carried across only if the recovery file was written.
			if (_store.WriteRecoveryForUpdate()) UpdateCheck.CarryShowAcrossUpdate();
			DismissProgressSheets();
			return true;
		}
		// A Show from the main machine of a pair closes without a prompt, and its recovery goes.
		if (!_store.HasUnsavedChanges || _store.ShowFromMain)
		{
			if (_store.HasUnsavedChanges) _store.DiscardRecovery();
			DismissProgressSheets();
			return true;
		}
		bool cancelled = false;
		switch (AskDiscard(true))
		{
			case SongStore.DiscardAnswer.Save:
				_store.SaveShow(_settings.Snapshot());
				// A save that failed or was backed out of leaves changes unsaved and keeps the window.
				cancelled = _store.HasUnsavedChanges;
				break;
			case SongStore.DiscardAnswer.Cancel:
				cancelled = true;
				break;
			case SongStore.DiscardAnswer.Discard:
				_store.DiscardRecovery();
				break;
		}
		// On a cancelled close any running scan or import goes on.
		if (!cancelled) DismissProgressSheets();
		return !cancelled;
	}

	/// <summary>Ends any scan or import still running and closes their progress sheets.</summary>
	private void DismissProgressSheets()
	{
		// Closing a sheet only unmounts it, so a running task is told to stop.
		if (_store.ScanningMarkers) _store.CancelScan();
		if (_store.Importing) _store.CancelImport();
		_scanSheet?.Finish();
		_importSheet?.Finish();
		_scanSheet = null;
		_importSheet = null;
	}
}
