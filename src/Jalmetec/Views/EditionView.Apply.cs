using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Model;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelteVo.Jalmetec.Views;

public sealed partial class EditionView
{
 private void Apply()
 {
  // A call that arrives while a rebuild is running returns at once. The finally block clears the
  // flag even if a step throws, so later calls are not blocked.
  if (_rebuilding)
   return;
  _rebuilding = true;
  try
  {
   var background = _settings.Background;
   var light = background.IsLight();
   PublishChromeBrushes(background);
   Root.Background = Brushes.Transparent;
   RefreshMenuBar();

   // The list's position stripe (and the record light's inset) sits inside a gutter that
   // rows and header draw nothing in.
   var gutter = RowMetrics.ListGutter;
   // The right padding is 26 + gutter + 10. With a gutter of 12 that is 38 on the left and 48 on
   // the right.
   ToolbarHost.Padding = new Thickness(26 + gutter, 8, 26 + gutter + 26 - 16, 8);
   ToolbarHost.Background = Brushes.Transparent;
   // The exit cross sits inside that gutter.
   ExitShowButton.Margin = new Thickness(0, 0, 16 + gutter - 10, 0);

   var tint = new SolidColorBrush(_settings.TextColor);
   // The record icon turns red while recording is armed. Every other icon takes the text colour.
   foreach (var (button, icon) in _icons)
   {
    IconTint.Tint(icon,
     button == RecordButton && _store.RecordArmed ? new SolidColorBrush(AppTheme.Red(light)) : tint);
   }
   var fullScreen = _layout.IsFullScreen ? Icons.ExitFullScreen() : Icons.FullScreen();
   IconTint.Tint(fullScreen, tint);
   // A new icon object is built on every pass, so the map entry is replaced. Later tint passes
   // then reach the icon that is actually shown.
   _icons[FullScreenButton] = fullScreen;
   FullScreenButton.Content = fullScreen;

   var performing = _store.CurrentMode == SongStore.Mode.Show;
   BuildRecordChip(light, performing);

   ScanButton.ToolTip = _store.Scanning ? "Scanning…"
                              : Tooltip(AppAction.ScanMarkers, description: "Reads the position of every Locator and imports any new ones.");
   ScanButton.IsEnabled = !_store.EditingLocked && !_store.Scanning;
   // A toggle that is off is dimmed to 0.45 rather than hidden.
   _icons[SetlistButton].Opacity = _setlistView ? 1 : 0.45;
   SetlistButton.IsEnabled = !SongStore.ListenerLocked;
   // The tooltip carries the alternative: what the click switches to.
   SetlistButton.ToolTip = Tooltip(AppAction.ToggleSetlist, exit: _setlistView ? "Show Notes" : "Show Locators");
   RecordButton.IsEnabled = !_store.EditingLocked || _store.RecordArmed;
   RecordButton.ToolTip = Tooltip(AppAction.ToggleRecord,
    description: "Play records in Jalmetec Live instead of starting playback.");

   _icons[MetronomeButton].Opacity = _store.MetronomeOn == true ? 1 : 0.45;
   MetronomeButton.IsEnabled = !SongStore.ListenerLocked;
   MetronomeButton.ToolTip = Tooltip(AppAction.ToggleMetronome,
    performing ? null : "Turns the metronome in Jalmetec Live on or off.");
   ApplyCountInKey();
   FullScreenButton.ToolTip = Tooltip(AppAction.ToggleFullScreen,
    exit: _layout.IsFullScreen ? "Exit Full Screen" : null);
   StripButton.ToolTip = Tooltip(AppAction.ToggleStrip,
    description: _layout.IsStrip ? null : "Shrinks the window to a strip along the bottom of the screen.",
    exit: _layout.IsStrip ? "Restore Window" : null);
   ShowTimerButton.ToolTip = Tooltip(AppAction.ToggleShowTimer,
    description: "Shows a bar of timers beside the Setlist.");
   _icons[ShowTimerButton].Opacity = _settings.ShowTimer ? 1 : 0.45;
   ShowTimerButton.IsEnabled = !SongStore.ListenerLocked;
   _icons[ArrangementButton].Opacity = _settings.ArrangementBar ? 1 : 0.45;
   ArrangementButton.IsEnabled = !SongStore.ListenerLocked;
   ArrangementButton.ToolTip = Tooltip(AppAction.ToggleArrangementBar);
   ApplyLyricsKey();
   ShowTimerResetButton.ToolTip = Tooltip(AppAction.ResetShowTimer,
    description: "Resets the Show Timer to zero.");
   OptionsButton.ToolTip = "Options";
   // Reset stays available while time has built up or the timer is not stopped, including a
   // running timer still at zero.
   ShowTimerResetButton.IsEnabled = _store.ShowTimer.TotalSeconds > 0 || _store.ShowTimer.State != ShowTimer.ShowState.Idle;
   ApplyTitle();

   _modeChip.Update(_store.CurrentMode, _settings, SongStore.ListenerLocked);
   var (modeStatus, modeAction) = ModeChip.TooltipParts();
   _modeChip.ToolTip = Tooltip(AppAction.ToggleMode, modeAction, modeStatus);
   ModeChipHost.Visibility = performing ? Visibility.Collapsed : Visibility.Visible;
   // In SHOW the exit cross shows only without a planned start; otherwise it keeps its space.
   ExitShowButton.Visibility = !performing ? Visibility.Collapsed
    : _store.PlannedStart == null && !SongStore.ListenerLocked ? Visibility.Visible : Visibility.Hidden;
   ExitShowButton.ToolTip = Tooltip(AppAction.ToggleMode, exit: "Exit SHOW Mode");
   // Any pending hide of the exit cross is stopped, so it cannot act after the visibility set
   // below.
   _exitCrossHide.Stop();
   ShowExitCross(performing && Toolbar.IsMouseOver, false);
   IconTint.Tint(_icons[ExitShowButton], new SolidColorBrush(AppTheme.WithOpacity(_settings.TextColor, 0.6)));
   // In SHOW the metronome and record keys stay as status marks. They appear only while on and
   // ignore the mouse. The other utility keys collapse.
   foreach (UIElement child in UtilityKeys.Children)
    if (child != MetronomeButton && child != RecordButton)
     child.Visibility = performing ? Visibility.Collapsed : Visibility.Visible;
   var markStyle = (Style)Application.Current.Resources[performing ? "ToolbarMark" : "ToolbarButton"];
   MetronomeButton.Style = markStyle;
   MetronomeButton.Margin = new Thickness(performing ? 3 : 0, 0, 0, 0);
   RecordButton.Style = markStyle;
   MetronomeButton.Visibility = performing && _store.MetronomeOn != true ? Visibility.Collapsed : Visibility.Visible;
   RecordButton.Visibility = performing && !_store.RecordArmed ? Visibility.Collapsed : Visibility.Visible;
   RecordButton.IsHitTestVisible = !performing;
   RecordButton.Background = Brushes.Transparent; // Button's default chrome would box the circle in gray

   Toolbar.Height = performing ? 22 : 38;

   _lights.Refresh();
   _pairLamp.ShowMode = _store.CurrentMode == SongStore.Mode.Show;
   _pairLamp.Refresh();
   if (_host is MainWindow shared)
    shared.StyleCaption(background.WindowColor(), _settings.TextColor, performing, _layout.IsFullScreen);

   MenuShowTimerToggle.IsChecked = _settings.ShowTimer;
   var listenerLocked = SongStore.ListenerLocked;
   var editingLocked = _store.EditingLocked;
   MenuNew.IsEnabled = !listenerLocked;
   MenuOpen.IsEnabled = !listenerLocked;
   MenuUndo.IsEnabled = _store.CanUndo && !listenerLocked;
   MenuRedo.IsEnabled = _store.CanRedo && !listenerLocked;
   MenuAddSong.IsEnabled = !editingLocked;
   MenuAddNoteRow.IsEnabled = !editingLocked;
   MenuShowTimerToggle.IsEnabled = !listenerLocked;
   MenuImportLocators.IsEnabled = !listenerLocked;
   var hasSong = _store.CurrentSong != null;
   var songEditing = hasSong && _store.CurrentMode != SongStore.Mode.Show;
   var canEditSong = songEditing && !editingLocked;
   MenuCopySong.IsEnabled = songEditing;
   MenuPasteSong.IsEnabled = canEditSong && _store.HasCopiedSong;
   MenuDuplicate.IsEnabled = canEditSong;
   MenuDelete.IsEnabled = canEditSong;
   MenuSelectAll.IsEnabled = _store.CurrentMode != SongStore.Mode.Show;
   MenuDelete.Header = _store.DeleteCount > 1 ? "De_lete Songs" : "De_lete Song";
   // This mirrors the scan button's state, so it must run after ScanButton.IsEnabled is set above.
   MenuScan.IsEnabled = ScanButton.IsEnabled;
   RebuildRecentMenu();

   StylePanel(ListPanel, ListFrame, background);
   FadeListEdges();
   ApplyShowLight(background);
   RoundedClip(ListPanel, RowMetrics.PanelRadius);
   // Before the first layout the panel has no width, so the backdrop keeps its previous area. Its
   // height is at least the panel area minus the panel's bottom margin of 10.
   if (ListPanel.ActualWidth > 0)
   {
    _backdrop.Area = new Size(ListPanel.ActualWidth,
     Math.Max(ListPanel.ActualHeight, PanelArea.ActualHeight - 10));
    _backdrop.AreaOffset = new Vector(0,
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
   // Rows were just rebuilt, so a row being dragged is lifted again and its gaps are redrawn.
   if (_drag != null)
   {
    MoveLiftedRow();
    ApplyGaps(false);
   }
  }
  finally { _rebuilding = false; }
 }
 private void RefreshOverview(bool light)
 {
  // The footer is hidden in SHOW and not refreshed.
  if (_store.CurrentMode == SongStore.Mode.Show) { OverviewFooter.Visibility = Visibility.Collapsed; return; }
  OverviewFooter.Visibility = Visibility.Visible;
  OverviewFooter.BorderBrush = new SolidColorBrush(RowMetrics.DividerColor(light));
  var songs = _store.Songs.Where(s => !s.IsNoteRow && s.Enabled).ToList();
  // OfType<int> keeps only the known lengths. With 3 enabled songs and 2 known lengths, the label
  // shows the sum of the two plus the missing note. With none known, it shows only the count.
  var lengths = songs.Select(_store.SongLengthSeconds).OfType<int>().ToList();
  // The total covers the songs whose length is known; a note says when some are missing.
  var text = $"{songs.Count} Song{(songs.Count == 1 ? "" : "s")}";
  if (lengths.Count > 0)
  {
   text += " — " + Song.FormatLength(lengths.Sum());
   if (lengths.Count < songs.Count)
    text += " (Song durations are missing)";
  }
  OverviewLabel.Text = text;
  OverviewLabel.FontFamily = RowMetrics.DigitFont;
  RowMetrics.TabularDigits(OverviewLabel);
  OverviewLabel.Foreground = new SolidColorBrush(
   RowMetrics.SecondaryInk(_settings.IsLightBackground, _settings.Background.PanelColor()));
  // This matches only when a pair is present. The numbers are shown as the store gives them.
  if (_store.OverlappingSongs is var (first, second))
  {
   OverlapLabel.Text = $"Songs {first} and {second} overlap. Check Locators.";
   OverlapLabel.Foreground = new SolidColorBrush(AppTheme.Red(light));
   OverlapLabel.Visibility = Visibility.Visible;
  }
  else
   OverlapLabel.Visibility = Visibility.Collapsed;
 }
 private void ApplyShowLight(BackgroundChoice background)
 {
  // The glow appears only when SHOW, playback and the vignette setting are all on.
  if (_store.CurrentMode != SongStore.Mode.Show || !_store.IsPlaying || !_settings.PlaybackVignette)
  { ShowLight.Visibility = Visibility.Collapsed; return; }

  // Proportional to the window, but capped at an absolute distance: past it the rest of
  // the screen keeps its colour instead of taking on more of the red.
  var reach = Math.Min(ContentHost.ActualWidth, ContentHost.ActualHeight);
  // The host has no size before layout, so nothing is sized then.
  if (reach <= 0) return;
  // At 1000×600 the reach is 600 and the depth is 108, giving sides of 48 and a top of 88. At 300
  // the depth is 54, giving sides of 48 and a top of 54.
  var depth = reach * RowMetrics.ShowLightMaxShare;
  var thin = Math.Min(RowMetrics.ShowLightReach, depth);
  var thick = Math.Min(RowMetrics.ShowLightTopReach, depth);
  var ink = AppTheme.Red(background.IsLight());
  var strength = background.ShowLightStrength();
  LightTop.Height = thick;
  LightTop.Fill = ShowLightBand(ink, strength, new Point(0, 0), new Point(0, 1));
  LightBottom.Height = thin;
  LightBottom.Fill = ShowLightBand(ink, strength, new Point(0, 1), new Point(0, 0));
  LightLeft.Width = thin;
  LightLeft.Fill = ShowLightBand(ink, strength, new Point(0, 0), new Point(1, 0));
  LightRight.Width = thin;
  LightRight.Fill = ShowLightBand(ink, strength, new Point(1, 0), new Point(0, 0));
  ShowLight.Visibility = Visibility.Visible;
 }
 /// The red fades in steps rather than along a straight opacity ramp, which would show as
 /// a visible band; the endpoint is fully transparent. Frozen.
 private static LinearGradientBrush ShowLightBand(Color ink, double strength, Point from, Point to)
 {
  var brush = new LinearGradientBrush { StartPoint = from, EndPoint = to };
  // Each stop's opacity is strength times share, falling from full strength at the edge to zero at
  // the far end.
  foreach (var (offset, share) in new[] { (0.0, 1.0), (0.22, 0.58), (0.50, 0.26), (0.75, 0.10), (1.0, 0.0) })
   brush.GradientStops.Add(new GradientStop(AppTheme.WithOpacity(ink, strength * share), offset));
  brush.Freeze();
  return brush;
 }
 /// The list fades its rows into the panel at its bottom edge. The list is re-measured as
 /// the window is dragged, so the ramp keeps the same distance from the edge as the size changes.
 private void FadeListEdges()
 {
  // The mask and its SizeChanged handler are made once. Later calls only reset the stops.
  if (ListScroller.OpacityMask == null)
  {
   ListScroller.OpacityMask = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
   ListScroller.SizeChanged += (_, _) => SetListFadeStops();
  }
  SetListFadeStops();
 }
 private void SetListFadeStops()
 {
  if (ListScroller.OpacityMask is not LinearGradientBrush brush) return;
  var height = ListScroller.ActualHeight;
  if (height <= 0) return;
  // The fade is a fixed distance given as a fraction of the height. If ListFade were 40 on a
  // 400-high list, the fade would begin at 0.9. The cap keeps it to the bottom 45% of a short
  // list.
  var fraction = Math.Min(0.45, ListFade / height);
  brush.GradientStops = new GradientStopCollection
  {
   new(Colors.Black, 0), new(Colors.Black, 1 - fraction), new(Colors.Transparent, 1)
  };
 }
 private void StylePanel(Border panel, Border frame, BackgroundChoice background)
 {
  panel.Background = new SolidColorBrush(background.PanelColor());
  panel.BorderThickness = new(0);
  panel.CornerRadius = new(RowMetrics.PanelRadius);
  panel.Margin = new(10, 0, 10, 10);
  frame.BorderBrush = new SolidColorBrush(RowMetrics.DividerColor(background.IsLight()));
  frame.BorderThickness = new(RowMetrics.DividerThickness);
  frame.CornerRadius = new(RowMetrics.PanelRadius);
  frame.IsHitTestVisible = false;
 }
 /// <summary>
 /// Clips the panel to rounded corners. The clip is re-made as the panel's size changes;
 /// the handler of an earlier call is replaced.
 /// </summary>
 private static void RoundedClip(FrameworkElement panel, double radius)
 {
  // The handler is kept in ClipFitterProperty, so repeated calls from Apply replace it instead of
  // stacking handlers.
  if (panel.GetValue(ClipFitterProperty) is SizeChangedEventHandler previous)
   panel.SizeChanged -= previous;
  SizeChangedEventHandler fit = (_, _) =>
  {
   // The clip is inset by half a pixel on each side. A panel under 1 pixel in either direction
   // gets no clip.
   var rect = new Rect(0.5, 0.5, Math.Max(0, panel.ActualWidth - 1), Math.Max(0, panel.ActualHeight - 1));
   panel.Clip = rect.Width > 0 && rect.Height > 0 ? new RectangleGeometry(rect, radius, radius) : null;
  };
  panel.SetValue(ClipFitterProperty, fit);
  panel.SizeChanged += fit;
  // SizeChanged does not fire while the size stays the same, so the clip is fitted once now.
  fit(null, null);
 }

 /// <summary>
 /// Puts the Show Timer content in whichever slot the settings say, top or bottom; the
 /// other slot is emptied and collapsed. With the Show Timer off, both slots are collapsed.
 /// </summary>
 private void LayoutTimerBar(BackgroundChoice background)
 {
  var fill = !_settings.ShowTimer ? null
   : _settings.ShowTimerAtTop ? TimerPanelTop : TimerPanelBottom;
  // The content is a single element moved between the slots. The other slot must let go of it
  // before it is assigned below, since a WPF element can have only one parent.
  foreach (var slot in new[] { TimerPanelTop, TimerPanelBottom })
  {
   // Properties are written only when they differ, so an unchanged layout is not invalidated.
   if (slot == fill)
    continue;
   if (slot.Child != null)
    slot.Child = null;
   if (slot.Visibility != Visibility.Collapsed)
    slot.Visibility = Visibility.Collapsed;
  }
  if (fill is not { } box)
   return;
  StylePanel(box, _timerFrame, background);
  box.Background = new SolidColorBrush(background.PanelColor());
  box.Margin = _settings.ShowTimerAtTop
   ? new Thickness(10, 0, 10, 8)
   : new Thickness(10, -2, 10, 10);
  if (box.Child != _timerPanelContent)
   box.Child = _timerPanelContent;
  if (box.Visibility != Visibility.Visible)
   box.Visibility = Visibility.Visible;
  _timerBar.Refresh();
 }
 private void BuildArrangementBar()
 {
  // The grip that drags the bar's height sits in the list panel's grid rather than on the bar itself.
  _arrangementContent.Children.Add(_arrangementBar);
  // The grip is added only when the panel's child is a Grid. Otherwise the bar has no grip.
  if (ListPanel.Child is Grid gripRow)
   gripRow.Children.Add(_arrangementBar.ResizeGrip);
  _arrangementBar.Motion = () =>
  {
   var motion = _store.PlaybackProgress;
   // The fraction is sampled at the moment the bar asks, not when the progress was stored.
   return motion == null ? null
    : (motion.Value.Song, motion.Value.FractionAt(Stopwatch.GetTimestamp()));
  };
  _arrangementBar.StoppedAt = () =>
  {
   return _store.CurrentSong is { } song ? _store.StoppedLineFraction(song) : null;
  };
  _arrangementBar.Rename = (id, name) => _store.SetSectionName(id, name);
  _arrangementBar.ToggleLoop = id =>
  {
   if (_store.CurrentSong is { } song)
    _store.ToggleSectionLoop(song, id);
  };
  _arrangementBar.SetColor = (id, raw) => _store.SetSectionColor(id, raw);
  _arrangementBar.Select = id => _store.SelectSection(id);
  _arrangementBar.Play = id => _store.PlaySection(id);
  _arrangementBar.JumpingTo = () => _store.JumpingSectionMarker;
  _arrangementBar.QueuedAfterLoop = () => _store.IsSectionQueuedAfterLoop;
  _arrangementBar.LineLimit = () => _store.CurrentSong is { } song ? _store.LoopLineLimit(song) : null;
  // A move to where the bar already is changes nothing.
  _arrangementBar.MoveRequested = up =>
  {
   // Nothing happens while editing is locked or when the bar is already on the requested side. In
   // that case no undo step is recorded.
   if (_store.EditingLocked || _settings.ArrangementBarAtTop == up) return;
   _store.RecordUndo(false);
   _settings.ArrangementBarAtTop = up;
  };
  // 46 is used when no height has been stored.
  _arrangementBar.HeightNow = () => Defaults.Double("arrangementBarHeight", 46);
  // The stored height is what the next open starts at; the container follows at once.
  _arrangementBar.HeightChanged = height =>
  {
   _store.RecordUndo(true);
   Defaults.Set("arrangementBarHeight", height);
   if (_arrangementContent.Parent is Border clipBox)
    clipBox.Height = height;  // follows the bar in whichever row it is parked at
  };
  // The layout is bumped once at the end of a resize, not on every height step.
  _arrangementBar.ResizeEnded = () => _settings.BumpLayout();
 }
}
