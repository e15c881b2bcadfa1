/*
 * Supplies small formatting and UI helpers for the edition view, plus nested classes that each
 * hold the state one event handler or query callback needs, such as a song, a menu or the owning
 * view. Row context menu items each run their work through a handler that then calls the view's
 * Apply, so every action is followed by a refresh. The setlist menus share one SetlistMenuBuilder
 * whose settled flag is set by item clicks or arrow-key navigation. A deferred close handler reads
 * that flag to decide whether to clear the view's setlist focus. In the show start dialog, clock
 * text is reformatted on each change, and the Done button follows whether the result parses.
 */
using Microsoft.Win32;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Win = System.Windows.Input;
using WpfKeyboard = System.Windows.Input.Keyboard;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.Windows.Shapes.Path;

namespace VelteVo.Reaper.Views
{
    public sealed partial class EditionView : UserControl, IEditionView
    {
        /// <summary>
        /// Registers an attached property whose value is a SizeChanged handler, so a handler can be
        /// stored on the element it serves.
        /// </summary>
        private static readonly System.Windows.DependencyProperty ClipFitterProperty =
            System.Windows.DependencyProperty.RegisterAttached("ClipFitter",
                typeof(SizeChangedEventHandler), typeof(EditionView));
        /// <summary>
        /// Records the icon in _icons keyed by the button, so a later call for the same button
        /// replaces the entry rather than adding one, then shows it as the content.
        /// </summary>
        private void SetButtonIcon(Button button, FrameworkElement icon)
        {
            _icons[button] = icon;
            button.Content = icon;
        }
        private string HotkeyHint(AppAction action)
        {
            // Returns a suffix such as " (X)" when the action has a hotkey whose display text is
            // X; with no hotkey it returns an empty string, leaving the label unchanged.
            return _settings.Hotkey(action) is { } h ? $" ({h.Display})" : "";
        }
        /// <summary>
        /// Acts only on a state change: it opens a sheet when running starts with none open, and
        /// finishes and nulls it when running stops. Repeated calls with the same state do nothing,
        /// and the ref parameter lets the caller's field track the sheet.
        /// </summary>
        private void UpdateProgressSheet(ref ProgressSheet? sheet, bool running, string caption,
            double width, Action cancel)
        {
            if (running && sheet == null)
                sheet = ProgressSheet.Open(_host, _settings, caption, width, cancel);
            else if (!running && sheet != null) { sheet.Finish(); sheet = null; }
        }
        /// <summary>
        /// Keeps digits only, drops leading zeros, takes the first four, left-pads to four and
        /// inserts a colon. For example "9:30" gives digits 930, padded 0930, result "09:30".
        /// "12345" gives "12:34", and text with no digits or only zeros gives "".
        /// </summary>
        internal static string FormatClockText(string raw)
        {
            string d = new(raw.Where(char.IsDigit).SkipWhile(c => c == '0').Take(4).ToArray());
            if (d.Length == 0) return "";
            string p = d.PadLeft(4, '0');
            return p[..2] + ":" + p[2..];
        }
        /// <summary>
        /// Holds the dragged row's id, starting index and height, plus a map from each row's id to
        /// its index and vertical center. Offset and Drop are the only parts that change after
        /// creation.
        /// </summary>
        private sealed class RowDrag
        {
            public required System.Guid Id { get; init; }
            public required int Index { get; init; }
            public required double Height { get; init; }
            public required Dictionary<System.Guid,
                (int Index, double Center)> Rows { get; init; }
            public double Offset { get; set; }
            public int Drop { get; set; }
        }

        /// <summary>
        /// Static delegate slots plus a shared Instance whose methods can be bound to them as
        /// callbacks.
        /// </summary>
        private sealed class DelegateCache
        {
            public static Func<double> DoubleSupplier;
            public static Func<NamedColor, bool> NotGrayColor;
            public static Func<SongStore.SetlistLocator, double?> LocatorBeats;
            public static Func<MenuItem, bool> MenuItemChecked;
            public static Func<MenuItem, bool> MenuItemEnabled;
            public static Func<MenuItem, bool> MenuItemVisible;
            public static Func<MenuItem, bool> MenuItemOpen;
            public static Func<MenuItem, bool> MenuItemHighlighted;
            public static Func<Song, bool> SongPredicate;
            public static Func<double> DoubleFactory;
            public static Func<NamedColor, bool> SelectableColor;
            public static Func<char, bool> IsDigitChar;
            public static Func<Song, string> SongTitleSelector;
            public static Func<SongColumn, double> ColumnWidthSelector;
            public static Predicate<SongColumn> ColumnPredicate;
            public static readonly DelegateCache Instance = new();

