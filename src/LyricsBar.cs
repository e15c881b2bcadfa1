using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace VelteVo;

/// <summary>
/// The lyrics section of the bar: a self-contained rich text box.
/// It owns its own selection, caret, undo, clipboard, and formatting, and stores
/// its text as a flat list of runs, one paragraph per line.
///
/// The state lives in LyricsBarState.
/// </summary>
public sealed partial class LyricsBar : Grid
{
    // ───────── geometry ─────────

    public const double StripHeight = 24.0;
    public const double SideMargin = 12.0;
    public const double WordsGap = 16;
    /// <summary>
    /// The bar never goes narrower than this, even when the list beside it then drops below
    /// ListMinWidth. With a room of 500 and a gap of 16, WidthIn still gives 296.
    /// </summary>
    public const double MinBarWidth = 296;
    public const double MaxBarWidth = 1600;
    public const double DefaultWidth = 280;
    /// <summary>
    /// WidthIn leaves this much to the list. In a room of 1000 with a gap of 16, the bar tops out
    /// at 664.
    /// </summary>
    public const double ListMinWidth = 320;
    private static readonly FontFamily UiFont =
        Application.Current?.TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI");

    /// <summary>
    /// The text size at the default width: what a pinch scale of one means.
    /// </summary>
    public static readonly double PinchBase = TextSize(DefaultWidth);
    private const double FitAll = 400;
    /// <summary>
    /// This is the upper bound of the pinch scale, in multiples of PinchBase. The lower bound is
    /// 0.5.
    /// </summary>
    private const double PinchMost = 30;

    /// <summary>The body text size for a bar of the given width.</summary>
    public static double TextSize(double width) => Math.Min(Math.Max(width * 0.06, 13), 44);

    /// <summary>The bar's width in the given room: what was wanted, but never below the
    /// minimum and never so wide that the list beside it loses its own minimum.</summary>
    public static double WidthIn(double room, double wanted, double gap) =>
        Math.Min(Math.Max(wanted, MinBarWidth), Math.Max(MinBarWidth, room - gap - ListMinWidth));

    private readonly Grid _strip;
    private readonly StackPanel _keys;
    private readonly Border _rule;
    private readonly List<Border> _dividers = new();
    private readonly Border _fitKey, _colorKey;
    private readonly Dictionary<string, Border> _alignKeys;
    private readonly Dictionary<string, Border> _formatKeys;
    private readonly Dictionary<Border, FrameworkElement> _icons = new();
    private readonly Border _field;
    private readonly RichTextBox _box;
    private readonly Border _grip, _gripLine;
    private readonly DispatcherTimer _ticker;

    private LyricsBarState _state;
    private Window? _hostWindow;
    private string? _laidKey;
    private string? _laidAlign;
    private Color _laidInk;
    private Color _ink;
    private byte[]? _lastRtf;
    private bool _typing;
    private bool _laying;
    private bool _fitting;
    private bool _composing;
    private bool _fitMode;
    private double _desired;
    private double _fittedSize;
    private string? _fitSignature;
    private string _align;
    private Snapshot? _snapshot;
    private readonly Stack<Snapshot> _undo = new();
    private readonly Stack<Snapshot> _redo = new();
    private bool _coalescing;
    private int _lastKind;
    private bool _bold;
    private bool _italic;
    private int _script;
    private bool _formatting;
    /// <summary>
    /// These are static, so the last picked look is shared by every LyricsBar.
    /// </summary>
    private static bool _lastBold;
    private static bool _lastItalic;
    private static int _lastScript;
    private static LyricsColor? _lastColor;
    private bool _released;
    private Window? _window;
    private bool _pinching;
    private double _liveScale;
    private bool _atLimit;
    private bool _laySoon;
    private DispatcherTimer? _pinchEnd;
    private Point? _dragFrom;
    private bool _resizing;
    private double _resizeFrom;
    private double _resizeAt;

    public Func<LyricsBarState> StateNow { get; set; } = () => new LyricsBarState();
    public Action<string?, byte[], string> Changed { get; set; } = (_, _, _) => { };
    public Action<string, string> Aligned { get; set; } = (_, _) => { };
    public Action<bool> FitChanged { get; set; } = _ => { };
    public Action<string, double, string> SectionScaled { get; set; } = (_, _, _) => { };
    public Action<string> Unpinched { get; set; } = _ => { };
    public Action<bool> MoveRequested { get; set; } = _ => { };
    public Func<double> WidthNow { get; set; } = () => DefaultWidth;
    public Action<double> WidthChanged { get; set; } = _ => { };
    public Action ResizeEnded { get; set; } = () => { };
    public Func<Key, ModifierKeys, bool> WindowShortcut { get; set; } = (_, _) => false;

    // ───────── released keys ─────────

    private bool _paletteLent;   // keyboard is lent to the color menu, not given up — do not let go

    /// <summary>
    /// Let go of the keyboard: if the box holds it, hand it to the window.
    /// </summary>
    private void ForgetBox()
    {
        _released = true;
        // This is cleared first, so a color menu that closes later does not hand the keyboard
        // back.
        _paletteLent = false;
        // This falls back to the window remembered at load, for when GetWindow has nothing to
        // return.
        var window = Window.GetWindow(this) ?? _hostWindow;
        if (window == null) return;
        if (IsBox(FocusManager.GetFocusedElement(window))) FocusManager.SetFocusedElement(window, null);
        if (IsBox(Keyboard.FocusedElement)) Keyboard.Focus(window);
    }

    private bool IsBox(object? element) =>
        element == _box || element is Visual v && _box.IsAncestorOf(v);

    // ───────── building ─────────

    private Border StripKey(FrameworkElement icon, string tip, Action press)
    {
        Border key = new()
        {
            Width = 26, Height = 22, Background = Brushes.Transparent,
            Child = icon, ToolTip = tip, Cursor = Cursors.Arrow,
        };
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        _icons[key] = icon;
        PressRelease.OnClick(key, (_, e) =>
        {
            // Outside edit mode a press does nothing, yet it is still swallowed.
            if (_state.Edit) press();
            e.Handled = true;   // a click must not start a drag, nor reach the stage
        });
        key.Margin = new Thickness(1, 0, 1, 0);
        return key;
    }

