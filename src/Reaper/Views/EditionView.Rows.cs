/*
 * Connects the arrangement bar to the song store and settings, places it in the top or bottom
 * slot, builds the recent-files menu, hotkey tooltips and a show-start scheduling dialog, and
 * redraws the song list from a pool of reusable row controls. RefreshRows works out the
 * per-refresh values once (columns, widths, fractions, fills) and hands each pooled row a
 * RowContext. It then collapses the unused rows and calls AutoScroll. AutoScroll glides the list
 * toward the queued or current song and records the target in _scrolledTo so each target scrolls
 * only once. UpdateTitleMinimum skips its text measuring whenever row size, names and tags are
 * unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Brushes = System.Windows.Media.Brushes;
using Pen = System.Windows.Media.Pen;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Views;

public sealed partial class EditionView : UserControl, IEditionView
{
    /// <summary>
    /// The bar never reads the store itself; every callback here closes over _store or _settings.
    /// Motion returns the playing song and its progress fraction sampled at the current Stopwatch
    /// timestamp, or null when there is no playback progress.
    /// </summary>
    private void BuildArrangementBar()
    {
        _arrangementContent.Children.Add(_arrangementBar);
        // The resize grip goes into the list's own grid rather than the bar's content; if
        // ListPanel's child is not a Grid, no grip is attached.
        if (ListPanel.Child is Grid listGrid)
            listGrid.Children.Add(_arrangementBar.ResizeGrip);
        _arrangementBar.Motion = () => _store.PlaybackProgress is { } m
            ? (m.Song, m.FractionAt(System.Diagnostics.Stopwatch.GetTimestamp()))
            : null;
        _arrangementBar.StoppedAt = () => _store.CurrentSong is { } c
            ? _store.StoppedLineFraction(c) : null;
        _arrangementBar.Rename = (id, name) => _store.SetSectionName(id, name);
        _arrangementBar.ToggleLoop = id =>
        {
            if (_store.CurrentSong is { } c) _store.ToggleSectionLoop(c, id);
        };
        _arrangementBar.SetColor = (id, raw) => _store.SetSectionColor(id, raw);
        _arrangementBar.Select = id => _store.SelectSection(id);
        _arrangementBar.Play = id => _store.PlaySection(id);
        _arrangementBar.JumpingTo = () => _store.JumpingSectionMarker;
        _arrangementBar.QueuedAfterLoop = () => _store.IsSectionQueuedAfterLoop;
        _arrangementBar.LineLimit = () => _store.CurrentSong is { } c
            ? _store.LoopLineLimit(c) : null;
        // A request for the side the bar already occupies, or any request while editing is locked,
        // returns before RecordUndo, so no undo entry is made for a no-op. Undo is recorded before
        // the setting changes.
        _arrangementBar.MoveRequested = up =>
        {
            if (_store.EditingLocked || _settings.ArrangementBarAtTop == up) return;
            _store.RecordUndo(false);
            _settings.ArrangementBarAtTop = up;
        };
        _arrangementBar.HeightNow = () => Defaults.Double(AppSettings.ArrangementBarHeightKey, AppSettings.DefaultArrangementBarHeight);
        // The height is stored under the same Defaults key that HeightNow and LayoutArrangementBar
        // read, and the host border is resized directly; the layout bump waits for ResizeEnded.
        _arrangementBar.HeightChanged = height =>
        {
            _store.RecordUndo(true);
            Defaults.Set(AppSettings.ArrangementBarHeightKey, height);
            if (_arrangementContent.Parent is Border host)
                host.Height = height;
        };
        _arrangementBar.ResizeEnded = () => _settings.BumpLayout();
    }

    /// <summary>
    /// The host is null when the bar is turned off, so both slots are emptied and collapsed;
    /// otherwise only the slot not chosen is emptied.
    /// </summary>
    private void LayoutArrangementBar(BackgroundChoice background)
    {
        var host = !_settings.ArrangementBar ? null
            : _settings.ArrangementBarAtTop ? ArrangementPanelTop
            : ArrangementPanelBottom;
        foreach (var slot in new[] { ArrangementPanelTop, ArrangementPanelBottom })
        {
            if (slot == host) continue;
            // Each property is written only when it differs from the value wanted.
            if (slot.Child != null) slot.Child = null;
            if (slot.Visibility != Visibility.Collapsed) slot.Visibility = Visibility.Collapsed;
        }
        if (host is not { } live) return;
        StylePanel(live, _arrangementFrame, background);
        // StylePanel runs first, and its background is then overridden with transparent.
        live.Background = Brushes.Transparent;
        // At the top the bar keeps an 8 gap below it; at the bottom it is pulled up by 2 and keeps
        // 10 below.
        live.Margin = _settings.ArrangementBarAtTop
            ? new Thickness(10, 0, 10, 8)
            : new Thickness(10, -2, 10, 10);
        live.Height = Defaults.Double(AppSettings.ArrangementBarHeightKey, AppSettings.DefaultArrangementBarHeight);
        // The content is reparented only when the chosen slot does not already hold it.
        if (!ReferenceEquals(live.Child, _arrangementContent)) live.Child = _arrangementContent;
        if (live.Visibility != Visibility.Visible) live.Visibility = Visibility.Visible;
        var light = background.IsLight();
        var song = _store.CurrentSong;
        // Editing is offered only in Check mode while the listener lock is off, and gray is left
        // out of the colour palette.
        _arrangementBar.Show(new ArrangementBarState
        {
            Sections = song is { } s ? _store.ArrangementSections(s) : Array.Empty<ArrangementBarSection>(),
            SongId = song?.Id,
            Playing = _store.IsPlaying,
            Edit = _store.CurrentMode == SongStore.Mode.Check && !SongStore.ListenerLocked,
            CanLoop = true,
            AtTop = _settings.ArrangementBarAtTop,
            Ink = _settings.DefaultInk,
            LoopInk = background.LampInk(),
            Looping = song is { } lp && _store.IsLooping(lp),
            Light = light,
            Fill = background.PanelColor(),
            Outline = RowMetrics.DividerColor(light),
            OutlineWidth = RowMetrics.DividerThickness,
            PanelRadius = RowMetrics.PanelRadius,
            Palette = [.. NamedColor.All
                .Where(c => c != NamedColor.Gray)
                .Select(c => new ArrangementColorChoice(
                    c.Raw(), c.Label(), c.Resolve(light)))],
            ResolveColor = raw => NamedColorExtensions.Parse(raw).Resolve(light),
            PlayingWash = AppTheme.Red(light).WithOpacity(0.45),
            SelectionTint = _settings.SelectionColor.Wash(light),
            Cued = song is { } cs ? _store.CuedMarker(cs) : null,
            Queued = song is { } qs ? _store.QueuedMarker(qs) : null,
            CountingIn = song is { } cis ? _store.CountingInMarker(cis) : null,
        });
    }

    // MARK: - Shell behaviors

    private void RebuildRecentMenu()
    {
        // The menu is rebuilt from scratch each time; every item shows the file name, carries the
        // full path as tooltip and opens that full path.
        MenuRecent.Items.Clear();
        foreach (var path in _store.RecentFiles)
        {
            var item = new MenuItem { Header = Path.GetFileName(path), ToolTip = path };
            item.Click += (_, _) => _shell.Open(path);
            MenuRecent.Items.Add(item);
        }
        // The separator and Clear item appear only when there is at least one recent file; Clear
        // rebuilds the menu, which then ends up empty and disabled.
        if (MenuRecent.Items.Count > 0)
        {
            MenuRecent.Items.Add(new Separator());
            var clear = new MenuItem { Header = "_Clear Menu" };
            clear.Click += (_, _) => { _store.ClearRecentFiles(); RebuildRecentMenu(); };
            MenuRecent.Items.Add(clear);
        }
        MenuRecent.IsEnabled = MenuRecent.Items.Count > 0 && !SongStore.ListenerLocked;
    }

    private string Tooltip(AppAction action, string? detail = null, string? title = null)
    {
        // For example, with no title, an action label "Play", a hotkey shown as "Space" and detail
        // "from start", the result is "Play (Space) — from start"; with no hotkey the parentheses
        // are dropped.
        var head = _settings.Hotkey(action) is { } h ? $"{title ?? action.Label()} ({h.Display})" : (title ?? action.Label());
        return detail is null ? head : $"{head} — {detail}";
    }

    private void ShowExitCross(bool on, bool animate = true)
    {
        // Hit testing switches at once, so a fading-out cross cannot be clicked.
        ExitShowButton.IsHitTestVisible = on;
        if (animate)
            ExitShowButton.BeginAnimation(OpacityProperty, new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(150)));
        else
        {
            // A running animation overrides the local Opacity value, so it is removed before the
            // value is set directly.
            ExitShowButton.BeginAnimation(OpacityProperty, null);
            ExitShowButton.Opacity = on ? 1 : 0;
        }
    }

    private void ScheduleShowStart()
    {
        // When the store cannot schedule a start, no dialog is shown.
        if (!_store.CanScheduleShowStart) return;
        var sheet = new SheetWindow(_host, _settings, "Schedule Show Start", 300);
        var field = MacKit.TextField(_settings, 76);
        field.FontFamily = RowMetrics.DigitFont;
        var placeholder = MacKit.Prose("HH:MM", _settings, 14, 0.4);
        placeholder.IsHitTestVisible = false;
        placeholder.Margin = new Thickness(6, 0, 0, 0);
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        // The Grid stacks the placeholder over the field; the placeholder ignores hit testing so
        // clicks reach the field.
        var fieldStack = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        fieldStack.Children.Add(field);
        fieldStack.Children.Add(placeholder);
        var label = MacKit.Prose("Start at", _settings, 14, 1);
        label.Margin = new Thickness(0, 0, 8, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(label);
        row.Children.Add(fieldStack);
        sheet.Body.Children.Add(row);
        sheet.Button("Cancel", false, true)
             .Button("Done", true, false);
        // The placeholder is visible only when the field is empty and lacks keyboard focus, and it
        // is re-evaluated only when the text changes.
        field.TextChanged += (_, _) => placeholder.Visibility =
            field.Text.Length == 0 && !field.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Hidden;
        sheet.Loaded += (_, _) =>
        {
            field.Focus(); field.SelectAll();
        };
        sheet.ShowDialog();
        // ShowDialog blocks until the sheet closes; anything other than Done with a parsable time
        // closes without scheduling.
        if (sheet.Result == "Done" && SongStore.TryParseClockTime(field.Text, out int hh, out int mm))
        { _store.ScheduleShowStart(hh, mm); Apply(); }
    }

    // MARK: - Rows

    private void UpdateTitleMinimum()
    {
        // With rowScale 1.43 and selectedScale 1 the size is 21.45; a selectedScale below 1 is
        // clamped to 1, so measuring uses the largest size a row reaches.
        double size = 15 * Defaults.Double("rowScale", 1.43)
            * Math.Max(Defaults.Double("selectedScale", 1), 1);
        // The key combines the size with every song's name and tag, so any rename, retag or scale
        // change forces a new measurement.
        string key = size.ToString(CultureInfo.InvariantCulture) + "|" +
            string.Join("\u0002", _store.Songs.Select(s => s.Name + "\u0001" + s.Tag));
        if (key == RowMetrics.TitleMinimumKey) return;   // memoized
        RowMetrics.TitleMinimumKey = key;
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var titleFace = new Typeface(RowMetrics.UiFont, FontStyles.Normal,
            FontWeights.SemiBold, FontStretches.Normal);
        var tagFace = new Typeface(RowMetrics.UiFont, FontStyles.Normal, FontWeights.Bold,
            FontStretches.Normal);
        double MeasureTextWidth(string text, Typeface face, double fontSize) =>
            new TextMeasurer { PixelsPerDip = dip }.MeasureTextWidth(text, face, fontSize);
        double widest = 0;
        foreach (var song in _store.Songs)
        {
            if (song.IsNoteRow) continue;
            // Only the widest single word is measured, since a title can wrap between words; an
            // empty array splits on whitespace, and a blank name measures 0.
            var words = song.Name.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            double width = words.Length == 0 ? 0 : words.Max(w =>
                MeasureTextWidth(w, titleFace, size));
            if (song.Tag.Length > 0)
            {
                double height = RowMetrics.TagHeight(size);
                // A tag adds an 8 gap, the tag text at 9.5/15 of the title size, and 0.76 of the
                // tag height.
                width += 8 + MeasureTextWidth(song.Tag, tagFace, 9.5 * size / 15) + height * 0.76;
            }
            widest = Math.Max(widest, width);
        }
        // The widest width is rounded up and padded by 2 with a floor of 72; a widest of 100.3
        // gives 103.
        RowMetrics.TitleMinimum = Math.Max(72, Math.Ceiling(widest) + 2);
    }

    private void RefreshRows()
    {
        var songs = _store.VisibleSongs;
        // Locators exist only while the setlist view is on, and their presence selects setlist
        // columns and the setlist row boxes.
        var locators = SetlistOn ? _store.SetlistLocators : null;
        // A stale preview must not survive into a host where it cannot apply.
        if (locators is null) _setlistFocus = null;
        var columns = locators != null
            ? SetlistColumns()
            : _settings.ColumnOrder.Where(Shown).ToList();
        double rowScale = Defaults.Double("rowScale", 1.43);
        double baseSize = 15 * rowScale;
        double notesScale = Defaults.Double("notesScale", 1.325);
        bool locked = _store.CurrentMode == SongStore.Mode.Show;
        bool light = _settings.IsLightBackground;
        // Fixed zones get a width and a fraction of 0; flexible zones read a saved fraction under
        // "colFrac." plus the column's raw value, falling back to the column's default.
        var fixedWidths = columns.Select(c => RowMetrics.FixedZoneWidth(c, rowScale)).ToList();
        var fractions = columns.Select(c => RowMetrics.IsFixedZone(c)
            ? 0 : Defaults.Double("colFrac." + c.Raw(), c.DefaultFraction())).ToList();
        var bonuses = new double[columns.Count];
        // In Show mode the last flexible column receives ShowZoneBonus; with no flexible column
        // the index is -1 and no bonus is given.
        int lastFlexible = columns.FindLastIndex(c => !RowMetrics.IsFixedZone(c));
        if (locked && lastFlexible >= 0) bonuses[lastFlexible] = RowMetrics.ShowZoneBonus;
        double listGutter = RowMetrics.ListGutter;
        // Computed once per refresh, not per row.
        var bg = _settings.BackgroundImage;
        // With a background image the row fill takes the image's RowFill opacity, while opaqueFill
        // stays solid.
        var rowFill = bg is { }
            ? _settings.Background.PanelColor().WithOpacity(bg.Settings.RowFill)
            : _settings.Background.PanelColor();
        var opaqueFill = _settings.Background.PanelColor();
        EnsureRowCount(songs.Count);
        // Position counts only non-note rows, so a note row shares the number of the song before
        // it: song, note, song gives 1, 1, 2.
        int position = 0;
        for (int i = 0; i < songs.Count; i++)
        {
            var song = songs[i];
            if (!song.IsNoteRow) position++;
            bool current = _store.CurrentSong is { } c && c.Id == song.Id;
            bool playing = current && (_store.IsPlaying || _store.PluginCountIn);
            // For the current row, launching means playing (or plugin count-in) with no pending
            // launch, handover or section launch; for other rows the store decides.
            bool launching = current
                ? playing && !_store.IsLaunchPending && !_store.IsHandingOver && !_store.IsSectionLaunching
                : _store.IsLaunching(song);
            // Same condition as the current row's launching flag, except that note rows never show
            // the mark.
            bool playingMark = current && !song.IsNoteRow && (_store.IsPlaying || _store.PluginCountIn)
                && !_store.IsLaunchPending && !_store.IsHandingOver && !_store.IsSectionLaunching;
            var row = _rowPool[i];
            row.Visibility = Visibility.Visible;
            // Scales grow by selectedScale only on the current row. Tint: launching rows get a red
            // wash; otherwise the current or queued row gets the selection wash, a selected row
            // the companion wash, and any other row none.
            row.Apply(new RowContext {
                Song = song, Position = position, IsCurrent = current, Locked = locked,
                Frozen = SongStore.ListenerLocked,
                Settings = _settings, Store = _store, Columns = columns,
                Fractions = fractions, FixedWidths = fixedWidths, Bonuses = bonuses,
                RowScale = rowScale * (current ? Defaults.Double("selectedScale", 1) : 1),
                TitleSize = baseSize * (current ? Defaults.Double("selectedScale", 1) : 1),
                NoteScale = notesScale * (current ? Defaults.Double("selectedScale", 1) : 1),
                TrailingGutter = listGutter,
                RowOpacity = RowOpacity(song, current, locked),
                RowFill = rowFill,
                OpaqueFill = opaqueFill,
                SelectionTint = current
                    ? (launching ? AppTheme.Red(light).WithOpacity(0.45) : _settings.SelectionColor.Wash(light))
                    : (!launching ? (_store.IsQueued(song) ? _settings.SelectionColor.Wash(light)
                        : _store.IsSelected(song) ? _settings.SelectionColor.CompanionWash(light) : null)
                      : AppTheme.Red(light).WithOpacity(0.45)),
                SelectionAccent = current
                    ? (launching ? AppTheme.Red(light) : _settings.SelectionColor.Base(light))
                    : (!launching ? null : AppTheme.Red(light)),
                PlayingMark = playingMark,
                ProgressRow = current && launching,
                Chain = SeguePositionAt(songs, i),
                LengthText = LengthText(song, current && playing),
                Looping = _store.IsLooping(song),
                Queuing = current && (_store.IsLaunchPending || _store.IsHandingOver
                    || _store.IsSectionLaunching),
                QueuedAfterLoop = _store.IsQueuedAfterLoop && !_store.IsSectionLaunching,
                SetlistView = locators != null,
                SetlistStart = locators != null && !song.IsNoteRow ? SetlistBoxFor(song, false, locators) : null,
                SetlistEnd = locators != null && !song.IsNoteRow && song.Kind != SongKind.Region
                    ? SetlistBoxFor(song, true, locators) : null,
                SetlistSpan = locators != null && !song.IsNoteRow && song.Kind == SongKind.Region,
            });
        }
        PruneSetlistBoxes();
        // Surplus pooled rows are collapsed and kept for reuse rather than removed.
        for (int i = songs.Count; i < _rowPool.Count; i++)
            _rowPool[i].Visibility = Visibility.Collapsed;
        AutoScroll();
    }

    private void AutoScroll()
    {
        // A queued song takes priority over the current one; with no target the memo resets so a
        // later target scrolls again.
        Guid? target = _store.QueuedSongId ?? _store.CurrentSong?.Id;
        if (target is not { } id) { _scrolledTo = null; return; }
        if (_scrolledTo == id) return;
        var row = _rowPool.FirstOrDefault(r => r.Visibility == Visibility.Visible && r.Song?.Id == id);
        // Nothing is recorded when the row is missing or not yet laid out, so a later refresh can
        // retry.
        if (row == null || ListScroller.ViewportHeight <= 0 || row.ActualHeight <= 0) return;

        double y = row.TranslatePoint(new Point(0, 0), RowStack).Y;
        double offset = ListScroller.VerticalOffset;
        double viewport = ListScroller.ViewportHeight;
        // A 40 high row gives a margin of 52; short rows still get at least 44.
        double margin = Math.Max(row.ActualHeight * 1.3, 44);
        bool below = y + row.ActualHeight > offset + viewport - margin;
        bool above = y < offset + margin;
        _scrolledTo = id;
        if (!below && !above) return;
        // Targets above the window land further down than ones below it.
        double drop = above && !below ? 0.7 : 0.3;
        GlideTo(Math.Max(0, y - viewport * drop));
    }

    /// A 250 ms ease-in-out glide, stepped once per rendered frame.
    private void GlideTo(double target)
    {
        // Any running glide is unhooked first so two handlers never fight over the offset.
        if (_glide != null) { CompositionTarget.Rendering -= _glide; _glide = null; }
        double from = ListScroller.VerticalOffset;
        // Moves under half a unit jump straight to the target.
        if (Math.Abs(target - from) < 0.5) { ListScroller.ScrollToVerticalOffset(target); return; }
        var started = DateTime.UtcNow;
        const double span = 0.25;
        EventHandler? step = null;
        step = (_, _) =>
        {
            double t = Math.Min(1, (DateTime.UtcNow - started).TotalSeconds / span);
            // Quadratic ease in and out: t 0.25 gives 0.125, t 0.75 gives 0.875.
            double eased = t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
            ListScroller.ScrollToVerticalOffset(from + (target - from) * eased);
            if (t < 1) return;
            CompositionTarget.Rendering -= step!;
            // The field is cleared only if no newer glide has replaced this one.
            if (ReferenceEquals(_glide, step)) _glide = null;
        };
        _glide = step;
        CompositionTarget.Rendering += step;
    }

    /// <summary>
    /// Used only for the list's normal column order; the two note columns and the length column can
    /// be hidden by settings, and every other column always shows.
    /// </summary>
    private bool Shown(SongColumn column) => column switch
    {
        SongColumn.Note1 => !_settings.HideNote1,
        SongColumn.Note2 => !_settings.HideNote2,
        SongColumn.Length => !_settings.HideSongLength,
        _ => true,
    };

}
