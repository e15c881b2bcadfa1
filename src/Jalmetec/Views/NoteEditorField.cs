/*
 * Builds a titled rich-text editor whose content arrives and leaves as RTF bytes. The constructor
 * stacks a caption, an optional row of color swatches, a row of alignment buttons and a
 * RichTextBox, then loads the given bytes before it starts listening for edits, so only user edits
 * set Changed. Swatch and alignment buttons apply formatting to the current selection, and the
 * alignment buttons are re-highlighted whenever the selection moves. Return is intercepted to call
 * CommitRequested instead of inserting a line, and Shift+Return inserts a paragraph break.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using VelteVo.Jalmetec.Core;

namespace VelteVo.Jalmetec.Views;

// A titled rich-text field, used by Note/Cue detail editors.
//
// Text editing uses the RichTextBox formatting commands, with the
// result saved as RTF.
public sealed class NoteEditorField : StackPanel
{
    private readonly AppSettings _settings;
    private readonly RichTextBox _editor = new();
    /// <summary>
    /// Pairs each alignment with its button so RefreshAlignButtons can highlight the one matching
    /// the selection.
    /// </summary>
    private readonly List<(TextAlignment Value, Border Button)> _alignButtons = new();

    public NoteEditorField(
        string title,
        byte[] rtf,
        AppSettings settings,
        Color? ground = null,
        bool showsColors = true)
    {
        _settings = settings;

        // Static caption above the editor.
        Children.Add(MacKit.Caption(title, settings, ground));

        // When showsColors is false only the swatch row is left out; the alignment row is always
        // added.
        if (showsColors)
        {
            Children.Add(SwatchRow());
        }
        Children.Add(AlignRow());

        // Height stays between 56 and 160; taller content scrolls because of the Auto scrollbar
        // set below.
        _editor.MinHeight = 56;
        _editor.MaxHeight = 160;
        _editor.Margin = new Thickness(0, 6, 0, 0);
        _editor.Padding = new Thickness(4, 6, 4, 6);
        _editor.Document.PagePadding = new Thickness(0);
        // Sets the zero page padding again once the editor has loaded, so it holds after the
        // control is shown and not only at construction.
        _editor.Loaded += (_, _) => _editor.Document.PagePadding = new Thickness(0);
        // An implicit Paragraph style with zero margin keeps paragraphs free of the default
        // spacing between them.
        var zeroMargin = new Style(typeof(Paragraph));
        zeroMargin.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0)));
        _editor.Resources.Add(typeof(Paragraph), zeroMargin);
        // White in the light theme; the panel color otherwise
        var isLight = settings.IsLightBackground;
        _editor.Background = new SolidColorBrush(
            isLight ? Colors.White : settings.Background.PanelColor());
        _editor.Foreground = new SolidColorBrush(settings.TextColor);
        _editor.CaretBrush = new SolidColorBrush(settings.TextColor);
        _editor.BorderBrush = new SolidColorBrush(RowMetrics.DividerColor(isLight));
        _editor.AcceptsTab = true;
        _editor.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _editor.FontFamily = RowMetrics.UiFont;
        _editor.FontSize = 11;
        _editor.SelectionChanged += (_, _) => RefreshAlignButtons();
        _editor.PreviewKeyDown += OnEditorKeyDown;
        // Loading runs before the TextChanged handler is attached, so filling in the saved text
        // does not mark the field as Changed.
        Load(rtf);
        _editor.TextChanged += (_, _) => Changed = true;

        Children.Add(_editor);
    }

    /// <summary>
    /// Serializes the document again on every read; nothing is cached.
    /// </summary>
    public byte[] Value => NoteRtf.Save(_editor.Document);
    /// <summary>
    /// Becomes true on the first edit after loading and is never reset within this class.
    /// </summary>
    public bool Changed { get; private set; }

    // Invoked when the user presses Return, independent of the
    // caller's regular TextChanged-driven commit.
    public Action? CommitRequested { get; set; }

    private void OnEditorKeyDown(object sender, KeyEventArgs e)
    {
        // While an IME handles input, the key arrives as ImeProcessed and the real key is in
        // ImeProcessedKey.
        if ((e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key) != Key.Enter)
        {
            return;
        }
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            // Shift+Return inserts a plain newline
            EditingCommands.EnterParagraphBreak.Execute(null, _editor);
        }
        else
        {
            // Return commits without inserting anything
            CommitRequested?.Invoke();
        }
        // Both branches mark the key handled, so the RichTextBox never adds its own paragraph
        // break on top.
        e.Handled = true;
    }

    private void Load(byte[] rtf)
    {
        _editor.Document.Blocks.Clear();
        // Empty bytes leave the cleared editor empty without trying to parse anything.
        if (rtf.Length == 0)
        {
            return;
        }
        try
        {
            using var stream = new MemoryStream(rtf, writable: false);
            new TextRange(_editor.Document.ContentStart, _editor.Document.ContentEnd)
                .Load(stream, DataFormats.Rtf);
            // When NoteRtf.HasAlignmentWord reports false for the bytes, every loaded block is
            // centered, making center the default alignment for such text.
            if (!NoteRtf.HasAlignmentWord(rtf))
            {
                foreach (var block in _editor.Document.Blocks)
                {
                    block.TextAlignment = TextAlignment.Center;
                }
            }
        }
        catch
        {
            // malformed RTF: leave the editor empty
        }
    }

    // MARK: - Swatch row

    private static readonly (string Name, Color Color)[] Swatches =
    {
        ("Default", Colors.Transparent),
        ("Red", default),
        ("Orange", default),
        ("Yellow", default),
        ("Green", default),
        ("Blue", default),
        ("Purple", default),
        ("White", Colors.White),
    };

    private UIElement SwatchRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // Colors come from Palette, so they follow the current light or dark setting; each dot
        // sets the foreground of the selected text.
        foreach (var (name, color) in Palette())
        {
            var dot = new Ellipse
            {
                Width = 15,
                Height = 15,
                Fill = new SolidColorBrush(color),
                Stroke = new SolidColorBrush(_settings.TextColor.WithOpacity(0.4)),
                StrokeThickness = 1,
                Margin = new Thickness(0, 0, 5, 0),
                Cursor = Cursors.Hand,
                ToolTip = name,
            };
            PressRelease.OnClick(dot, (_, _) =>
                Apply(TextElement.ForegroundProperty, new SolidColorBrush(color)));
            row.Children.Add(dot);
        }
        return row;
    }

    private (string Name, Color Color)[] Palette()
    {
        var isLight = _settings.IsLightBackground;
        return new[]
        {
            ("Default", _settings.Background.TextColor()),
            ("Red", AppTheme.Red(isLight)),
            ("Orange", AppTheme.Orange(isLight)),
            ("Yellow", AppTheme.Yellow(isLight)),
            ("Green", AppTheme.Green(isLight)),
            ("Blue", AppTheme.Blue(isLight)),
            ("Purple", AppTheme.Purple(isLight)),
            ("White", Colors.White),
        };
    }

    // MARK: - Alignment row (hardcoded)

    private UIElement AlignRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // Each icon is four horizontal strokes in a 12 by 12 box: left keeps every line starting
        // at x 0, center insets the short lines by 2 on both sides, and right ends every line at x
        // 12.
        foreach (var (value, points) in new[]
        {
            (TextAlignment.Left, "M 0,0 H 12 M 0,4 H 8 M 0,8 H 12 M 0,12 H 8"),
            (TextAlignment.Center, "M 0,0 H 12 M 2,4 H 10 M 0,8 H 12 M 2,12 H 10"),
            (TextAlignment.Right, "M 0,0 H 12 M 4,4 H 12 M 0,8 H 12 M 4,12 H 12"),
        })
        {
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(points),
                Stroke = new SolidColorBrush(_settings.TextColor),
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var button = new Border
            {
                Padding = new Thickness(7, 5, 7, 5),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                Child = path,
            };
            PressRelease.OnClick(button, (_, _) =>
            {
                Apply(Block.TextAlignmentProperty, value);
                // Applying an alignment leaves the selection where it is, so the highlight is
                // refreshed directly instead of waiting for SelectionChanged.
                RefreshAlignButtons();
            });
            _alignButtons.Add((value, button));
            row.Children.Add(button);
        }
        // Sets the initial highlight before any text is loaded.
        RefreshAlignButtons();
        return row;
    }

    // Puts the keyboard caret at the end of the text and focuses the
    // editor.
    public void FocusText()
    {
        _editor.Focus();
        // The caret is placed after focusing, at the end of the whole document.
        _editor.CaretPosition = _editor.Document.ContentEnd;
    }

    private void Apply(DependencyProperty property, object value)
    {
        _editor.Selection.ApplyPropertyValue(property, value);
        // Gives keyboard focus back to the editor so typing can continue after a button click.
        _editor.Focus();
    }

    private void RefreshAlignButtons()
    {
        object current;
        try
        {
            current = _editor.Selection.GetPropertyValue(Block.TextAlignmentProperty);
        }
        catch
        {
            // If reading the alignment throws, the buttons fall back to showing Left.
            current = TextAlignment.Left;
        }
        foreach (var (value, button) in _alignButtons)
        {
            // A selection spanning paragraphs with different alignments does not yield a
            // TextAlignment, so in that case no button is highlighted.
            var selected = current is TextAlignment v && v == value;
            // The active button gets a theme blue at 55% opacity, and the others get the text
            // color at 20%.
            button.Background = selected
                ? new SolidColorBrush(AppTheme.Blue(_settings.IsLightBackground).WithOpacity(0.55))
                : new SolidColorBrush(_settings.TextColor.WithOpacity(0.2));
        }
    }
}