    private Border Divider()
    {
        Border d = new()
        {
            Width = 1, Height = 14, Margin = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _dividers.Add(d);
        return d;
    }

    private void UpdateKeys(string align, bool pinched)
    {
        // The fit key dims while a pinch is under way.
        _icons[_fitKey].Opacity = _state.Fit && !pinched ? 1.0 : 0.4;
        foreach (var (value, key) in _alignKeys)
            _icons[key].Opacity = value == align ? 1.0 : 0.4;
        _icons[_formatKeys["bold"]].Opacity = _bold ? 1.0 : 0.4;
        _icons[_formatKeys["italic"]].Opacity = _italic ? 1.0 : 0.4;
        _icons[_formatKeys["superscript"]].Opacity = _script > 0 ? 1.0 : 0.4;
        _icons[_formatKeys["subscript"]].Opacity = _script < 0 ? 1.0 : 0.4;
        _icons[_colorKey].Opacity = 0.7;
    }

    /// <summary>
    /// Null and an empty array count as equal.
    /// </summary>
    private static bool SameBytes(byte[]? a, byte[]? b) =>
        a == b || (((a == null ? 0 : a.Length) == 0) && ((b == null ? 0 : b.Length) == 0))
        || (a != null && b != null && a.AsSpan().SequenceEqual(b));

    private void PressAlign(string value)
    {
        if (_state.Key is { } key) Aligned(key, value);
        Refresh();   // the box and its stored runs realign together
    }

    // ───────── color ─────────

    private void OpenPalette()
    {
        ContextMenu menu = new() { PlacementTarget = _colorKey, Placement = PlacementMode.Bottom };
        menu.Items.Add(new MenuItem { Header = "Text Color", IsEnabled = false });
        foreach (var (name, color) in _state.Palette)
        {
            MenuItem item = new() { Header = name, Icon = Swatch(color, _state.Ink) };
            var picked = color;
            // The color is applied after the click, at Input priority, once the menu is closing.
            item.Click += (_, _) => Dispatcher.BeginInvoke(() => ApplyColor(picked), DispatcherPriority.Input);
            menu.Items.Add(item);
        }
        // Remember whether the box had the keyboard, so it gets it back when the menu closes.
        _paletteLent = _box.IsKeyboardFocused;
        menu.Closed += (_, _) =>
        {
            if (!_paletteLent) return;
            Dispatcher.BeginInvoke(() =>
            {
                _paletteLent = false;
                if (!_box.IsKeyboardFocused) TakeKeyboard(false);
                ReportFormat();
            }, DispatcherPriority.Input);
        };
        menu.IsOpen = true;
    }

    /// <summary>A filled dot for a color; the no-color swatch is a ring in the ink.</summary>
    private static FrameworkElement Swatch(Color? color, Color ink)
    {
        // A light ink gets a little more opacity.
        bool light = ink.R + ink.G + ink.B > 384;
        // A sum over 384 means the channels average above 128. White ink, at 765, draws the ring
        // at 0.55 and black at 0.5. A dot is 10 across and the ring is 11.5.
        Ellipse mark = color is { } real
            ? new() { Width = 10, Height = 10, Fill = new SolidColorBrush(real) }
            : new()
            {
                Width = 11.5, Height = 11.5,
                Stroke = new SolidColorBrush(AppTheme.WithOpacity(ink, light ? 0.55 : 0.5)), StrokeThickness = 1.5,
            };
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        Grid holder = new() { Width = SideMargin, Height = SideMargin };
        holder.Children.Add(mark);
        return holder;
    }

    // ───────── the box ─────────

    private RichTextBox MakeBox()
    {
        // The box's built-in undo is off. The two stacks below are the only history, and a second
        // one inside the box would drift from them.
        RichTextBox box = new()
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            FontFamily = UiFont, AcceptsReturn = true, AcceptsTab = true, IsTabStop = false,
            IsUndoEnabled = false, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, AllowDrop = false,
            FocusVisualStyle = null,
            Document = NewDocument(),
        };
        box.TextChanged += (_, _) => OnTextChanged();
        box.SelectionChanged += (_, _) =>
        {
            // Selection moves made by LayIn or Fit are not the artist's, and they must not move
            // the snapshot's caret.
            if (_laying || _fitting) return;
            // Keeping the selection in the snapshot is what lets undo put the caret back.
            if (_snapshot is { } snap)
                _snapshot = snap with { Start = OffsetOf(box.Selection.Start), End = OffsetOf(box.Selection.End) };
            ReportFormat();
        };
        box.PreviewKeyDown += OnBoxKey;
        box.PreviewMouseDown += (_, _) => _coalescing = false;   // a new place to type is a new entry
        // Ctrl+wheel pinches; a plain wheel is left to scroll the box.
        box.PreviewMouseWheel += OnWheel;
        box.GotKeyboardFocus += (_, _) => OnTookKeyboard();
        box.LostKeyboardFocus += (_, e) => OnGaveKeyboard(e.NewFocus);
        // A new size refits the text.
        box.SizeChanged += (_, _) => Dispatcher.BeginInvoke(() => Fit(false), DispatcherPriority.Send);
        DataObject.AddPastingHandler(box, OnPasting);
        DataObject.AddCopyingHandler(box, OnCopying);
        // Mid-composition keystrokes flow through the IME; fit would yank text from under it.
        TextCompositionManager.AddPreviewTextInputStartHandler(box, (_, _) => _composing = true);
        TextCompositionManager.AddPreviewTextInputHandler(box, (_, _) => _composing = false);
        return box;
    }

    private static FlowDocument NewDocument()
    {
        FlowDocument doc = new() { PagePadding = new Thickness(0), FontFamily = UiFont };
        // Paragraphs sit flush: no margin between lines.
        Style paragraphStyle = new(typeof(Paragraph));
        paragraphStyle.Setters.Add(new Setter(Paragraph.MarginProperty, new Thickness(0)));
        doc.Resources.Add(typeof(Paragraph), paragraphStyle);
        return doc;
    }

