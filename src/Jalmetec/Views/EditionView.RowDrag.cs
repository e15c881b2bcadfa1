/*
 * Manages the edition list's pooled song rows and the pointer gestures on them, along with the row
 * context menu, editor dialogs and some text helpers. A left press records the row and the point
 * in RowStack coordinates in _pressRow and _pressAt. A mostly vertical move past a small threshold
 * lifts the row into a RowDrag snapshot stored in _drag, and the other rows slide to open a gap.
 * Release either selects the row, when no drag began, or moves the song in the store and animates
 * each row from its old position. Lost capture cancels the drag, and a new press clears any
 * leftover one.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Model;

using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Path = System.Windows.Shapes.Path;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// The main edition window: song list, transport bar, menu, show overlays.
/// </summary>
public sealed partial class EditionView : UserControl, IEditionView
{
    /// <summary>
    /// Snapshot taken at lift time. Index is the dragged song's store index and Height is its row
    /// height. Rows maps each visible song to its store index and vertical midpoint before any
    /// shifting, so drop targets are measured against the original layout. Offset is the pointer's
    /// vertical displacement, and Drop is the store index the song would be inserted before.
    /// </summary>
    private sealed class RowDrag
    {
        public required Guid Id { get; init; }
        public required int Index { get; init; }
        public required double Height { get; init; }
        public required Dictionary<Guid, (int index, double mid)> Rows { get; init; }
        public double Offset { get; set; }
        public int Drop { get; set; }
    }
    /// <summary>
    /// Walks from start by step and returns the first enabled row that is not a note row. Returns
    /// null when it runs off either end, or at once when start is out of range.
    /// </summary>
    private static Song? NearestPlayable(IReadOnlyList<Song> visible, int start, int step)
    {
        for (int index = start; index >= 0 && index < visible.Count; index += step)
        {
            if (!visible[index].IsNoteRow && visible[index].Enabled)
            {
                return visible[index];
            }
        }
        return null;
    }

    /// <summary>
    /// Note rows get no text. A playing song shows elapsed time, or under the Remaining setting
    /// with a known length shows length minus progress clamped at zero, e.g. 240 and 250 give 0. A
    /// song that is not playing shows its stored length, or null when unknown.
    /// </summary>
    private string? LengthText(Song song, bool playing)
    {
        if (song.IsNoteRow)
        {
            return null;
        }
        if (playing)
        {
            var total = _store.SongLengthSeconds(song);
            if (_settings.PlaybackTime == PlaybackTime.Remaining && total is { } span)
            {
                // Reached seconds take precedence over elapsed seconds, and zero is used when
                // neither is known.
                int elapsed = _store.PlaybackReachedSeconds ?? _store.PlaybackElapsedSeconds ?? 0;
                return Song.FormatLength(Math.Max(0, span - elapsed));
            }
            return Song.FormatLength(_store.PlaybackElapsedSeconds ?? 0);
        }
        return _store.SongLengthSeconds(song) is { } seconds ? Song.FormatLength(seconds) : null;
    }

    /// <summary>
    /// Attached property that stores a SizeChangedEventHandler on an element, registered with
    /// EditionView as owner.
    /// </summary>
    private static readonly DependencyProperty ClipFitterProperty =
        DependencyProperty.RegisterAttached("ClipFitter", typeof(SizeChangedEventHandler), typeof(EditionView));

    /// <summary>
    /// Records the icon in _icons keyed by the button before showing it as the button's content.
    /// </summary>
    private void SetButtonIcon(Button button, FrameworkElement icon)
    {
        _icons[button] = icon;
        button.Content = icon;
    }

    /// <summary>
    /// Returns an empty string when no hotkey is assigned. Otherwise returns the hotkey text in
    /// parentheses with a leading space, ready to append to a label.
    /// </summary>
    private string HotkeySuffix(AppAction action)
    {
        if (_settings.Hotkey(action) is not { } hotkey)
        {
            return "";
        }
        return " (" + hotkey.Display + ")";
    }

    /// <summary>
    /// Opens the sheet once when work starts and finishes and clears it once when work stops. Calls
    /// with an unchanged state do nothing, and the ref keeps the caller's field in step.
    /// </summary>
    private void UpdateProgressSheet(ref ProgressSheet? sheet, bool running, string caption, double width, Action cancel)
    {
        if (running && sheet is null)
        {
            sheet = ProgressSheet.Open(_host, _settings, caption, width, cancel);
            return;
        }
        if (!running && sheet is not null)
        {
            sheet.Finish();
            sheet = null;
        }
    }

    /// <summary>Turns typed digits into an "hh:mm" style text of at most four digits.</summary>
    internal static string FormatTimeText(string raw)
    {
        // Leading zeros are dropped before taking four digits: "0930" gives "930", padded to
        // "0930", giving "09:30"; "00012345" gives "1234", giving "12:34"; "000" gives "".
        string digits = new string(raw.Where(char.IsDigit).SkipWhile(c => c == '0').Take(4).ToArray());
        if (digits.Length == 0)
        {
            return "";
        }
        string padded = digits.PadLeft(4, '0');
        return padded.Substring(0, 2) + ":" + padded.Substring(2);
    }

    /// <summary>
    /// Grows the pool to at least count and never shrinks it. Each new row has its handlers wired
    /// once and is appended to RowStack in pool order.
    /// </summary>
    private void EnsureRowCount(int count)
    {
        while (_rowPool.Count < count)
        {
            var row = new SongRowControl();
            row.EnabledChanged += (_, e) =>
            {
                // The store is left unchanged, but Apply still redraws the row from the store.
                if (_store.EditingLocked)
                {
                    Apply();
                    return;
                }
                _store.ToggleEnabled(e.Item1);
                Apply();
            };
            row.AutoplayToggled += (_, song) =>
            {
                if (_store.EditingLocked)
                {
                    return;
                }
                _store.ToggleAutoplay(song);
                Apply();
            };
            row.StopAtEndToggled += (_, song) =>
            {
                if (_store.EditingLocked)
                {
                    return;
                }
                _store.ToggleStopAtEnd(song);
                Apply();
            };
            row.ColumnMoved += (_, moved) => MoveColumn(moved.Item1, moved.Item2);
            // The press is taken in the preview phase. Moves and release drive the drag, and a
            // lost capture aborts it.
            row.PreviewMouseLeftButtonDown += (_, e) => BeginRowPress(row, e);
            row.MouseMove += (_, e) => TrackRowDrag(row, e);
            row.MouseLeftButtonUp += (_, e) => EndRowDrag(row, e);
            row.LostMouseCapture += (_, _) => CancelRowDrag();
            row.MouseRightButtonUp += (_, e) => ShowRowMenu(row, e);
            row.MouseDoubleClick += (_, e) =>
            {
                if (row.Song is not { } song)
                {
                    return;
                }
                // Double-clicks are ignored on the same areas that BeginRowPress refuses to treat
                // as a press.
                if (_store.CurrentMode == SongStore.Mode.Check
                    && row.IsTrailingBlock(e.OriginalSource))
                {
                    return;
                }
                if (SetlistOn && SongRowControl.IsSetlistBox(e.OriginalSource))
                {
                    return;
                }

                // Clearing the press means the button-up that follows does not also select the
                // row.
                _pressRow = null;
                if (_store.CurrentMode == SongStore.Mode.Show)
                {
                    _store.PlayByDoubleClick(song);
                    Apply();
                }
                else if (!SongStore.ListenerLocked)
                {
                    _store.TakeBackDoubleClickQueue(song);
                    OpenEditor(song);
                }
            };
            _rowPool.Add(row);
            RowStack.Children.Add(row);
        }
    }

    // ------------------------------------------------------------- windows

    private void Show(Window window)
    {
        // The host owns the modal dialog, and Apply afterwards picks up whatever the dialog
        // changed in the store.
        window.Owner = _host;
        window.ShowDialog();
        Apply();
    }

    private void ChooseBackgroundPicture()
    {
        // Width-to-height ratio of the list, or 0 while the panel has no height, which avoids
        // dividing by zero.
        double aspect = ListPanel.ActualHeight > 0 ? ListPanel.ActualWidth / ListPanel.ActualHeight : 0;
        Show(new BackgroundPictureWindow(_store, _settings, aspect));
    }

    // ---------------------------------------------------- song context menu

    private void ShowRowMenu(SongRowControl row, MouseButtonEventArgs e)
    {
        // Nothing opens while editing is locked. Note rows get a shorter menu without Play, Loop,
        // Copy, Paste or the second separator.
        if (_store.EditingLocked || row.Song is not { } song)
        {
            return;
        }

        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = row };

        void AddMenuItem(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        AddMenuItem("Add Song…", () =>
        {
            // The press and capture are dropped before the modal dialog opens, so the earlier
            // press cannot later be taken for a drag.
            _pressRow = null;
            row.ReleaseMouseCapture();
            ShowAddSongDialog(song);
        });
        AddMenuItem("Add Note Row…", () =>
        {
            _pressRow = null;
            row.ReleaseMouseCapture();
            ShowAddNoteRowDialog(song);
        });

        if (!song.IsNoteRow)
        {
            AddMenuItem("Play", () => _store.Play(song));
        }

        AddMenuItem("Edit…", () => OpenEditor(song));

        // The loop toggle appears only when the store reports a loop state for the song.
        if (!song.IsNoteRow && _store.SongLoopState(song) is { } loop)
        {
            var toggle = new MenuItem { Header = "Loop Song", IsCheckable = true, IsChecked = loop };
            toggle.Click += (_, _) =>
            {
                _store.ToggleSongLoop(song);
                Apply();
            };
            menu.Items.Add(toggle);
        }

        menu.Items.Add(new Separator());
        if (!song.IsNoteRow)
        {
            AddMenuItem("Copy", () => _store.CopySong(song));
        }
        AddMenuItem("Duplicate", () => _store.DuplicateSong(song));
        if (!song.IsNoteRow)
        {
            if (_store.HasCopiedSong)
            {
                AddMenuItem("Paste", () => _store.PasteSong(song));
            }
            menu.Items.Add(new Separator());
        }
        // The label shows the action that the current enabled state allows.
        AddMenuItem(song.Enabled ? "Skip" : "Unskip", () => _store.ToggleEnabled(song));
        AddMenuItem("Delete", () => _store.DeleteFrom(song));

        menu.IsOpen = true;
    }

    // ---------------------------------------------------- column reordering

    private void MoveColumn(SongColumn column, SongColumn? before)
    {
        if (SongStore.ListenerLocked)
        {
            return;
        }
        // An undo step is recorded before the settings change, and nothing happens under the
        // listener lock.
        _store.RecordUndo(false);
        _settings.MoveColumn(column, before);
    }

    // ------------------------------------------------------------ drag reorder

    private void BeginRowPress(SongRowControl row, MouseButtonEventArgs e)
    {
        // Any unfinished drag is cleared first. Presses on the Check-mode trailing block or the
        // setlist box leave _pressRow null, so neither a drag nor a selection follows them.
        CancelRowDrag();
        _pressRow = null;
        if (row.Song is null)
        {
            return;
        }

        if (_store.CurrentMode == SongStore.Mode.Check
            && row.IsTrailingBlock(e.OriginalSource))
        {
            return;
        }

        if (SetlistOn && SongRowControl.IsSetlistBox(e.OriginalSource))
        {
            return;
        }

        _pressRow = row;
        _pressAt = e.GetPosition(RowStack);
    }

    private void TrackRowDrag(SongRowControl row, MouseEventArgs e)
    {
        // A move without the button held never starts or continues a drag.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            if (_drag is null)
            {
                // The release was delivered elsewhere. Forget the press so that a later,
                // unrelated movement is not mistaken for a drag.
                _pressRow = null;
            }
            return;
        }

        if (_drag is null)
        {
            // Only the row that was pressed can start a drag, and not while a pair divider handle
            // is held.
            if (!ReferenceEquals(_pressRow, row) || PairDividerHandle.AnyHeld)
            {
                return;
            }
            var now = e.GetPosition(RowStack);
            double deltaY = now.Y - _pressAt.Y;
            double deltaX = now.X - _pressAt.X;
            // The move must exceed 6 px vertically and be more vertical than horizontal: dy 8 with
            // dx 3 lifts, dy 8 with dx 10 does not, and dy 5 never lifts.
            if (Math.Abs(deltaY) <= 6 || Math.Abs(deltaY) <= Math.Abs(deltaX))
            {
                return;
            }
            if (_store.EditingLocked)
            {
                return;
            }
            // Lift returns null when the song is no longer in the store, which ends the press.
            _drag = Lift(row);
            if (_drag is null)
            {
                _pressRow = null;
                return;
            }
            // Capture keeps moves and the release coming to this row when the pointer leaves it.
            // The first ApplyGaps runs unanimated with Drop equal to Index, so no row moves yet.
            row.CaptureMouse();
            ApplyGaps(animate: false);
        }

        if (_drag is not { } drag)
        {
            return;
        }

        var point = e.GetPosition(RowStack);
        // The offset is measured from the press point, so the lifted row keeps its grip point
        // under the pointer.
        drag.Offset = point.Y - _pressAt.Y;
        MoveLiftedRow();
        int target = DropIndexAt(drag, point.Y);
        // Gaps are recomputed and animated only when the target index changes.
        if (target == drag.Drop)
        {
            return;
        }
        drag.Drop = target;
        ApplyGaps(animate: true);
    }

    private RowDrag? Lift(SongRowControl row)
    {
        if (row.Song is not { } song || _store.IndexOf(song.Id) is not { } index)
        {
            return null;
        }
        var rows = new Dictionary<Guid, (int index, double mid)>();
        foreach (var candidate in _rowPool)
        {
            if (candidate.Visibility != Visibility.Visible || candidate.Song is not { } other)
            {
                continue;
            }
            if (_store.IndexOf(other.Id) is not { } otherIndex)
            {
                continue;
            }
            // Midpoints come from each row's top in RowStack coordinates plus half its height.
            double top = candidate.TranslatePoint(new Point(0, 0), RowStack).Y;
            rows[other.Id] = (otherIndex, top + candidate.ActualHeight / 2);
        }
        return new RowDrag
        {
            Id = song.Id, Index = index,
            Height = row.ActualHeight, Rows = rows, Drop = index,
        };
    }

    /// <summary>
    /// Scans store order, skipping the dragged song and songs without a snapshot row, and returns
    /// the first index whose midpoint lies below y, or Count to append. With mids 20, 60 and 100
    /// for indexes 0 to 2, dragging index 1 at y 70 gives 2, which is Index plus 1, so the song
    /// stays put.
    /// </summary>
    private int DropIndexAt(RowDrag drag, double y)
    {
        for (int index = 0; index < _store.Songs.Count; index++)
        {
            var song = _store.Songs[index];
            if (song.Id == drag.Id || !drag.Rows.TryGetValue(song.Id, out var row))
            {
                continue;
            }
            if (y < row.mid)
            {
                return index;
            }
        }
        return _store.Songs.Count;
    }

    /// <summary>
    /// Moving up shifts rows in [Drop, Index) down by Height. Moving down shifts rows in (Index,
    /// Drop) up. For Index 2, Drop 5 and Height 30, rows 3 and 4 get -30 and row 5 gets 0, because
    /// the song lands before it.
    /// </summary>
    private static double GapShift(RowDrag drag, int index)
    {
        if (index == drag.Index)
        {
            return 0;
        }
        if (drag.Drop <= drag.Index)
        {
            return drag.Drop <= index && index < drag.Index ? drag.Height : 0;
        }
        return drag.Index < index && index < drag.Drop ? -drag.Height : 0;
    }

    private void MoveLiftedRow()
    {
        if (_drag is not { } drag)
        {
            return;
        }
        foreach (var candidate in _rowPool)
        {
            if (candidate.Song is not { } song || song.Id != drag.Id)
            {
                continue;
            }
            // Follows the pointer without animation, and ZIndex 1 draws the lifted row above its
            // neighbours.
            DragSlide.To(candidate, 0, drag.Offset, animate: false);
            Panel.SetZIndex(candidate, 1);
            return;
        }
    }

    private void ApplyGaps(bool animate)
    {
        if (_drag is not { } drag)
        {
            return;
        }
        foreach (var row in _rowPool)
        {
            // Only visible rows from the lift snapshot are shifted, each using its store index at
            // lift time.
            if (row.Visibility != Visibility.Visible || row.Song is not { } song
                || song.Id == drag.Id
                || !drag.Rows.TryGetValue(song.Id, out var origin))
            {
                continue;
            }
            Panel.SetZIndex(row, 0);
            DragSlide.To(row, 0, GapShift(drag, origin.index), animate);
        }
    }

    private void ClearDragOffsets()
    {
        // Resets every pooled row, hidden ones included.
        foreach (var row in _rowPool)
        {
            DragSlide.Clear(row);
            Panel.SetZIndex(row, 0);
        }
    }

    private void EndRowDrag(SongRowControl row, MouseButtonEventArgs e)
    {
        // Read before clearing, because the selection check below needs it.
        bool pressedHere = ReferenceEquals(_pressRow, row);
        _pressRow = null;
        if (_drag is not { } drag)
        {
            if (pressedHere && row.Song is { } song)
            {
                // No drag happened: this click selects the row. A release away from the
                // press point must not select.
                var up = e.GetPosition(RowStack);
                // A click must stay under 6 px on each axis. Ctrl toggles the selection (Ctrl wins
                // when Shift is also held), Shift extends it, and otherwise only this row is
                // selected.
                if (Math.Abs(up.X - _pressAt.X) < 6 && Math.Abs(up.Y - _pressAt.Y) < 6)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                    {
                        _store.ToggleSelection(song);
                    }
                    else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    {
                        _store.ExtendSelection(song);
                    }
                    else
                    {
                        _store.SelectOnly(song);
                    }
                    Apply();
                }
            }
            return;
        }
        e.Handled = true;
        _drag = null;
        if (row.IsMouseCaptured)
        {
            row.ReleaseMouseCapture();
        }

        // Positions are read while rows still carry their drag offsets, so SettleRows starts each
        // row where it was last seen.
        var before = RowScreenPositions();
        ClearDragOffsets();

        // A drop just before or after the song's own place leaves the order unchanged and records
        // no undo.
        if (drag.Drop == drag.Index || drag.Drop == drag.Index + 1)
        {
            Apply();
            SettleRows(before);
            return;
        }

        // Drop names the song to insert before, and Count becomes null, meaning the end of the
        // list.
        Guid? beforeId = drag.Drop < _store.Songs.Count ? _store.Songs[drag.Drop].Id : null;
        _store.RecordUndo(false);
        _store.MoveSong(drag.Id, beforeId);
        Apply();
        SettleRows(before);
    }

    private Dictionary<Guid, double> RowScreenPositions()
    {
        var positions = new Dictionary<Guid, double>();
        foreach (var row in _rowPool)
        {
            if (row.Visibility != Visibility.Visible || row.Song is not { } song)
            {
                continue;
            }
            positions[song.Id] = row.TranslatePoint(new Point(0, 0), RowStack).Y;
        }
        return positions;
    }

    private void SettleRows(Dictionary<Guid, double> before)
    {
        // Layout is forced so that the new positions can be read at once.
        RowStack.UpdateLayout();
        foreach (var row in _rowPool)
        {
            if (row.Visibility != Visibility.Visible || row.Song is not { } song
                || !before.TryGetValue(song.Id, out double previous))
            {
                continue;
            }
            double now = row.TranslatePoint(new Point(0, 0), RowStack).Y;
            double delta = previous - now;
            // Rows that moved 0.5 px or more jump back to their old place and then animate to
            // zero: previous 120 and now 60 start at +60.
            if (Math.Abs(delta) < 0.5)
            {
                continue;
            }
            DragSlide.To(row, 0, delta, animate: false);
            DragSlide.To(row, 0, 0, animate: true);
        }
    }

    /// <summary>Abort an in-flight gesture without applying it to the store.</summary>
    private void CancelRowDrag()
    {
        // A pending press in _pressRow is left untouched.
        if (_drag is null)
        {
            return;
        }
        _drag = null;
        ClearDragOffsets();
    }

    private void OfferPdfExport()
    {
        if (!_store.PendingPdfExport)
        {
            return;
        }
        // The flag is cleared before the dialog opens, so the export is offered only once per
        // request.
        _store.PendingPdfExport = false;
        Show(new ExportPdfWindow(_store, _settings));
    }

    // ---------------------------------------------------------- editor flow

    private void AddAndEdit(Guid id)
    {
        if (SongStore.ListenerLocked)
        {
            return;
        }
        // Apply runs first so the new row is shown before the editor opens. An unknown id does
        // nothing, and with the setlist on only note rows open the editor.
        Apply();
        if (_store.IndexOf(id) is not { } index)
        {
            return;
        }
        if (SetlistOn && !_store.Songs[index].IsNoteRow)
        {
            return;
        }
        Show(new SongEditorWindow(_store, _settings, id, created: true));
        Apply();
    }

    /// <summary>A new Song after the row, opened in the editor as the Add Song item does.</summary>
    private void ShowAddSongDialog(Song after) => AddAndEdit(_store.AddBlankSong(after.Id));

    /// <summary>A new note row after the row, opened in the editor.</summary>
    private void ShowAddNoteRowDialog(Song after) => AddAndEdit(_store.AddNoteRow(after.Id));

    private void OpenEditor(Song song)
    {
        // Blocked under the listener lock, and Show reapplies the store when the editor closes.
        if (SongStore.ListenerLocked)
        {
            return;
        }
        Show(new SongEditorWindow(_store, _settings, song.Id, created: false));
    }
}
