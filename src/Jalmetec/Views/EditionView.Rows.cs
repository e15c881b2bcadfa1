/*
 * Renders the song list and the controls around it from the state held in `_store` and
 * `_settings`. `RefreshRows` is the main path. It works out the columns, the fills and the per-row
 * state, then pushes one `RowContext` into each pooled row and hides the rows it does not need. It
 * ends by calling `AutoScroll`, which may start a frame-driven `GlideTo`. `_scrolledTo` and
 * `_glide` carry scroll state from one refresh to the next. `UpdateTitleMinimum` caches its result
 * in `RowMetrics` under a key built from the sizes and titles. The arrangement bar, recent menu,
 * tooltips, exit cross, show-start sheet and segue links are each rebuilt from current state when
 * they are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

public sealed partial class EditionView : UserControl, IEditionView
{
    // The arrangement bar sits in the top panel or in the bottom one; the other panel is emptied and collapsed.
    private void LayoutArrangementBar(BackgroundChoice background)
    {
        // With the bar turned off, the target is null, so both panels end up emptied and
        // collapsed, and the method returns before the bar state is pushed.
        var target = !_settings.ArrangementBar ? null
                   : _settings.ArrangementBarAtTop ? ArrangementPanelTop
                   : ArrangementPanelBottom;
        foreach (var panel in new[] { ArrangementPanelTop, ArrangementPanelBottom })
        {
            if (!ReferenceEquals(panel, target))
            {
                // Each assignment is guarded, so a panel that is already empty or collapsed is
                // left untouched.
                if (panel.Child is not null) panel.Child = null;
                if (panel.Visibility != Visibility.Collapsed) panel.Visibility = Visibility.Collapsed;
            }
        }
        if (target is null) return;

        StylePanel(target, _arrangementFrame, background);
        target.Background = Brushes.Transparent;
        // At the top, the bar leaves 8 below it. At the bottom, the -2 top margin pulls it 2 units
        // up toward the list.
        target.Margin = _settings.ArrangementBarAtTop
            ? new Thickness(10, 0, 10, 8)
            : new Thickness(10, -2, 10, 10);
        // Falls back to a height of 46 when no default is stored.
        target.Height = Defaults.Double("arrangementBarHeight", 46);
        if (!ReferenceEquals(target.Child, _arrangementContent)) target.Child = _arrangementContent;
        if (target.Visibility != Visibility.Visible) target.Visibility = Visibility.Visible;

        var light = background.IsLight();
        var current = _store.CurrentSong;
        // Editing is offered only in Check mode, and only while the listener is not locked. The
        // palette leaves out Gray, and each choice is resolved for the light or dark background.
        _arrangementBar.Show(new ArrangementBarState
        {
            // Empty when there's no current song, so a stale render can't linger.
            Sections = current is { } c ? _store.ArrangementSections(c) : Array.Empty<ArrangementBarSection>(),
            SongId = current?.Id,
            Playing = _store.IsPlaying,
            Edit = _store.CurrentMode == SongStore.Mode.Check && !SongStore.ListenerLocked,
            CanLoop = true,
            Looping = current is { } song && _store.IsLooping(song),
            Light = light,
            AtTop = _settings.ArrangementBarAtTop,
            Ink = _settings.DefaultInk,
            LoopInk = background.LampInk(),
            Fill = background.PanelColor(),
            Outline = RowMetrics.DividerColor(light),
            OutlineWidth = RowMetrics.DividerThickness,
            PanelRadius = RowMetrics.PanelRadius,
            Palette = NamedColor.All.Where(c => c != NamedColor.Gray)
                                .Select(c => new ArrangementColorChoice(c.Raw(), c.Label(), c.Resolve(light)))
                                .ToList(),
            ResolveColor = raw => NamedColorExtensions.Parse(raw).Resolve(light),
            PlayingWash = AppTheme.WithOpacity(AppTheme.Red(light), 0.45),
            SelectionTint = _settings.SelectionColor.Wash(light),
            Cued = current is { } cs ? _store.CuedMarker(cs) : null,
            Queued = current is { } q ? _store.QueuedMarker(q) : null,
            CountingIn = current is { } ci ? _store.CountingInMarker(ci) : null,
        });
    }

    // Mirror the shell's recent-files menu.
    private void RebuildRecentMenu()
    {
        // The menu is rebuilt from scratch on each call. Each item's click handler captures its
        // own path.
        MenuRecent.Items.Clear();
        foreach (var path in _store.RecentFiles)
        {
            var item = new MenuItem { Header = Path.GetFileName(path), ToolTip = path };
            item.Click += (_, _) => _shell.Open(path);
            MenuRecent.Items.Add(item);
        }
        // The separator and Clear entry are added only after at least one file. Clear rebuilds the
        // menu, which then ends up empty and disabled.
        if (MenuRecent.Items.Count > 0)
        {
            MenuRecent.Items.Add(new Separator());
            var clear = new MenuItem { Header = "_Clear Menu" };
            clear.Click += (_, _) => { _store.ClearRecentFiles(); RebuildRecentMenu(); };
            MenuRecent.Items.Add(clear);
        }
        // Stays disabled when empty or while the listener is locked.
        MenuRecent.IsEnabled = MenuRecent.Items.Count > 0 && !SongStore.ListenerLocked;
    }

    // Tooltips name the action and the hotkey it is bound to.
    private string Tooltip(AppAction action, string? description = null, string? exit = null)
    {
        var hot = _settings.Hotkey(action);
        // `exit` replaces the action's own label. For example, a label "Stop", a hotkey shown as
        // "Esc" and the description "ends the set" give "Stop (Esc) — ends the set". With no
        // hotkey bound, it is "Stop — ends the set".
        var label = hot is { } h ? $"{exit ?? action.Label()} ({h.Display})" : exit ?? action.Label();
        return description is null ? label : $"{label} — {description}";
    }

    private void ShowExitCross(bool on, bool animate = true)
    {
        // Hit testing changes at once, so a cross that is fading out stops taking clicks straight
        // away.
        ExitShowButton.IsHitTestVisible = on;
        // In the non-animated branch, passing a null animation removes any running one. Without
        // that, the animation would keep overriding the local Opacity.
        if (animate) ExitShowButton.BeginAnimation(OpacityProperty, new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(150)));
        else { ExitShowButton.BeginAnimation(OpacityProperty, null); ExitShowButton.Opacity = on ? 1 : 0; }
    }

    /// <summary>True while Schedule Show Start is up, so a closing menu leaves the keyboard with it.</summary>
    private bool TimerWindowOpen { get; set; }

    // Asks for the clock time at which the show starts.
    private void ScheduleShowStart()
    {
        // Nothing is shown when the store does not allow scheduling.
        if (!_store.CanScheduleShowStart) return;
        var sheet = new SheetWindow(_host, _settings, "Schedule Show Start", 300);
        var field = MacKit.TextField(_settings, width: 76);
        field.FontFamily = RowMetrics.DigitFont;
        var placeholder = MacKit.Prose("HH:MM", _settings, 14, 0.4);
        placeholder.IsHitTestVisible = false;
        placeholder.Margin = new Thickness(6, 0, 0, 0);
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        var fieldStack = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        fieldStack.Children.Add(field); fieldStack.Children.Add(placeholder);
        var label = MacKit.Prose("Start at", _settings, 14);
        label.Margin = new Thickness(0, 0, 8, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(label); row.Children.Add(fieldStack);
        sheet.Body.Children.Add(row);
        sheet.Button("Cancel", false, true).Button("Done");
        // Typed digits fill the time from the right; a whole time, midnight included, stays as it is.
        field.TextChanged += (_, _) =>
        {
            // Reformats only while the text is not yet a valid clock time. Setting Text fires this
            // handler again, and the second pass finds the text unchanged and stops. The caret
            // goes to the end so typing continues on the right.
            if (!SongStore.TryParseClockTime(field.Text, out _, out _) && FormatTimeText(field.Text) is var time && time != field.Text)
            { field.Text = time; field.CaretIndex = time.Length; }
        };
        // The placeholder shows only while the field is empty. It passes clicks through to the
        // field beneath it.
        field.TextChanged += (_, _) =>
            placeholder.Visibility = field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Prefills any existing start time as two-digit pairs. For example, 7 and 5 become
        // "07:05".
        sheet.Loaded += (_, _) => field.Text = _store.ListenerClockStart is { } goal
            ? $"{goal.hours:D2}:{goal.minutes:D2}" : "";
        // The flag is held for the whole modal ShowDialog call and is cleared once it returns.
        TimerWindowOpen = true;
        sheet.ShowDialog();
        TimerWindowOpen = false;
        // Cancel, or text that still does not parse, leaves the schedule unchanged.
        if (sheet.Result == "Done" && SongStore.TryParseClockTime(field.Text, out var h, out var m))
        {
            _store.ScheduleShowStart(h, m);
            Apply();
        }
    }

    // The narrowest the title column may get: the widest single word of any title,
    // plus its tag, at the largest row size. Recomputed only when sizes or titles change.
    private void UpdateTitleMinimum()
    {
        // With the defaults this is 15 × 1.43 × 1 = 21.45. The Max stops a selected scale below 1
        // from shrinking the measure.
        var size = 15 * Defaults.Double("rowScale", 1.43) * Math.Max(Defaults.Double("selectedScale", 1), 1);
        // The key combines the size, formatted with the invariant culture so the decimal separator
        // is stable, with every name and tag joined by control-character separators. If any title,
        // tag or size changes, the key changes and the width is remeasured.
        var key = $"{size.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{string.Join("\x2", _store.Songs.Select(s => s.Name + "\x1" + s.Tag))}";
        if (key == RowMetrics.TitleMinimumKey) return;
        RowMetrics.TitleMinimumKey = key;
        // PixelsPerDip makes the text measurement match the monitor's DPI.
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var title = new Typeface(RowMetrics.UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var bold = new Typeface(RowMetrics.UiFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        double MeasureText(string text, Typeface typeface, double fontSize) =>
            RowMetrics.MeasureText(text, typeface, fontSize, dip);
        double MeasureWord(string word) => MeasureText(word, title, size);

        var width = 0.0;
        foreach (var song in _store.Songs)
        {
            if (song.IsNoteRow) continue;
            // A null separator splits on whitespace. A title of only spaces yields no words and a
            // minimum of 0.
            var words = song.Name.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            var min = words.Length == 0 ? 0 : words.Max(MeasureWord);
            if (song.Tag.Length > 0)
            {
                var cap = RowMetrics.TagHeight(size);
                // A tag adds an 8-unit gap, its bold text at 9.5/15 of the title size (13.585 at
                // 21.45), and 0.76 of the tag height.
                min += 8 + MeasureText(song.Tag, bold, 9.5 * size / 15) + cap * 0.76;
            }
            width = Math.Max(width, min);
        }
        // Rounded up with 2 spare and never below 72. For example, a measured 130.2 gives 133, and
        // 40 gives 72.
        RowMetrics.TitleMinimum = Math.Max(72, Math.Ceiling(width) + 2);
    }

    /// <summary>Realisation, sizing, and layout only — the caller owns the model.</summary>
    private void RefreshRows()
    {
        var visible = _store.VisibleSongs;
        // Locators exist only in the setlist view. Leaving that view clears `_setlistFocus`.
        var locators = SetlistOn ? _store.SetlistLocators : null;
        if (locators is null) _setlistFocus = null;
        // The setlist has its own columns. Otherwise the user's column order is used, minus the
        // columns that `Shown` hides.
        var columns = locators is not null ? SetlistColumns()
            : _settings.ColumnOrder.Where(Shown).ToList();

        var scale = Defaults.Double("rowScale", 1.43);
        var titleSize = 15 * scale;
        var noteScale = Defaults.Double("notesScale", 1.325);
        var show = _store.CurrentMode == SongStore.Mode.Show;
        var lightBg = _settings.IsLightBackground;

        var fixedWidths = columns.Select(c => RowMetrics.FixedZoneWidth(c, scale)).ToList();
        // Fixed zones take a fraction of 0. Stretching columns read "colFrac." plus the column's
        // raw name, falling back to the column's default fraction.
        var fractions = columns.Select(c =>
            RowMetrics.IsFixedZone(c) ? 0 : Defaults.Double("colFrac." + c.Raw(), c.DefaultFraction()))
            .ToList();
        var bonuses = new double[columns.Count];
        if (show)
        {
            // In show mode the last stretching column gets extra room.
            var last = columns.FindLastIndex(c => !RowMetrics.IsFixedZone(c));
            // The guard covers a layout where every column is fixed.
            if (last >= 0) bonuses[last] = RowMetrics.ShowZoneBonus;
        }

        var trailingGutter = RowMetrics.ListGutter;

        var backgroundImage = _settings.BackgroundImage;
        // Over a background image, the row fill takes the image's row-fill opacity. `opaqueFill`
        // stays solid in both cases.
        var rowFill = backgroundImage is not null
            ? AppTheme.WithOpacity(_settings.Background.PanelColor(), backgroundImage.Settings.RowFill)
            : _settings.Background.PanelColor();
        var opaqueFill = _settings.Background.PanelColor();

        // The pool is grown before indexing, so `_rowPool[i]` exists for every visible song.
        EnsureRowCount(visible.Count);
        var position = 0;
        for (var i = 0; i < visible.Count; i++)
        {
            var song = visible[i];
            // Only song rows advance the number, so a note row shows the number of the song above
            // it. For example, song, note, song gives 1, 1, 2.
            if (!song.IsNoteRow) position++;
            var isCurrent = _store.CurrentSong?.Id == song.Id;
            // Only the current row can be engaged. For that row, `preview` and `isProgressRow`
            // test the same conditions. `playing` also excludes note rows. For other rows,
            // `preview` comes from `IsLaunching` alone.
            var engaged = isCurrent && (_store.IsPlaying || _store.PluginCountIn);
            var isProgressRow = isCurrent
                && engaged
                && !_store.IsLaunchPending && !_store.IsHandingOver
                && !_store.IsSectionLaunching;
            var preview = isCurrent
                ? engaged && !_store.IsLaunchPending && !_store.IsHandingOver
                      && !_store.IsSectionLaunching
                : _store.IsLaunching(song);
            var playing = isCurrent && !song.IsNoteRow
                && (_store.IsPlaying || _store.PluginCountIn)
                && !_store.IsLaunchPending && !_store.IsHandingOver
                && !_store.IsSectionLaunching;

            var row = _rowPool[i];
            row.Visibility = Visibility.Visible;

            // The selected scale enlarges only the current row. For the tint, a red preview wash
            // wins first. After that, the current row takes the selection wash, and other rows
            // take the queued wash, then the selected companion wash, then none.
            row.Apply(new RowContext
            {
                Song = song,
                Position = position,
                IsCurrent = isCurrent,
                Locked = show,
                Frozen = SongStore.ListenerLocked,
                Settings = _settings,
                Store = _store,
                Columns = columns,
                Fractions = fractions,
                FixedWidths = fixedWidths,
                Bonuses = bonuses,
                RowScale = scale * (isCurrent ? Defaults.Double("selectedScale", 1) : 1),
                TitleSize = titleSize * (isCurrent ? Defaults.Double("selectedScale", 1) : 1),
                NoteScale = noteScale * (isCurrent ? Defaults.Double("selectedScale", 1) : 1),
                TrailingGutter = trailingGutter,
                RowOpacity = RowOpacity(song, isCurrent, show),
                RowFill = rowFill,
                OpaqueFill = opaqueFill,
                SelectionTint = isCurrent
                    ? preview ? AppTheme.WithOpacity(AppTheme.Red(lightBg), 0.45) : _settings.SelectionColor.Wash(lightBg)
                    : preview ? AppTheme.WithOpacity(AppTheme.Red(lightBg), 0.45)
                    : _store.IsQueued(song) ? _settings.SelectionColor.Wash(lightBg)
                    : _store.IsSelected(song) ? _settings.SelectionColor.CompanionWash(lightBg)
                    : null,
                SelectionAccent = isCurrent
                    ? preview ? AppTheme.Red(lightBg) : _settings.SelectionColor.Base(lightBg)
                    : preview ? AppTheme.Red(lightBg) : null,
                PlayingMark = playing,
                ProgressRow = isProgressRow,
                Chain = SeguePositionAt(visible, i),
                LengthText = LengthText(song, isCurrent && engaged),
                Looping = _store.IsLooping(song),
                Queuing = isCurrent && (_store.IsLaunchPending || _store.IsHandingOver
                    || _store.IsSectionLaunching),
                QueuedAfterLoop = _store.IsQueuedAfterLoop && !_store.IsSectionLaunching,
                SetlistView = locators is not null,
                SetlistStart = locators is not null && !song.IsNoteRow ? SetlistBoxFor(song, false, locators) : null,
                SetlistEnd = locators is not null && !song.IsNoteRow ? SetlistBoxFor(song, true, locators) : null,
            });
        }

        // Runs after every row has asked for its boxes, so the boxes no row used this pass are
        // pruned.
        PruneSetlistBoxes();

        // Unused pooled rows still need hiding.
        for (var i = visible.Count; i < _rowPool.Count; i++)
            _rowPool[i].Visibility = Visibility.Collapsed;

        // Runs last, so the positions it reads come from rows that have just been applied.
        AutoScroll();
    }

    // Keep whatever is playing (or about to) in view; only fires when the
    // focus changes, so a listener can scroll freely in between.
    private void AutoScroll()
    {
        // A queued song takes precedence over the current one.
        var focus = _store.QueuedSongId ?? _store.CurrentSong?.Id;
        if (focus is not Guid id)
        {
            // Resetting the marker lets the next focus scroll even when it is the same song again.
            _scrolledTo = null;
            return;
        }
        if (_scrolledTo == id) return;
        var target = _rowPool.FirstOrDefault(r => r.Visibility == Visibility.Visible && r.Song?.Id == id);
        // This returns without recording the id, so a row that is not laid out yet is retried on a
        // later refresh.
        if (target is null || ListScroller.ViewportHeight <= 0 || target.ActualHeight <= 0) return;
        var rowTop = target.TranslatePoint(new Point(0, 0), RowStack).Y;
        var offset = ListScroller.VerticalOffset;
        var viewport = ListScroller.ViewportHeight;
        // The band is 1.3 row heights, at least 44. For example, a 50-unit row gives a 65-unit
        // band.
        var band = Math.Max(target.ActualHeight * 1.3, 44);
        var inBottomBand = rowTop + target.ActualHeight > offset + viewport - band;
        var inTopBand = rowTop < offset + band;
        // The id is recorded even when no scroll is needed, so the listener can scroll away freely
        // until the focus changes.
        _scrolledTo = id;
        if (!inBottomBand && !inTopBand) return;
        // A row near the top only is placed 70% down the viewport. Otherwise it is placed 30%
        // down. For example, rowTop 1000 and viewport 600 near the bottom give offset 820, so the
        // row sits 180 below the top. The offset is clamped at 0.
        var fraction = inTopBand && !inBottomBand ? 0.7 : 0.3;
        GlideTo(Math.Max(0, rowTop - viewport * fraction));
    }

    // A point-to-point scroll glide, eased in and out over a quarter second.
    // Frame-sampled; the handler retires itself.
    private void GlideTo(double target)
    {
        // A running glide is detached first, so two handlers never fight over the offset.
        if (_glide is not null) { CompositionTarget.Rendering -= _glide; _glide = null; }
        var from = ListScroller.VerticalOffset;
        // A move under half a unit jumps directly, with no handler attached.
        if (Math.Abs(target - from) < 0.5) { ListScroller.ScrollToVerticalOffset(target); return; }
        var started = DateTime.UtcNow;
        EventHandler? step = null;
        step = (_, _) =>
        {
            // Elapsed time is normalised over 0.25 s and clamped at 1, so the last frame lands
            // exactly on the target.
            var t = Math.Min(1, (DateTime.UtcNow - started).TotalSeconds / 0.25);
            // This is a quadratic ease in and out. At t = 0.25 it gives 0.125, at 0.5 it gives
            // 0.5, and at 0.75 it gives 0.875.
            var outIn = t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
            ListScroller.ScrollToVerticalOffset(from + (target - from) * outIn);
            if (t < 1) return;
            CompositionTarget.Rendering -= step;
            // `_glide` is cleared only if it still refers to this handler.
            if (ReferenceEquals(_glide, step)) _glide = null;
        };
        _glide = step; // so a later focus change can retire it early
        CompositionTarget.Rendering += step;
    }

    /// <summary>
    /// Only Note1, Note2 and Length can be hidden. Every other column always shows.
    /// </summary>
    private bool Shown(SongColumn column) => column switch
    {
        SongColumn.Note1 => !_settings.HideNote1,
        SongColumn.Note2 => !_settings.HideNote2,
        SongColumn.Length => !_settings.HideSongLength,
        _ => true,
    };

    private double RowOpacity(Song song, bool isCurrent, bool locked)
    {
        // Disabled rows dim, except song rows in the setlist view.
        if (!song.Enabled && !locked) return SetlistOn && !song.IsNoteRow ? 1 : 0.22;
        // From here the row is enabled or the list is locked. Unlocked rows stay at full opacity.
        if (!locked) return 1;
        // In locked mode, note rows and the current, queued or launching rows stay at 1. Other
        // song rows drop to 0.5 only while something is playing.
        if (song.IsNoteRow) return 1;
        if (isCurrent || _store.IsQueued(song) || _store.IsLaunching(song)) return 1;
        return _store.IsPlaying ? 0.5 : 1;
    }

    /// <summary>Feeds the playback progress to the row of the playing song; every other row gets none.</summary>
    private void ApplyProgressLine()
    {
        var motion = _store.PlaybackProgress;
        // Rows without the playing song get null, which clears any progress line they showed
        // before.
        foreach (var row in _rowPool) row.SetProgress(motion is { Song: var id } && row.SongId == id ? motion : null);
    }

    /// <summary>The segue links into and out of the row at <paramref name="index"/>; a note or disabled row carries the segue that passes across it.</summary>
    private SegueLinks? SeguePositionAt(IReadOnlyList<Song> visible, int index)
    {
        // A stop-at-end handover that an off-grid locator blocks shows as the off-grid link.
        SegueLink? Link(Song a, Song b) =>
            _store.PlaysInto(a, b) ? SegueLink.Smooth : _store.LinksOffGrid(a, b) ? SegueLink.OffGrid : null;
        // A smooth play-through wins over an off-grid link. Neither gives no link.
        var song = visible[index];
        var previous = NearestPlayable(visible, index - 1, -1);
        var next = NearestPlayable(visible, index + 1, 1);
        // A note or disabled row shows the same link on both sides when its nearest playable
        // neighbours link to each other. It shows nothing when either neighbour is missing.
        if (song.IsNoteRow || !song.Enabled)
        {
            if (previous is { } p && next is { } n && Link(p, n) is { } pass)
                return new SegueLinks(pass, pass);
            return null;
        }
        var links = new SegueLinks(
            previous is { } p1 ? Link(p1, song) : null,
            next is { } n1 ? Link(song, n1) : null);
        // A row with no link on either side returns null rather than an empty pair.
        return links.From is not null || links.Into is not null ? links : null;
    }
}
