/*
 * Runs the song-list rows of the edition view. Pooled row controls are created once and wired to
 * store operations, and helper methods work out each row's opacity, progress bar, segue links and
 * length text. A left press records the row and point in `_pressRow` and `_pressAt`. Moving past a
 * vertical threshold lifts the row into a `RowDrag` snapshot kept in `_drag`, and the other rows
 * slide to open a gap at the drop index. On release, a still click selects the row, while a real
 * drag moves the song in the store and animates the rows from their old screen positions. Losing
 * mouse capture during a drag cancels it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelteVo.Reaper.Views
{
    public sealed partial class EditionView : UserControl, IEditionView
    {
        /// <summary>
        /// Returns the row's opacity from the song's switched-off state, the edit lock and
        /// playback. For example, when locked and playing, a song that is not current, queued or
        /// launching gets 0.5, while the same song gets 1.0 once playback stops.
        /// </summary>
        private double RowOpacity(Model.Song song, bool isCurrent, bool locked)
        {
            // A switched-off song is hardly there; with the setlist on, a
            // switched-off song row (not a note row) stays bright.
            if (!song.Enabled && !locked)
                return SetlistOn && !song.IsNoteRow ? 1.0 : 0.22;
            if (!locked) return 1.0;
            if (song.IsNoteRow) return 1.0;
            // Your own picks stay bright, whatever the player does.
            if (isCurrent || _store.IsQueued(song) || _store.IsLaunching(song))
                return 1.0;
            // Not playing: every row stays bright.
            if (!_store.IsPlaying) return 1.0;
            return 0.5;
        }

        /// <summary>
        /// Gives the store's progress only to the pooled row whose `SongId` matches the progress
        /// song. Every other row gets null, so a bar left on a previous row is cleared.
        /// </summary>
        private void ApplyProgressLine()
        {
            var progress = _store.PlaybackProgress;
            foreach (var row in _rowPool)
                row.SetProgress(progress is { Song: var id } && row.SongId == id
                    ? progress
                    : null);
        }

        /// <summary>
        /// Returns segue marks for the row at `index`, linking it to the nearest enabled non-note
        /// songs on either side. It returns null when neither side plays smoothly into the other.
        /// </summary>
        private SegueLinks? SeguePositionAt(IReadOnlyList<Model.Song> visible, int index)
        {
            SegueLink? Link(Model.Song first, Model.Song second) =>
                _store.PlaysInto(first, second) ? SegueLink.Smooth : null;
            var song = visible[index];
            var before = NearestPlayable(visible, index - 1, -1);
            var after = NearestPlayable(visible, index + 1, 1);
            // For example, with A, a note row and B where A plays into B, the note row gets Smooth
            // on both sides. This keeps the chain drawn through it.
            if (song.IsNoteRow || !song.Enabled)
                // A note row or a skipped song between two smooth segues is
                // part of the chain.
                return before is { } prevRow && after is { } nextRow && Link(prevRow, nextRow) is { } both
                    ? new SegueLinks(both, both)
                    : null;
            // Each side is null when there is no playable neighbour or when the store reports no
            // play-through.
            var fromPrevious = before is { } prevSong ? Link(prevSong, song) : null;
            var intoNext = after is { } nextSong ? Link(song, nextSong) : null;
            var links = new SegueLinks(fromPrevious, intoNext);
            return links.From is not null || links.Into is not null ? links : null;
        }

        /// <summary>
        /// Walks from `start` by `step` (-1 backwards, +1 forwards) and skips note rows and
        /// switched-off songs. It returns null once the walk leaves the list, including when
        /// `start` is -1 or `Count`.
        /// </summary>
        private static Model.Song? NearestPlayable(IReadOnlyList<Model.Song> visible, int start, int step)
        {
            for (var i = start; i >= 0 && i < visible.Count; i += step)
                if (!visible[i].IsNoteRow && visible[i].Enabled)
                    return visible[i];
            return null;
        }

        /// <summary>
        /// Note rows never show a length. A row that is not playing shows the store's length, or
        /// nothing when that is unknown.
        /// </summary>
        private string? LengthText(Model.Song song, bool playing)
        {
            if (song.IsNoteRow) return null;
            if (playing)
            {
                var length = _store.SongLengthSeconds(song);
                // In remaining-time mode the shown value is the length minus the reached time,
                // falling back to elapsed and then 0, clamped at zero. For example, a length of
                // 200 with 45 reached shows 155 seconds formatted. Without a known length, elapsed
                // time is shown instead.
                if (_settings.PlaybackTime == Core.PlaybackTime.Remaining && length is { } whole)
                {
                    var reached = _store.PlaybackReachedSeconds ?? _store.PlaybackElapsedSeconds ?? 0;
                    return Model.Song.FormatLength(Math.Max(0, whole - reached));
                }
                return Model.Song.FormatLength(_store.PlaybackElapsedSeconds ?? 0);
            }
            return _store.SongLengthSeconds(song) is { } seconds ? Model.Song.FormatLength(seconds) : null;
        }

        /// <summary>
        /// Only grows the pool and never removes rows. Each handler captures its own row, so a
        /// pooled row is reused for whatever song it displays later.
        /// </summary>
        private void EnsureRowCount(int count)
        {
            while (_rowPool.Count < count)
            {
                var row = new SongRowControl();
                row.EnabledChanged += (_, e) =>
                {
                    // While editing is locked the pick reverts: the row is
                    // redrawn as it was.
                    if (_store.EditingLocked) { Apply(); return; }
                    _store.ToggleEnabled(e.Song);
                    Apply();
                };
                row.AutoplayToggled += (_, song) =>
                {
                    // While editing is locked, autoplay and stop-at-end clicks are ignored and no
                    // redraw is made.
                    if (_store.EditingLocked) return;
                    _store.ToggleAutoplay(song);
                    Apply();
                };
                row.StopAtEndToggled += (_, song) =>
                {
                    if (_store.EditingLocked) return;
                    _store.ToggleStopAtEnd(song);
                    Apply();
                };
                row.ColumnMoved += (_, e) => MoveColumn(e.Column, e.Before);
                row.PreviewMouseLeftButtonDown += (_, e) => BeginRowPress(row, e);
                row.MouseMove += (_, e) => TrackRowDrag(row, e);
                row.MouseLeftButtonUp += (_, e) => EndRowDrag(row, e);
                row.LostMouseCapture += (_, _) => CancelRowDrag();
                row.MouseRightButtonUp += (_, e) => ShowRowMenu(row, e);
                row.MouseDoubleClick += (_, e) =>
                {
                    if (row.Song is not { } song) return;
                    // A click on a row's trailing white block (song list) is a
                    // selection, never a launch.
                    if (_store.CurrentMode == Core.SongStore.Mode.Check
                        && row.IsTrailingBlock(e.OriginalSource)) return;
                    // A double-click on the setlist's own numbered boxes is not
                    // a launch either.
                    if (SetlistOn && SongRowControl.IsSetlistBox(e.OriginalSource)) return;
                    // Clearing the press means the release that follows the double-click is not
                    // also taken as a still click that changes the selection.
                    _pressRow = null;
                    if (_store.CurrentMode != Core.SongStore.Mode.Show)
                    {
                        // Outside Show mode a double-click opens the properties
                        // window instead of playing.
                        if (Core.SongStore.ListenerLocked) return;
                        _store.TakeBackDoubleClickQueue(song);
                        OpenEditor(song);
                        return;
                    }
                    _store.PlayByDoubleClick(song);
                    Apply();
                };
                _rowPool.Add(row);
                RowStack.Children.Add(row);
            }
        }

        /// <summary>
        /// Shows the window modally, owned by the host, and then redisplays so any changes made in
        /// the window appear in the list.
        /// </summary>
        private void Show(Window window)
        {
            window.Owner = _host;
            window.ShowDialog();
            Apply();
        }

        /// <summary>
        /// Falls back to an aspect of 0 while the panel has no height yet, avoiding a division by
        /// zero.
        /// </summary>
        private void ChooseBackgroundPicture()
        {
            // The list panel's own aspect, so cropping shows what is framed.
            double aspect = ListPanel.ActualHeight > 0
                ? ListPanel.ActualWidth / ListPanel.ActualHeight
                : 0;
            Show(new BackgroundPictureWindow(_store, _settings, aspect));
        }

        /// <summary>
        /// Builds a fresh menu for each right-click. Marking the event handled stops it from going
        /// any further once the menu is shown. Each store change is followed by `Apply` so the list
        /// redraws.
        /// </summary>
        private void ShowRowMenu(SongRowControl row, MouseButtonEventArgs e)
        {
            if (_store.EditingLocked || row.Song is not { } song) return;
            e.Handled = true;
            var menu = new ContextMenu { PlacementTarget = row };
            void Item(string text, Action action)
            {
                var item = new MenuItem { Header = text };
                item.Click += (_, _) => action();
                menu.Items.Add(item);
            }
            Item("Add Song…", () => AddAndEdit(_store.AddBlankSong(song.Id)));
            Item("Add Note Row…", () => AddAndEdit(_store.AddNoteRow(song.Id)));
            if (!song.IsNoteRow)
                Item("Play", () => { _store.Play(song); Apply(); });
            Item("Edit…", () => OpenEditor(song));
            // Loop control applies only to media rows; note rows have no media.
            if (!song.IsNoteRow && _store.SongLoopState(song) is { } loopChecked)
            {
                var loopItem = new MenuItem { Header = "Loop Song", IsCheckable = true, IsChecked = loopChecked };
                loopItem.Click += (_, _) => { _store.ToggleSongLoop(song); Apply(); };
                menu.Items.Add(loopItem);
            }
            menu.Items.Add(new Separator());
            if (!song.IsNoteRow)
                Item("Copy", () => { _store.CopySong(song); Apply(); });
            Item("Duplicate", () => { _store.DuplicateSong(song); Apply(); });
            if (!song.IsNoteRow)
            {
                // Paste only shows once something has actually been copied.
                if (_store.HasCopiedSong)
                    Item("Paste", () => { _store.PasteSong(song); Apply(); });
                menu.Items.Add(new Separator());
            }
            Item(song.Enabled ? "Skip" : "Unskip", () => { _store.ToggleEnabled(song); Apply(); });
            Item("Delete", () => { _store.DeleteFrom(song); Apply(); });
            menu.IsOpen = true;
        }

        /// <summary>
        /// Ignored while the listener lock is set. Undo is recorded before the settings change, so
        /// the column move can be undone.
        /// </summary>
        private void MoveColumn(Core.SongColumn column, Core.SongColumn? before)
        {
            if (Core.SongStore.ListenerLocked) return;
            _store.RecordUndo();
            _settings.MoveColumn(column, before);
        }

        /// <summary>
        /// Any leftover drag is cancelled first. A press is remembered only on a row that has a
        /// song, and the position is taken relative to `RowStack` so later moves compare in the
        /// same coordinates.
        /// </summary>
        private void BeginRowPress(SongRowControl row, MouseButtonEventArgs e)
        {
            CancelRowDrag();
            _pressRow = null;
            if (row.Song == null) return;
            // The trailing white block is a selection aid (Song-mode click),
            // not a drag grip; neither is a setlist box.
            if (_store.CurrentMode == Core.SongStore.Mode.Check
                && row.IsTrailingBlock(e.OriginalSource))
                return;
            if (SetlistOn && SongRowControl.IsSetlistBox(e.OriginalSource))
                return;
            _pressRow = row;
            _pressAt = e.GetPosition(RowStack);
        }

        private void TrackRowDrag(SongRowControl row, MouseEventArgs e)
        {
            // Without the left button held there can be no drag start, so a pending press is
            // forgotten. A running drag is left for the release or capture loss to end.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                if (_drag == null) _pressRow = null;
                return;
            }
            if (_drag == null)
            {
                // Only the row that received the press can start a drag.
                if (!ReferenceEquals(_pressRow, row)) return;
                // A grip drag on a divider trumps the row under it.
                if (PairDividerHandle.AnyHeld) return;
                var pt = e.GetPosition(RowStack);
                var dy = pt.Y - _pressAt.Y;
                var dx = pt.X - _pressAt.X;
                // A lift needs more than 6 pixels of vertical travel and more vertical than
                // horizontal movement. For example, dy 8 with dx 3 lifts the row, but dy 8 with dx
                // 10 does not.
                if (Math.Abs(dy) <= 6 || Math.Abs(dy) <= Math.Abs(dx)) return;
                if (_store.EditingLocked) return;
                _drag = Lift(row);
                if (_drag == null) { _pressRow = null; return; }
                // Capture keeps the moves and the release coming to this row even when the pointer
                // leaves it.
                row.CaptureMouse();
                // Right after a lift `Drop` equals `Index`, so every gap shift is 0 and all other
                // rows snap back to their slots.
                ApplyGaps(animate: false);
            }
            var drag = _drag;
            if (drag == null) return;
            var p = e.GetPosition(RowStack);
            drag.Offset = p.Y - _pressAt.Y;
            MoveLiftedRow();
            // Gaps are recomputed and animated only when the drop index actually changes. This
            // avoids restarting the slide on every pixel.
            var drop = DropIndexAt(drag, p.Y);
            if (drop == drag.Drop) return;
            drag.Drop = drop;
            ApplyGaps(animate: true);
        }

        /// <summary>
        /// Takes a snapshot keyed by song id of each visible row's store index and its vertical
        /// centre in `RowStack`. Drop points are measured against this snapshot even while the rows
        /// slide. It returns null when the song is not in the store.
        /// </summary>
        private RowDrag? Lift(SongRowControl row)
        {
            if (row.Song is not { } song || _store.IndexOf(song.Id) is not { } index) return null;
            var rows = new Dictionary<Guid, (int Index, double Center)>();
            foreach (var other in _rowPool)
            {
                if (other.Visibility != Visibility.Visible || other.Song is not { } o
                    || _store.IndexOf(o.Id) is not { } j)
                    continue;
                var top = other.TranslatePoint(new Point(0, 0), RowStack).Y;
                rows[o.Id] = (j, top + other.ActualHeight / 2);
            }
            return new RowDrag
            {
                Id = song.Id,
                Index = index,
                Height = row.ActualHeight,
                Rows = rows,
                Drop = index,
            };
        }

        /// <summary>
        /// Walks the store order, skipping the lifted song and songs not in the snapshot, and
        /// returns the store index of the first row whose centre lies below `y`. `Count` means the
        /// end of the list. For example, with centres 20, 60 and 100 at indices 0, 1 and 2,
        /// dragging index 0 with y at 70 gives 2.
        /// </summary>
        private int DropIndexAt(RowDrag drag, double y)
        {
            for (var i = 0; i < _store.Songs.Count; i++)
            {
                var song = _store.Songs[i];
                if (song.Id == drag.Id) continue;
                if (!drag.Rows.TryGetValue(song.Id, out var slot)) continue;
                // Above a row's middle line, the drop point sits before it.
                if (y < slot.Center) return i;
            }
            return _store.Songs.Count;
        }

        /// <summary>
        /// Moving up, rows from `Drop` to `Index`-1 shift down by the lifted height. Moving down,
        /// rows from `Index`+1 to `Drop`-1 shift up. For example, with `Index` 2, `Drop` 5 and
        /// height 30, rows 3 and 4 move by -30 and all others stay put.
        /// </summary>
        private static double GapShift(RowDrag drag, int index)
        {
            if (index == drag.Index) return 0;
            if (drag.Drop <= drag.Index)
            {
                if (index < drag.Drop || index >= drag.Index) return 0;
                return drag.Height;
            }
            if (index <= drag.Index || index >= drag.Drop) return 0;
            return -drag.Height;
        }

        /// <summary>
        /// Places the lifted row at the pointer offset without animation and raises its z-order so
        /// it draws above the rows it passes.
        /// </summary>
        private void MoveLiftedRow()
        {
            var drag = _drag;
            if (drag == null) return;
            foreach (var row in _rowPool)
            {
                if (row.Song is not { } song || song.Id != drag.Id) continue;
                DragSlide.To(row, y: drag.Offset, animate: false);
                Panel.SetZIndex(row, 1);
                return;
            }
        }

        private void ApplyGaps(bool animate)
        {
            var drag = _drag;
            if (drag == null) return;
            foreach (var row in _rowPool)
            {
                if (row.Visibility != Visibility.Visible || row.Song is not { } song) continue;
                if (song.Id == drag.Id) continue;
                if (!drag.Rows.TryGetValue(song.Id, out var slot)) continue;
                Panel.SetZIndex(row, 0);
                DragSlide.To(row, y: GapShift(drag, slot.Index), animate: animate);
            }
        }

        private void ClearDragOffsets()
        {
            foreach (var row in _rowPool)
            {
                DragSlide.Clear(row);
                Panel.SetZIndex(row, 0);
            }
        }

        /// <summary>
        /// Reads and clears the press first, so every release ends the press whether or not a drag
        /// ran.
        /// </summary>
        private void EndRowDrag(SongRowControl row, MouseButtonEventArgs e)
        {
            var pressed = ReferenceEquals(_pressRow, row);
            _pressRow = null;
            if (_drag is not { } drag)
            {
                // A still click on a row just selects it.
                if (!pressed || row.Song is not { } song) return;
                var now = e.GetPosition(RowStack);
                // A release 6 pixels or more from the press point on either axis counts as no
                // click. Control is tested before Shift, so Ctrl+Shift toggles the selection.
                if (Math.Abs(now.X - _pressAt.X) >= 6 || Math.Abs(now.Y - _pressAt.Y) >= 6) return;
                var mods = Keyboard.Modifiers;
                if ((mods & ModifierKeys.Control) != 0) _store.ToggleSelection(song);
                else if ((mods & ModifierKeys.Shift) != 0) _store.ExtendSelection(song);
                else _store.SelectOnly(song);
                Apply();
                return;
            }
            // The drag state is cleared before the capture is released. The lost-capture handler
            // then finds no drag to cancel.
            e.Handled = true;
            _drag = null;
            if (row.IsMouseCaptured) row.ReleaseMouseCapture();
            // Screen positions before the drop: the rows glide from here to
            // their new order instead of snapping.
            var before = RowScreenPositions();
            ClearDragOffsets();
            // A drop at the row's own index or just after it leaves the order unchanged. The rows
            // glide back, and no undo entry is recorded.
            if (drag.Drop == drag.Index || drag.Drop == drag.Index + 1)
            {
                Apply();
                SettleRows(before);
                return;
            }
            // `beforeId` is the song now at the drop index, and null when dropping past the end.
            // `Drop` counts the lifted song still in place, which matches inserting before that
            // id.
            Guid? beforeId = drag.Drop < _store.Songs.Count
                ? _store.Songs[drag.Drop].Id : null;
            _store.RecordUndo();
            _store.MoveSong(drag.Id, beforeId);
            Apply();
            SettleRows(before);
        }

        /// <summary>
        /// Records the top of each visible row in `RowStack` coordinates, keyed by song id.
        /// </summary>
        private Dictionary<Guid, double> RowScreenPositions()
        {
            var positions = new Dictionary<Guid, double>();
            foreach (var row in _rowPool)
            {
                if (row.Visibility != Visibility.Visible || row.Song is not { } song) continue;
                positions[song.Id] = row.TranslatePoint(new Point(0, 0), RowStack).Y;
            }
            return positions;
        }

        private void SettleRows(Dictionary<Guid, double> before)
        {
            // After the drop and the redisplay, every row sits in its new
            // slot: set each one back where it was on screen and let it glide.
            RowStack.UpdateLayout();
            foreach (var row in _rowPool)
            {
                if (row.Visibility != Visibility.Visible || row.Song is not { } song) continue;
                if (!before.TryGetValue(song.Id, out var was)) continue;
                var delta = was - row.TranslatePoint(new Point(0, 0), RowStack).Y;
                if (Math.Abs(delta) < 0.5) continue;
                DragSlide.To(row, y: delta, animate: false);
                DragSlide.To(row, y: 0, animate: true);
            }
        }

        /// <summary>
        /// Does nothing without a drag. Otherwise it clears the offsets and z-order of every pooled
        /// row, not only the ones that moved.
        /// </summary>
        private void CancelRowDrag()
        {
            if (_drag == null) return;
            _drag = null;
            ClearDragOffsets();
        }

        private void OfferPdfExport()
        {
            // One-shot: the pending export is offered once, then cleared.
            if (!_store.PendingPdfExport) return;
            _store.PendingPdfExport = false;
            Show(new ExportPdfWindow(_store, _settings));
        }

        /// <summary>
        /// Redisplays first so the new row is present before its index is looked up. With the
        /// setlist on, only a new note row opens the editor, and an added song is left without one.
        /// </summary>
        private void AddAndEdit(Guid id)
        {
            if (Core.SongStore.ListenerLocked) return;
            Apply();
            if (_store.IndexOf(id) is not { } index) return;
            if (SetlistOn && !_store.Songs[index].IsNoteRow) return;
            Show(new SongEditorWindow(_store, _settings, id, addNew: true));
            Apply();
        }

        /// <summary>
        /// Needs no redisplay of its own because `Show` already applies one after the editor
        /// closes.
        /// </summary>
        private void OpenEditor(Model.Song song)
        {
            if (Core.SongStore.ListenerLocked) return;
            Show(new SongEditorWindow(_store, _settings, song.Id, addNew: false));
        }
    }
}