    /// <summary>Rebuild the document from runs, keeping the selection where asked.
    /// An empty document for a new key starts with a run in the last picked look.</summary>
    private void LayIn(string? key, List<LyricsRun> runs, string align, bool keepSelection)
    {
        _laying = true;
        try
        {
            int anchor = 0, focus = 0;
            if (keepSelection)
            {
                // A restore must put the caret back where the artist had it.
                anchor = OffsetOf(_box.Selection.Start);
                focus = OffsetOf(_box.Selection.End);
            }

            FlowDocument doc = _box.Document;
            doc.Blocks.Clear();
            doc.Foreground = new SolidColorBrush(_ink);
            doc.TextAlignment = Alignment(align);
            // Each line of the text is a paragraph of its own.
            Paragraph paragraph = NewParagraph(align);
            foreach (var run in runs)
            {
                // Each '\n' closes a paragraph: "a\nb" lays out two, and a trailing '\n' leaves an
                // empty last one.
                string[] parts = run.Text.Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0) { doc.Blocks.Add(paragraph); paragraph = NewParagraph(align); }
                    if (parts[i].Length > 0) paragraph.Inlines.Add(MakeRun(parts[i], run));
                }
            }
            doc.Blocks.Add(paragraph);

            // Only an empty section laid out under a new key gets the last picked look. Laying out
            // the same empty section again gives a bare paragraph.
            if (runs.Count == 0 && key != _laidKey)
            {
                LyricsRun look = new(string.Empty, _lastBold, _lastItalic, _lastScript, _lastColor);
                paragraph.FontWeight = look.Bold ? FontWeights.Bold : FontWeights.Normal;
                paragraph.FontStyle = look.Italic ? FontStyles.Italic : FontStyles.Normal;
                if (look.Color is { } styled)
                    paragraph.Foreground = new SolidColorBrush(Color.FromRgb(styled.R, styled.G, styled.B));
                Run typed = MakeRun(string.Empty, look);
                paragraph.Inlines.Add(typed);
                _box.CaretPosition = typed.ContentStart;
            }
            else if (keepSelection)
            {
                // Put the selection back where the artist had it.
                _box.Selection.Select(PointerAt(anchor), PointerAt(focus));
            }
            _laidKey = key;
            _laidAlign = align;
            _laidInk = _ink;
            _align = align;
            // An empty signature makes the next Fit run even when it is not forced.
            _fitSignature = string.Empty;
            // The snapshot holds the runs as read back from the document, after any merging.
            _snapshot = new Snapshot(DocumentRuns(), OffsetOf(_box.Selection.Start), OffsetOf(_box.Selection.End));
        }
        finally { _laying = false; }
        // Report the formatting once the layout has settled.
        Dispatcher.BeginInvoke(ReportFormat, DispatcherPriority.Input);
    }

    private static Paragraph NewParagraph(string align) =>
        new() { Margin = new Thickness(0), TextAlignment = Alignment(align) };

    private static TextAlignment Alignment(string value) => value switch
    {
        "left" => TextAlignment.Left,
        "right" => TextAlignment.Right,
        _ => TextAlignment.Center,
    };

    private Run MakeRun(string text, LyricsRun look)
    {
        Run run = new(text)
        {
            FontWeight = look.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = look.Italic ? FontStyles.Italic : FontStyles.Normal,
            // A color formatted by hand; an unstyled run reads the ink it was given.
            Foreground = new SolidColorBrush(look.Color is { } styled
                ? Color.FromRgb(styled.R, styled.G, styled.B) : _ink),
        };
        // A script of 0 leaves BaselineAlignment at its default.
        if (look.Script != 0)
            run.BaselineAlignment = look.Script > 0 ? BaselineAlignment.Superscript : BaselineAlignment.Subscript;
        return run;
    }

    private List<LyricsRun> DocumentRuns() => RunsBetween(_box.Document.ContentStart, _box.Document.ContentEnd);

    /// <summary>What the document holds between two points, run by run with each
    /// piece's look.</summary>
    private List<LyricsRun> RunsBetween(TextPointer from, TextPointer to)
    {
        List<LyricsRun> runs = new();
        // A paragraph that follows one already begun starts a new line.
        bool firstBlock = from.Paragraph != null;
        for (TextPointer p = from; p != null && p.CompareTo(to) < 0; p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            TextPointerContext where = p.GetPointerContext(LogicalDirection.Forward);
            if (where == TextPointerContext.Text)
            {
                string text = p.GetTextInRun(LogicalDirection.Forward);
                int cut = p.GetOffsetToPosition(to);
                // The last text run is cut at to. A to that lies before p gives an empty piece,
                // not a negative length.
                if (cut < text.Length) text = text.Substring(0, Math.Max(0, cut));
                runs.Add(Look(p.Parent as Inline, text));
            }
            else if (where == TextPointerContext.ElementStart)
            {
                DependencyObject holds = p.GetAdjacentElement(LogicalDirection.Forward)!;
                if (holds is Paragraph)
                {
                    if (firstBlock) runs.Add(new("\n", false, false, 0, null));
                    firstBlock = true;
                }
                else if (holds is LineBreak) runs.Add(new("\n", false, false, 0, null));
            }
        }
        return LyricsRtf.Merge(runs);
    }

    private LyricsRun Look(Inline? inline, string text)
    {
        if (inline == null) return new(text, false, false, 0, null);
        // A superscript inside a subscript: the innermost mark is what was typed
        // last, and it is the one that says what these letters are.
        int script = 0;
        // Walking outward stops at the first inline with a mark, so the innermost wins. TextTop
        // and Top read as superscript; Bottom and TextBottom read as subscript.
        for (DependencyObject? at = inline; at is Inline here; at = here.Parent)
        {
            var mark = here.BaselineAlignment;
            if (mark is BaselineAlignment.Superscript or BaselineAlignment.TextTop
                or BaselineAlignment.Top) { script = 1; break; }
            if (mark is BaselineAlignment.Subscript or BaselineAlignment.Bottom
                or BaselineAlignment.TextBottom) { script = -1; break; }
        }
        // A color near the ink, or the automatic one, counts as no color.
        LyricsColor? color = null;
        if (inline.Foreground is SolidColorBrush styled)
        {
            LyricsColor hand = new(styled.Color.R, styled.Color.G, styled.Color.B);
            if (!hand.Near(new LyricsColor(_ink.R, _ink.G, _ink.B)) && !hand.IsAutomatic) color = hand;
        }
        // SemiBold and heavier count as bold; anything lighter does not.
        return new(text, inline.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight(),
            inline.FontStyle != FontStyles.Normal, script, color);
    }

    /// <summary>Character offsets, end to end across every block, which is the
    /// unit the caret and the selection are reported in.</summary>
    private int OffsetOf(TextPointer target) =>
        RunsBetween(_box.Document.ContentStart, target).Sum(r => r.Text.Length);

    /// <summary>The pointer a character offset addresses.</summary>
    private TextPointer PointerAt(int offset)
    {
        FlowDocument doc = _box.Document;
        int left = Math.Max(0, offset);
        bool broke = false;   // a newline means something only once a block has preceded it
        for (TextPointer p = doc.ContentStart; p != null; p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            TextPointerContext where = p.GetPointerContext(LogicalDirection.Forward);
            if (where == TextPointerContext.ElementStart)
            {
                DependencyObject holds = p.GetAdjacentElement(LogicalDirection.Forward)!;
                if (holds is Paragraph)
                {
                    // Each paragraph after the first uses up one offset, matching the "\n" that
                    // RunsBetween emits for it. With "ab" and "cd" in two paragraphs, offset 2 is
                    // the end of "ab" and 3 is the start of "cd".
                    if (broke)
                    {
                        // Before this block, not within it: an offset just past what
                        // precedes it lands on the separator, not at the end of that block.
                        if (left == 0) return p.GetInsertionPosition(LogicalDirection.Backward);
                        left--;
                    }
                    broke = true;
                    continue;
                }
                if (holds is LineBreak)
                {
                    if (left == 0) return p.GetInsertionPosition(LogicalDirection.Forward);
                    left--;
                    continue;
                }
            }
            // Once a block has begun, a used-up offset stops at the first place the caret can go.
            if (left == 0 && broke) return p.GetInsertionPosition(LogicalDirection.Forward);
            if (where == TextPointerContext.Text)
            {
                int run = p.GetTextRunLength(LogicalDirection.Forward);
                // This uses <=, so an offset at a run's end stays at that end instead of moving on
                // to the next block.
                if (left <= run) return p.GetPositionAtOffset(left) ?? p;
                left -= run;
            }
        }
        return doc.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
    }

    // ───────── editing ─────────

    private void OnTextChanged()
    {
        if (_laying || _fitting || _formatting || _state.Key == null) return;
        var runs = DocumentRuns();
        // One snapshot per run of typing, not per keystroke: typing and deleting
        // are separate entries.
        int now = runs.Sum(r => r.Text.Length);
        int was = _snapshot is { } last ? last.Runs.Sum(r => r.Text.Length) : 0;
        // Equal length counts as growth, so swapping one letter for another joins the typing
        // entry. If the snapshot held 10 characters and the text now holds 9, kind is -1, which
        // starts a new entry after typing.
        int kind = now >= was ? +1 : -1;
        if (!_coalescing || kind != _lastKind) PushUndo();
        _coalescing = true;
        _lastKind = kind;
        // Fit before saving: Save refreshes the snapshot, and the snapshot is what Undo reads back.
        Fit(force: true);
        Save(runs);
        ReportFormat();
    }

    private void Save(List<LyricsRun>? runs = null)
    {
        if (_state.Key is not { } key) return;
        runs ??= DocumentRuns();
        byte[] rtf = LyricsRtf.Write(runs, _align);
        _snapshot = new(runs, OffsetOf(_box.Selection.Start), OffsetOf(_box.Selection.End));
        // The snapshot is refreshed before this check, so the caret is tracked even when the bytes
        // match. Null and empty RTF compare equal.
        if (SameBytes(rtf, _lastRtf)) return;   // no-op typing does not dirty the show
        _lastRtf = rtf;
        _typing = true;
        Changed(key, rtf, _align);
        // _typing stays true until the dispatcher reaches Background priority, so work queued at
        // higher priority by Changed still sees it set.
        Dispatcher.BeginInvoke(() => _typing = false, DispatcherPriority.Background);
    }

    private void OnBoxKey(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        ModifierKeys mods = Keyboard.Modifiers;
        bool ctrl = (mods & ModifierKeys.Control) != 0;
        bool shift = (mods & ModifierKeys.Shift) != 0;
        bool chord = (mods & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0;

        // Escape lets go of the keyboard.
        if (key == Key.Escape && mods == ModifierKeys.None)
        {
            ReleaseKeyboard();
            e.Handled = true; return;
        }

        // Paging and arrow keys end the typing run: what was written under
        // one caret must not fuse with what is written under the next.
        if (key is >= Key.PageUp and <= Key.Down) _coalescing = false;

        // Only Ctrl chords without Alt or Windows go further.
        if (!ctrl || chord) return;
        switch (key)
        {
            case Key.Z:
                if (shift) Redo(); else Undo();
                e.Handled = true; return;
            case Key.Y when !shift: Redo(); e.Handled = true; return;
            case Key.B when !shift: Format("bold"); e.Handled = true; return;
            case Key.I when !shift: Format("italic"); e.Handled = true; return;
            case Key.F when !shift: PressFit(); e.Handled = true; return;
            // Ctrl with the plus key gives subscript, and Ctrl+Shift with it gives superscript.
            // Both toggle back to the baseline.
            case Key.OemPlus or Key.Add: Format(shift ? "superscript" : "subscript"); e.Handled = true; return;
            // Clipboard and select-all chords stay the box's own.
            case Key.C or Key.A or Key.X or Key.V or Key.Insert when !shift || key == Key.Insert: return;
            // Caret and deletion chords stay the box's own.
            case Key.Back or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete: return;
        }
        // Every other Ctrl chord goes to the window and is marked handled whatever the window
        // answers, so the box's own command for it never runs. Ctrl+Shift+C, A, X and V end up
        // here too.
        WindowShortcut(key, mods);
        e.Handled = true;
    }

    /// <summary>
    /// Paste and drop can arrive with formatting: RTF is read into runs, and plain
    /// text comes in with the look typing would have.
    /// </summary>
    private void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        // This is cancelled even outside edit mode, so nothing pastes there.
        e.CancelCommand();   // we do not let RichTextBox's own paste run, ever
        if (!_state.Edit || _state.Key == null) return;

        List<LyricsRun>? runs = null;
        if (e.DataObject.GetDataPresent(DataFormats.Rtf) &&
            e.DataObject.GetData(DataFormats.Rtf) is string rtf &&
            LyricsRtf.Parse(System.Text.Encoding.Latin1.GetBytes(rtf)) is { Count: > 0 } adopted)
            runs = adopted;
        else if (e.DataObject.GetDataPresent(DataFormats.UnicodeText) &&
                 e.DataObject.GetData(DataFormats.UnicodeText) is string text)
            runs = new() { TypingLook() with { Text = text.Replace("\r\n", "\n").Replace('\r', '\n') } };
        else return;

        Replace(_box.Selection.Start, _box.Selection.End, runs);
    }

    /// <summary>Copy adds this box's own runs to the clipboard as RTF.</summary>
    private void OnCopying(object sender, DataObjectCopyingEventArgs e)
    {
        var runs = RunsBetween(_box.Selection.Start, _box.Selection.End);
        e.DataObject.SetData(DataFormats.Rtf, System.Text.Encoding.ASCII.GetString(LyricsRtf.Write(runs, _align)));
    }

    /// <summary>Replace a range wholesale with the given runs, keeping the rest,
    /// and put the caret after what was put in.</summary>
    private void Replace(TextPointer from, TextPointer to, List<LyricsRun> runs)
    {
        if (_state.Key is not { } key) return;
        PushUndo();
        _coalescing = false;   // a paste is an entry of its own
        var before = DocumentRuns();
        // Offsets are taken before LayIn clears the blocks, because from and to point into the old
        // ones.
        int start = OffsetOf(from), end = OffsetOf(to);
        var joined = Slice(before, 0, start).Concat(runs).Concat(Slice(before, end, int.MaxValue))
                                            .ToList();
        LayIn(key, LyricsRtf.Merge(joined), _align, keepSelection: false);
        // The caret lands after the insert: with start 5, pasting "ab\ncd" (5 characters) puts it
        // at 10.
        TextPointer caret = PointerAt(start + runs.Sum(r => r.Text.Length));
        _box.Selection.Select(caret, caret);
        Fit(force: true);
        Save();
    }

    /// <summary>The runs from start to end; end ≥ int.MaxValue means to the end.</summary>
    private static IEnumerable<LyricsRun> Slice(List<LyricsRun> runs, int from, int to)
    {
        int at = 0;
        foreach (var run in runs)
        {
            // For runs "ab" and "cde", Slice(1, 4) yields "b" and "cd".
            int a = Math.Max(from, at), b = Math.Min(to, at + run.Text.Length);
            if (b > a) yield return run with { Text = run.Text.Substring(a - at, b - a) };
            at += run.Text.Length;
        }
    }

    /// <summary>What typing here would come out as: the caret's pending formatting.</summary>
    private LyricsRun TypingLook()
    {
        var sel = _box.Selection;
        object? weight = sel.GetPropertyValue(TextElement.FontWeightProperty);
        object? style = sel.GetPropertyValue(TextElement.FontStyleProperty);
        object? baseline = sel.GetPropertyValue(Inline.BaselineAlignmentProperty);
        var ink = sel.GetPropertyValue(TextElement.ForegroundProperty) as SolidColorBrush;
        LyricsColor? color = null;
        if (ink is { } hand)
        {
            LyricsColor made = new(hand.Color.R, hand.Color.G, hand.Color.B);
            if (!made.Near(new LyricsColor(_ink.R, _ink.G, _ink.B))) color = made;
        }
        return new(string.Empty,
            weight is FontWeight w && w.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight(),
            style is FontStyle s && s != FontStyles.Normal,
            baseline is BaselineAlignment.Superscript ? 1 : baseline is BaselineAlignment.Subscript ? -1 : 0, color);
    }

    // ───────── undo ─────────

    private sealed record Snapshot(List<LyricsRun> Runs, int Start, int End);

    private void PushUndo()
    {
        if (_snapshot == null) return;
        _undo.Push(_snapshot);
        _redo.Clear();
        _coalescing = false;
    }

    private void Undo()
    {
        if (!_state.Edit || _undo.Count == 0 || _snapshot == null) return;
        // This pushes straight onto the undo stack instead of calling PushUndo, so the rest of the
        // redo stack survives.
        _redo.Push(_snapshot);
        Restore(_undo.Pop());
    }

    private void Redo()
    {
        if (!_state.Edit || _redo.Count == 0 || _snapshot == null) return;
        // This pushes directly onto the undo stack, not through PushUndo, so the remaining redo
        // entries are kept.
        _undo.Push(_snapshot);
        Restore(_redo.Pop());
    }

    private void Restore(Snapshot snapshot)
    {
        if (_state.Key is not { } key) return;
        LayIn(key, snapshot.Runs, _align, keepSelection: false);
        _box.Selection.Select(PointerAt(snapshot.Start), PointerAt(snapshot.End));
        _coalescing = false;
        Fit(force: true);
        // Save gets the snapshot's runs as stored, without reading them back from the document.
        Save(snapshot.Runs);
    }

    // ───────── formatting ─────────

    private void Format(string action)
    {
        if (!_state.Edit || _state.Key == null) return;
        var sel = _box.Selection;
        // An empty selection changes no text, only the pending look, so it takes no undo entry and
        // skips Fit and Save.
        if (!sel.IsEmpty) PushUndo();
        // ApplyPropertyValue raises TextChanged. This flag keeps OnTextChanged from recording it
        // as typing.
        _formatting = true;
        try
        {
            switch (action)
            {
                case "bold":
                {
                    // A uniform selection toggles off; a mixed one resolves to all-bold,
                    // which is how every text processor does it and is the least surprising.
                    bool on = !AllHave(r => r.Bold, sel.IsEmpty ? TypingLook().Bold : null);
                    sel.ApplyPropertyValue(TextElement.FontWeightProperty, on ? FontWeights.Bold : FontWeights.Normal);
                    break;
                }
                case "italic":
                {
                    bool on = !AllHave(r => r.Italic, sel.IsEmpty ? TypingLook().Italic : null);
                    sel.ApplyPropertyValue(TextElement.FontStyleProperty, on ? FontStyles.Italic : FontStyles.Normal);
                    break;
                }
                default:
                {
                    int wanted = action == "superscript" ? 1 : -1;
                    // With a selection, the first piece that is not a line break decides. Pressing
                    // the mark it already has returns it to the baseline.
                    int now = sel.IsEmpty ? TypingLook().Script
                        : RunsBetween(sel.Start, sel.End).FirstOrDefault(r => r.Text != "\n").Script;
                    int target = now == wanted ? 0 : wanted;
                    sel.ApplyPropertyValue(Inline.BaselineAlignmentProperty,
                        target > 0 ? BaselineAlignment.Superscript :
                        target < 0 ? BaselineAlignment.Subscript : BaselineAlignment.Baseline);
                    break;
                }
            }
        }
        finally { _formatting = false; }
        _coalescing = false;   // a new entry, not the tail of the one being typed
        // A format never leaves the keyboard on the button it was pressed with: the
        // artist is going to keep writing, under what they just chose.
        TakeKeyboard(atEnd: false);
        ReportFormat();
        RememberPicks();
        if (!sel.IsEmpty) { Fit(force: true); Save(); }
    }

    private bool AllHave(Func<LyricsRun, bool> has, bool? typing)
    {
        if (typing is { } pending) return pending;
        // If the selection holds only line breaks, the list is empty. That counts as not all, so
        // the format turns on.
        var runs = RunsBetween(_box.Selection.Start, _box.Selection.End).Where(r => r.Text != "\n").ToList();
        return runs.Count > 0 && runs.All(has);
    }

    private void ApplyColor(Color? picked)
    {
        if (!_state.Edit || _state.Key == null) return;
        // null is the "no color" swatch the palette always offers: back to ink.
        LyricsColor? store = picked is { } chosen ? new(chosen.R, chosen.G, chosen.B) : (LyricsColor?)null;
        _lastColor = store;   // what the next run is typed in
        // A color the same way every format is: with a selection it is that selection
        // (one undo entry taking all of it back); with none it is what is typed next.
        if (!_box.Selection.IsEmpty) PushUndo();
        _formatting = true;
        try { _box.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(picked ?? _ink)); }
        finally { _formatting = false; }
        _coalescing = false;   // a new entry, not the tail of the one being typed
        TakeKeyboard(atEnd: false);   // picking a color just now must not leave the next typed letter waiting
        if (!_box.Selection.IsEmpty) { Fit(force: true); Save(); }
    }

    /// <summary>Whatever was last picked is what new text comes out as.</summary>
    private void RememberPicks()
    {
        _lastBold = _bold;
        _lastItalic = _italic;
        _lastScript = _script;
    }

    /// <summary>
    /// Ctrl+wheel over the box scales the currently edited section; the size is
    /// reported once the wheel rests. A plain wheel scrolls, as a text box does.
    /// </summary>
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if (!_state.Edit || _state.Key is not { } key) return;
        e.Handled = true;   // Ctrl+wheel resizes; it must not also scroll the page behind it
        if (!_pinching)
        {
            _pinching = true;
            _atLimit = false;
            _fitMode = false;   // the first notch is off the fit, wherever it started
            // The pinch starts from what is shown now: a fitted size of 25.2 over a PinchBase of
            // 16.8 is a scale of 1.5.
            _liveScale = Math.Clamp(_fittedSize / PinchBase, 0.5, PinchMost);
        }
        // Each 120 of delta is one notch and a factor of 1.1, so two notches up from 1.5 give
        // 1.815.
        bool grow = e.Delta > 0;
        // At the limit, only a notch that shrinks changes the scale.
        if (!grow || !_atLimit)
            _liveScale = Math.Clamp(_liveScale * Math.Pow(1.1, e.Delta / 120.0), 0.5, PinchMost);
        if (!grow) _atLimit = false;
        if (!_laySoon)   // one layout per burst of notches, not one per notch
        {
            _laySoon = true;
            Dispatcher.BeginInvoke(LayPinch, DispatcherPriority.Render);
        }
        (_pinchEnd ??= new DispatcherTimer(TimeSpan.FromSeconds(0.5), DispatcherPriority.Input, (_, _) => EndPinch(), Dispatcher)).Stop();
        // Each notch restarts the half-second timer, so EndPinch runs once the wheel has rested
        // that long.
        _pinchEnd.Start();
    }

    private void LayPinch()
    {
        _laySoon = false;
        if (!_pinching) return;
        _desired = PinchBase * _liveScale;
        Fit(force: true);
        // The text stopped where it stops fitting; the bound is that size, and only that.
        if (_fittedSize < _desired - 0.5)
        {
            // For example, if 30 was wanted and 24 fitted, the scale drops to about 1.43. Further
            // notches that grow are ignored until one shrinks.
            _liveScale = _fittedSize / PinchBase;
            _desired = _fittedSize;
            _atLimit = true;
        }
    }

    private void EndPinch()
    {
        _pinchEnd?.Stop();
        if (!_pinching) return;
        // This lays out once more for notches whose queued layout has not run yet.
        LayPinch();
        _pinching = false;
        if (_state.Key is { } key) SectionScaled(key, _liveScale, _align);
        Refresh();   // the buttons, and a sentence that made it to fit after all
    }

    /// <summary>
    /// A long sideways drag along the strip asks to move the bar, toward the
    /// side it was dragged to.
    /// </summary>
    private void WireSideDrag()
    {
        _strip.PreviewMouseLeftButtonDown += (_, e) => _dragFrom = _state.Edit ? e.GetPosition(Window.GetWindow(this) ?? (IInputElement)this) : null;
        _strip.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_dragFrom is not { } from) return;
            _dragFrom = null;
            var release = e.GetPosition(Window.GetWindow(this) ?? (IInputElement)this);
            Vector moved = release - from;
            // A move needs at least 24 units of travel, more sideways than up or down. moved.X < 0
            // asks for the left side.
            if (moved.Length < StripHeight || Math.Abs(moved.X) <= Math.Abs(moved.Y)) return;
            e.Handled = true;
            Mouse.Capture(null);
            MoveRequested(moved.X < 0);
        };
    }

    /// <summary>
    /// The inward edge of the bar: dragging it resizes the bar, within its limits.
    /// </summary>
    private void WireResize()
    {
        _grip.MouseEnter += (_, _) => { if (_state.Edit) _gripLine.Visibility = Visibility.Visible; };
        _grip.MouseLeave += (_, _) => { if (!_resizing) _gripLine.Visibility = Visibility.Collapsed; };
        _grip.MouseLeftButtonDown += (_, e) =>
        {
            if (!_state.Edit) return;
            _resizing = true;
            // The laid-out width can be narrower than the wanted one, so the drag starts from what
            // is on screen.
            _resizeFrom = ActualWidth > 0 ? Math.Min(WidthNow(), ActualWidth) : WidthNow();
            _resizeAt = e.GetPosition(Window.GetWindow(_grip) ?? (IInputElement)_grip).X;
            _grip.CaptureMouse();
            e.Handled = true;
        };
        _grip.MouseMove += (_, e) =>
        {
            if (!_resizing || e.LeftButton != MouseButtonState.Pressed) return;
            double x = e.GetPosition(Window.GetWindow(_grip) ?? (IInputElement)_grip).X;
            // A bar on the left grows to the right, one on the right to the left.
            double delta = _state.OnLeft ? x - _resizeAt : _resizeAt - x;
            // For a bar on the left pressed at 300 and now at 340, the bar is 40 wider, held
            // between 296 and 1600.
            double wanted = Math.Clamp(_resizeFrom + delta, MinBarWidth, MaxBarWidth);
            // Moves of under half a unit are not reported.
            if (Math.Abs(wanted - WidthNow()) < 0.5) return;
            WidthChanged(wanted);
        };
        _grip.MouseLeftButtonUp += (_, e) => { if (_resizing) { e.Handled = true; EndResize(); } };
        // Losing capture any other way still ends the resize. When the button-up handler releases
        // capture itself, _resizing is already false.
        _grip.LostMouseCapture += (_, _) => { if (_resizing) EndResize(); };
    }

    private void EndResize()
    {
        _resizing = false;
        if (_grip.IsMouseCaptured) _grip.ReleaseMouseCapture();
        if (!_grip.IsMouseOver) _gripLine.Visibility = Visibility.Collapsed;
        ResizeEnded();
    }

    // ───────── the keyboard ─────────

    /// <summary>
    /// Gives the box the keyboard while editing, with the caret at the end of the
    /// text if asked.
    /// </summary>
    public void TakeKeyboard(bool atEnd)
    {
        // Only while editing a section and only while the box can be seen.
        if (!_state.Edit || _state.Key == null || !_box.IsVisible) return;
        if (!_box.IsKeyboardFocused) _box.Focus();
        if (atEnd) _box.CaretPosition = _box.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
    }

    /// <summary>
    /// Where a press in the empty room around the words began; a release close to it
    /// gives the box the keyboard.
    /// </summary>
    private Point? _emptyPress;

    private void OnWordsRoomClick(object sender, MouseButtonEventArgs e)
    {
        _emptyPress = null;
        if (!_state.Edit || _state.Key == null || e.OriginalSource is not DependencyObject) return;
        if (e.OriginalSource == _strip || (e.OriginalSource is Visual v && _strip.IsAncestorOf(v))) return;
        if (e.OriginalSource == _grip || (e.OriginalSource is Visual g && _grip.IsAncestorOf(g))) return;
        // With snapToText off, a point away from the words gives null.
        if (_box.GetPositionFromPoint(e.GetPosition(_box), snapToText: false) != null) return;   // words, not the room
        _emptyPress = e.GetPosition(this);
        // A press in the box's own empty room is taken here, so it does not start a drag.
        if (IsBox(e.OriginalSource)) e.Handled = true;
    }

    private void OnWordsRoomRelease(object sender, MouseButtonEventArgs e)
    {
        if (_emptyPress is not { } press) return;
        _emptyPress = null;
        // A press that travelled is a drag, not a click.
        if ((e.GetPosition(this) - press).Length >= 4) return;
        TakeKeyboard(atEnd: true);
    }

    /// <summary>Put keyboard focus on the window, which takes nothing for itself,
    /// without closing the window. While a text box has it, arrows and Escape are
    /// that box's keys.</summary>
    public void ReleaseKeyboard()
    {
        if (!_box.IsKeyboardFocusWithin) return;
        _released = true;
        // The window takes it where there is one; otherwise focus is cleared.
        if (Window.GetWindow(this) is { } window)
        {
            FocusManager.SetFocusedElement(window, null);
            Keyboard.Focus(window);
        }
        else Keyboard.ClearFocus();
    }

    private void OnTookKeyboard()
    {
        // Taking the keyboard back after letting it go starts a new typing session.
        if (_released) { LyricsKeys.TypingSession++; _released = false; }
        HookWindow();
        ReportFormat();
    }

    /// <summary>Losing the keyboard to somewhere else, rather than lending it to the
    /// color menu, counts as letting go.</summary>
    private void OnGaveKeyboard(IInputElement? newFocus)
    {
        // A null new focus does not count as letting go, and while the color menu has the
        // keyboard, nothing does.
        if (newFocus != null && !_paletteLent) _released = true;
        _coalescing = false;   // a point that lost focus and came back is a new point in the text
        if (_released) UnhookWindow();
        ReportFormat();
    }

    /// <summary>
    /// Watch presses anywhere in the window while the box holds the keyboard, so a
    /// click outside the bar lets it go.
    /// </summary>
    private void HookWindow()
    {
        var window = Window.GetWindow(this);
        // When this window is already hooked, adding the handler again would run it twice per
        // press.
        if (window == _window) return;
        UnhookWindow();
        _window = window;
        // handledEventsToo also catches presses that other controls have marked handled.
        _window?.AddHandler(PreviewMouseDownEvent,
            (MouseButtonEventHandler)OnWindowMouseDown, handledEventsToo: true);
    }

    private void UnhookWindow()
    {
        _window?.RemoveHandler(PreviewMouseDownEvent, (MouseButtonEventHandler)OnWindowMouseDown);
        _window = null;
    }

    private void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_box.IsKeyboardFocused) return;
        // A press inside the bar is left to WPF.
        var at = e.GetPosition(this);
        // These bounds are in the bar's own coordinates.
        if (at.X >= 0 && at.Y >= 0 && at.X <= ActualWidth && at.Y <= ActualHeight) return;
        // Asked on the next cycle, after this press: at PreviewMouseDown the click has not
        // settled the keyboard yet.
        Dispatcher.BeginInvoke(() => { if (_box.IsKeyboardFocused) ReleaseKeyboard(); },
            DispatcherPriority.Input);
    }

    // ───────── fitting ─────────

    /// <summary>
    /// Sets the text at the desired size, or smaller until it fits the box, and
    /// centers it vertically. Nothing is done while the text and the box are
    /// unchanged, unless forced.
    /// </summary>
    private void Fit(bool force)
    {
        // Fit is also skipped while a fit is already running, during LayIn, or while the field is
        // hidden.
        if (_fitting || _laying || _composing || _field.Visibility != Visibility.Visible) return;
        double height = _box.ActualHeight, width = _box.ActualWidth;
        if (height <= 0 || width <= 0) return;

        var document = _box.Document;
        string text = new TextRange(document.ContentStart, document.ContentEnd).Text;
        // Only text length and hash stand for the text, so a change of format alone leaves the
        // signature equal. Formatting paths pass force.
        string signature = $"{_desired}|{height}|{width}|{text.Length}|{text.GetHashCode()}";
        if (!force && signature == _fitSignature) return;
        _fitSignature = signature;

        _fitting = true;
        try { FitDocument(document, height); }
        finally { _fitting = false; }
    }

    private void FitDocument(FlowDocument document, double height)
    {
        // Sizes set on paragraphs or runs would override the document's; clear them.
        var paragraphs = document.Blocks.OfType<Paragraph>().ToList();
        foreach (var paragraph in paragraphs)
        {
            if (paragraph.ReadLocalValue(TextElement.FontSizeProperty) != DependencyProperty.UnsetValue)
                paragraph.ClearValue(TextElement.FontSizeProperty);
            foreach (var run in paragraph.Inlines)
                if (run.ReadLocalValue(TextElement.FontSizeProperty) != DependencyProperty.UnsetValue)
                    run.ClearValue(TextElement.FontSizeProperty);
        }
        var empty = paragraphs.Select(p => new TextRange(p.ContentStart, p.ContentEnd)
            .Text.Trim(' ', '\t').Length == 0).ToList();

        // Empty lines are laid at half a line, so blank lines between verses take less room.
        double Lay(double size)
        {
            if (document.FontSize != size) document.FontSize = size;
            // An empty line gets half a line: a LineSpacing of 1.2 at size 20 would give 12.
            double pitch = Math.Round(UiFont.LineSpacing * size * 0.5);
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var paragraph = paragraphs[i];
                if (empty[i])
                {
                    if (paragraph.LineHeight != pitch) paragraph.LineHeight = pitch;
                    if (paragraph.LineStackingStrategy != LineStackingStrategy.BlockLineHeight)
                        paragraph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                }
                // A non-empty paragraph without a local LineHeight has nothing to clear.
                else if (paragraph.ReadLocalValue(Paragraph.LineHeightProperty) != DependencyProperty.UnsetValue)
                {
                    paragraph.ClearValue(Paragraph.LineHeightProperty);
                    paragraph.ClearValue(Paragraph.LineStackingStrategyProperty);
                }
            }
            _box.UpdateLayout();
            return Used();
        }

        double size = _desired;
        double used = Lay(size);
        // Shrink, no lower than 8, until the text fits.
        if (used > height - 2)
        {
            // This bisects between 8 and the desired size. lo only ever takes a size that was laid
            // out and fitted within height less 2, so the result fits unless even 8 does not; then
            // 8 is used unchecked. From 44 the gap of 36 halves below 0.05 in 10 passes, and each
            // pass is a full layout.
            double lo = 8, hi = size;
            while (hi - lo > 0.05)
            {
                double mid = (lo + hi) / 2;
                if (Lay(mid) <= height - 2) lo = mid; else hi = mid;
            }
            size = lo;
            used = Lay(size);
        }
        // The pinch reads this as its starting point and as its limit.
        _fittedSize = size;

        // Center the text vertically with the top padding.
        double pad = Math.Max(0, (height - used) / 2 - 0.5);
        // With a height of 200 and 120 used, pad is 39.5. Changes within 0.5 are not applied,
        // which spares a relayout.
        if (Math.Abs(document.PagePadding.Top - pad) > 0.5)
            document.PagePadding = new Thickness(0, pad, 0, 0);
        _box.ScrollToVerticalOffset(0);
    }

    /// <summary>The height the text takes: from the top of its first character to
    /// the bottom of its last, or the box's extent where those cannot be read.</summary>
    private double Used()
    {
        var document = _box.Document;
        var first = document.ContentStart.GetInsertionPosition(LogicalDirection.Forward)?
            .GetCharacterRect(LogicalDirection.Forward) ?? Rect.Empty;
        var last = document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)?
            .GetCharacterRect(LogicalDirection.Backward) ?? Rect.Empty;
        // Both rects must be readable. Otherwise the height falls back to the extent less the top
        // padding.
        if (!first.IsEmpty && !last.IsEmpty)
            return Math.Max(0, last.Bottom - first.Top);
        return Math.Max(0, _box.ExtentHeight - document.PagePadding.Top);
    }

    // ───────── handlers ─────────

    private void PressFitKey() => PressFit();
    private void OnTick(object? sender, EventArgs e) => Refresh();
    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Hiding the bar lets go of the keyboard, so a hidden box holds no keys.
        if (IsVisible) { _ticker.Start(); Refresh(); }
        else { _ticker.Stop(); ForgetBox(); }
    }
    private void OnLoaded(object sender, RoutedEventArgs e) => _hostWindow = Window.GetWindow(this);
    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => Dispatcher.BeginInvoke(Refresh, DispatcherPriority.Send);
    private void OnUnloaded(object sender, RoutedEventArgs e) { _ticker.Stop(); UnhookWindow(); ForgetBox(); }
    private void Refit() => Fit(force: true);
}