            internal bool IsNotGrayKind(NamedColor c) => c.Kind != NamedColorKind.Gray;

            internal bool IsHighlighted(MenuItem i) => i.IsHighlighted;

            internal bool IsNotGray(NamedColor c) => c != NamedColor.Gray;

            /// <summary>
            /// Fixed-zone columns always get a fraction of 0. Other columns read the default keyed
            /// "colFrac." plus the column's raw name, so a raw name x reads "colFrac.x", falling
            /// back to the column's own default fraction.
            /// </summary>
            internal double ColumnFraction(SongColumn c) =>
                RowMetrics.IsFixedZone(c) ? 0d : Defaults.Double("colFrac." + c.Raw(), c.DefaultFraction());

            internal bool IsNotFixedZone(SongColumn c) => !RowMetrics.IsFixedZone(c);
        }

        private sealed class PointerHideState
        {
            public EditionView Owner;
            public Point Anchor;

            /// <summary>
            /// Converts the pointer to screen coordinates, so Anchor must be in screen coordinates
            /// too. Moves within 2 units on both axes count as jitter and are ignored: with anchor
            /// (100,100), a move to (102,101) is ignored but (103,100) is not.
            /// </summary>
            internal void OnPointerMoved(object sender, Win.MouseEventArgs e)
            {
                Point p = Owner._host.PointToScreen(e.GetPosition(Owner._host));
                if (Math.Abs(p.X - Anchor.X) <= 2d && Math.Abs(p.Y - Anchor.Y) <= 2d) return;
                // Unsubscribes itself on the first real move, so the cursor is restored once and
                // later moves cost nothing.
                Owner._host.PreviewMouseMove -= OnPointerMoved;
                Win.Mouse.OverrideCursor = null;
                Owner._pointerHidden = false;
            }
        }

        private sealed class ColorLabelMapper
        {
            public bool light;

            /// <summary>
            /// The light flag is passed to Resolve, so the same named color can yield a different
            /// Color for light and dark appearance.
            /// </summary>
            internal (string, Color?) GetLabelAndColor(NamedColor c) => (c.Label(), c.Resolve(light));
        }

        private sealed class PanelClipper
        {
            public FrameworkElement panel;
            public double radius;

            internal void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Uses the actual rendered size, so the clip follows the panel after layout rather
                // than its requested size.
                double w = panel.ActualWidth;
                double h = panel.ActualHeight;
                // A panel with zero or negative width or height gets no clip at all instead of a
                // degenerate rounded rectangle.
                if (w <= 0d || h <= 0d) { panel.Clip = null; return; }
                panel.Clip = new RectangleGeometry(new Rect(0d, 0d, w, h), radius, radius);
            }
        }

        private sealed class ArrangementColorMapper
        {
            public bool light;

            internal ArrangementColorChoice CreateColorChoice(NamedColor c) =>
                new(c.Raw(), c.Label(), c.Resolve(light));

            /// <summary>
            /// Parses the stored raw string back into a named color and resolves it with the same
            /// light flag used when the choices were built.
            /// </summary>
            internal Color? ParseColor(string raw) => NamedColorExtensions.Parse(raw).Resolve(light);
        }

        private sealed class ShowStartDialog
        {
            public TextBox placeholder;
            public TextBox field;
            public SheetWindow sheet;

            internal void UpdateDoneButton()
            {
                // The placeholder shows only while the field is empty.
                placeholder.Visibility = field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                Button done = sheet.ButtonLabelled("Done");
                // The Done button may be absent, and when present it is enabled only while the
                // text parses as a clock time.
                if (done != null)
                    done.IsEnabled = SongStore.TryParseClockTime(field.Text, out _, out _);
            }

            internal void OnTextChanged(object sender, TextChangedEventArgs e)
            {
                // Setting Text to a different value raises TextChanged again. The handler then
                // re-enters with already formatted text and reaches UpdateDoneButton on that pass,
                // which is why this pass returns early.
                string text = FormatClockText(field.Text);
                if (text != field.Text)
                {
                    field.Text = text;
                    // Replacing Text programmatically does not keep the caret where the user
                    // typed, so it is moved to the end.
                    field.CaretIndex = text.Length;
                    return;
                }
                UpdateDoneButton();
            }

            internal void OnLoadedFocus(object sender, RoutedEventArgs e)
            {
                // Syncs the placeholder and Done state before any edit, since TextChanged has not
                // fired yet for the initial text.
                UpdateDoneButton();
                field.Focus();
            }
        }

        private sealed class TextMeasurer
        {
            public double PixelsPerDip;
            public Typeface title;
            public double size;
            public Func<string, double> WordWidth;

            /// <summary>
            /// Uses the width including trailing whitespace so a trailing space still counts, and
            /// PixelsPerDip so the measurement matches the display scaling.
            /// </summary>
            internal double MeasureTextWidth(string text, Typeface face, double em) =>
                new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    face, em, Brushes.Black, PixelsPerDip).WidthIncludingTrailingWhitespace;

            internal double MeasureWord(string word) => MeasureTextWidth(word, title, size);
        }

        private sealed class FixedZoneWidthProvider
        {
            public double scale;

            /// <summary>
            /// Passes the captured scale through to RowMetrics for the given column.
            /// </summary>
            internal double? GetFixedZoneWidth(SongColumn c) => RowMetrics.FixedZoneWidth(c, scale);
        }

        private sealed class RowMenuContext
        {
            public EditionView Owner;
            public ContextMenu menu;
            public Song song;

            internal void AddMenuItem(string header, Action work)
            {
                // Each item gets its own handler instance capturing its work, so items do not
                // share state between clicks.
                var handler = new MenuActionHandler { Owner = this, work = work };
                var item = new MenuItem { Header = header };
                item.Click += handler.OnMenuItemClick;
                menu.Items.Add(item);
            }

            internal void AddBlankSongAndEdit() => Owner.AddAndEdit(Owner._store.AddBlankSong(song.Id));

            internal void AddNoteRowAndEdit() => Owner.AddAndEdit(Owner._store.AddNoteRow(song.Id));

            internal void PlaySong() => Owner._store.Play(song);

            internal void OpenSongEditor() => Owner.OpenEditor(song);

            /// <summary>
            /// This is attached directly as a click handler rather than through AddMenuItem, so it
            /// calls Apply itself.
            /// </summary>
            internal void OnToggleLoop(object sender, RoutedEventArgs e)
            {
                Owner._store.ToggleSongLoop(song);
                Owner.Apply();
            }

            internal void CopySong() => Owner._store.CopySong(song);

            internal void DuplicateSong() => Owner._store.DuplicateSong(song);

            internal void PasteSong() => Owner._store.PasteSong(song);

            internal void ToggleSongEnabled() => Owner._store.ToggleEnabled(song);

            internal void DeleteSong() => Owner._store.DeleteFrom(song);
        }

        private sealed class MenuActionHandler
        {
            public Action work;
            public RowMenuContext Owner;

            internal void OnMenuItemClick(object sender, RoutedEventArgs e)
            {
                // Apply runs after the work so the view reflects whatever the store change did.
                work();
                Owner.Owner.Apply();
            }
        }

        private sealed class MarkerLocatorMatcher
        {
            public Song song;
            public EditionView Owner;
            public bool end;

            /// <summary>
            /// Matches a locator whose number equals the song's marker.
            /// </summary>
            internal bool IsSongMarker(SongStore.SetlistLocator l) => l.Number == song.Marker;

            internal bool IsSongMarkerAlt(SongStore.SetlistLocator l) => l.Number == song.Marker;
        }

        private sealed class NumberLocatorMatcher
        {
            public int Number;

            internal bool MatchesNumber(SongStore.SetlistLocator l) => l.Number == Number;
        }

        private sealed class SetlistFocusOpener
        {
            public Guid id;
            public MarkerLocatorMatcher Matcher;

            internal void FocusSetlist(SetlistBox box)
            {
                // Focus is recorded before the menu opens, so the menu's handlers see which
                // setlist and which end are active.
                Matcher.Owner._setlistFocus = (id, Matcher.end);
                Matcher.Owner.OpenSetlistMenu(box, id, Matcher.end);
                Matcher.Owner.ShowSetlistFocus();
            }
        }

        private sealed class SetlistMenuBuilder
        {
            public bool settled;
            public EditionView Owner;
            public Guid id;
            public ContextMenu menu;
            public Song song;
            public Action OnCompleted;

            internal void AddCheckedItem(string text, bool on, Action<Song> pick)
            {
                var click = new SetlistItemClick { Owner = this, on = on, pick = pick };
                // WPF reads a single underscore in a header as an access key marker, so
                // underscores are doubled to show them literally.
                var item = new MenuItem { Header = text.Replace("_", "__"), IsChecked = on };
                item.Click += click.OnItemClick;
                menu.Items.Add(item);
            }

            internal void AddSetlistLocators(IReadOnlyList<SongStore.SetlistLocator> free,
                IEnumerable<SongStore.SetlistLocator> all, Action<SongStore.SetlistLocator> add)
            {
                // The rest are locators not already in free and whose names are not song-section
                // names.
                List<SongStore.SetlistLocator> rest = all
                    .Where(l => !free.Contains(l) && !SongSectionName.Matches(l.Name))
                    .ToList();
                foreach (SongStore.SetlistLocator l in free) add(l);
                // Free locators come first, then the rest. A separator appears only when both
                // groups are non-empty: free [A] and rest [B] give A, separator, B.
                if (free.Count > 0 && rest.Count > 0) menu.Items.Add(new Separator());
                foreach (SongStore.SetlistLocator l in rest) add(l);
            }

            internal bool IsSongMarker(SongStore.SetlistLocator l) => l.Number == song.Marker;

            internal void SetEndNoBackingTrack(Song s) =>
                Owner._store.SetSetlistEnd(s, SongStore.SetlistEndKind.NoBackingTrack, 0);

            internal void ClearSetlistEnd(Song s) =>
                Owner._store.SetSetlistEnd(s, SongStore.SetlistEndKind.None, 0);

            internal void OnMenuOpened(object sender, RoutedEventArgs e)
            {
                // Takes keyboard focus so arrow keys and Escape reach this menu, then scrolls the
                // checked item into view.
                if (!menu.IsKeyboardFocusWithin) menu.Focus();
                menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.IsChecked)?.BringIntoView();
            }

            internal void OnMenuKeyDown(object sender, Win.KeyEventArgs e)
            {
                if (e.Key == Win.Key.Escape)
                {
                    // Escape closes without choosing and clears the setlist focus immediately.
                    e.Handled = true;
                    menu.IsOpen = false;
                    Owner._setlistFocus = null;
                    Owner.ShowSetlistFocus();
                    return;
                }
                if (e.Key != Win.Key.Left && e.Key != Win.Key.Right) return;
                e.Handled = true;
                bool back = e.Key == Win.Key.Left;
                MenuItem highlighted = menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.IsHighlighted);
                // Settled is set before closing so the deferred restore keeps the focus. The
                // highlighted item is then clicked to commit it, and Left moves to the previous
                // setlist while Right moves to the next.
                settled = true;
                menu.IsOpen = false;
                highlighted?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Owner.TabSetlist(back);
            }

            internal void OnMenuClosed(object sender, RoutedEventArgs e)
            {
                // Queued at background priority rather than run at once, so the restore sees
                // settled only after the current input has been processed.
                Owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RestoreSetlistFocus));
            }

            internal void RestoreSetlistFocus()
            {
                // Focus is cleared only when the menu closed without a choice or navigation and
                // focus is still set.
                if (settled || !Owner._setlistFocus.HasValue) return;
                Owner._setlistFocus = null;
                Owner.ShowSetlistFocus();
            }
        }

        private sealed class SetlistItemClick
        {
            public bool on;
            public Action<Song> pick;
            public SetlistMenuBuilder Owner;

            internal void OnItemClick(object sender, RoutedEventArgs e)
            {
                Owner.settled = true;
                // Clicking an already checked item changes nothing. Otherwise the pick applies to
                // the song found for the menu's id, and is skipped when none is found.
                if (!on && Owner.Owner.SetlistSong(Owner.id) is { } s)
                    pick(s);
                Owner.Owner.ShowSetlistFocus();
            }
        }

        private sealed class EndSetlistMenuContext
        {
            public double? start;
            public double next;
            public int? endNumber;
            public SetlistMenuBuilder Owner;

            /// <summary>
            /// The range is start exclusive and next inclusive, and a null start means no lower
            /// bound. With start 4 and next 16, a locator at beat 4 is excluded and one at 16 is
            /// included.
            /// </summary>
            internal bool IsInRange(SongStore.SetlistLocator l) =>
                l.Beats > (start ?? double.NegativeInfinity) && l.Beats <= next;

            internal bool IsAfterStart(SongStore.SetlistLocator l) =>
                l.Beats > (start ?? double.NegativeInfinity);

            internal void AddLocatorItem(SongStore.SetlistLocator l)
            {
                // The number is copied to a local so the click lambda captures this locator's
                // number.
                int number = l.Number;
                // Checked only when the song has playback and its current end locator is this one.
                bool on = !Owner.song.NoPlayback && endNumber == number;
                Owner.AddCheckedItem(SetlistLabel(l), on,
                    s => Owner.Owner._store.SetSetlistEnd(s, SongStore.SetlistEndKind.Locator, number));
            }
        }

        private sealed class SetlistGroupMenu
        {
            public bool isRegion;
            public SetlistMenuBuilder Owner;

            internal void AddGroupItems(IReadOnlyList<SongStore.SetlistLocator> group,
                IReadOnlyList<SongStore.SetlistLocator> all)
            {
                Owner.AddSetlistLocators(group, all, l =>
                    Owner.AddCheckedItem(SetlistLabel(l),
                        l.IsRegion == isRegion && l.Number == Owner.song.Marker,
                        s => Owner.Owner._store.SetSetlistStart(s, l)));
            }
        }
    }
}
