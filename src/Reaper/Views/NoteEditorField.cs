/*
 * Builds a note editor as a vertical stack: a caption, an optional row of color swatches, three
 * alignment buttons, and a RichTextBox filled from RTF bytes. The swatch and alignment buttons go
 * through Apply, which sets a property on the current selection. RefreshAlignButtons highlights
 * the button whose alignment matches the selection, and it runs on each selection change and after
 * each alignment click. Plain Enter calls CommitRequested and Shift+Enter starts a new paragraph.
 * Value turns the document back into RTF, and Changed becomes true on the first edit after
 * loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/// <summary>A rich-text note editor with formatting buttons and a per-paragraph alignment.</summary>
public sealed class NoteEditorField : StackPanel
{
    private readonly AppSettings _settings;
    private readonly RichTextBox _editor = new();
    private static readonly (string Name, Color Color)[] Swatches =
    {
        ("Default", Colors.Transparent),
        ("Red", new Color()), ("Orange", new Color()), ("Yellow", new Color()),
        ("Green", new Color()), ("Blue", new Color()), ("Purple", new Color()), ("White", Colors.White),
    };
    /// <summary>
    /// Filled by AlignRow with one entry per alignment button; RefreshAlignButtons uses it to find
    /// which button to highlight.
    /// </summary>
    private readonly List<(TextAlignment Alignment, Border Button)> _alignButtons = new();

    public NoteEditorField(string title, byte[] rtf, AppSettings settings,
        Color? ground = null, bool showsColors = true)
    {
        _settings = settings;
        Children.Add(MacKit.Caption(title, settings, ground));
        if (showsColors) Children.Add(SwatchRow());
        Children.Add(AlignRow());

        _editor.MinHeight = 56;
        _editor.MaxHeight = 160;
        _editor.Margin = new Thickness(0, 6, 0, 0);
        _editor.Padding = new Thickness(4, 6, 4, 6);
        _editor.Document.PagePadding = new Thickness(0);
        // The zero page padding is set again once the control has loaded, so it also holds after
        // the control is shown.
        _editor.Loaded += (_, _) => _editor.Document.PagePadding = new Thickness(0);

        // An implicit Paragraph style in the editor's resources removes the default paragraph
        // margins, so lines stack without gaps.
        var noSpacing = new Style(typeof(Paragraph));
        noSpacing.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0)));
        _editor.Resources.Add(typeof(Paragraph), noSpacing);

        var light = settings.IsLightBackground;
        // On a light background the editor is white; otherwise it uses the panel color of the
        // configured background.
        _editor.Background = new SolidColorBrush(light ? Colors.White : settings.Background.PanelColor());
        _editor.Foreground = new SolidColorBrush(settings.TextColor);
        _editor.CaretBrush = new SolidColorBrush(settings.TextColor);
        _editor.BorderBrush = new SolidColorBrush(RowMetrics.DividerColor(light));
        _editor.AcceptsTab = true;
        _editor.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _editor.FontFamily = RowMetrics.UiFont;
        _editor.FontSize = 11;
        _editor.SelectionChanged += (_, _) => RefreshAlignButtons();
        _editor.PreviewKeyDown += OnEditorKeyDown;

        Load(rtf);
        // This handler is attached only after Load, so filling in the initial text does not set
        // Changed.
        _editor.TextChanged += (_, _) => Changed = true;
        Children.Add(_editor);
    }

    /// <summary>
    /// Each read serializes the current document again through NoteRtf.Save.
    /// </summary>
    public byte[] Value => NoteRtf.Save(_editor.Document);
    public bool Changed { get; private set; }
    public Action? CommitRequested { get; set; }

    private void OnEditorKeyDown(object sender, KeyEventArgs e)
    {
        // When an input method handles the key, the real key is in ImeProcessedKey, so Enter is
        // still caught while composing text.
        var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        if (key != Key.Return) return;
        // In both branches the key is marked handled, so the RichTextBox never inserts its own
        // line break; if CommitRequested is null, plain Enter does nothing.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            EditingCommands.EnterParagraphBreak.Execute(null, _editor);
        else
            CommitRequested?.Invoke();
        e.Handled = true;
    }

    private void Load(byte[] rtf)
    {
        // The document is cleared first, so an empty byte array leaves an empty editor.
        _editor.Document.Blocks.Clear();
        if (rtf.Length == 0) return;
        try
        {
            using var source = new MemoryStream(rtf, false);
            new TextRange(_editor.Document.ContentStart, _editor.Document.ContentEnd)
                .Load(source, DataFormats.Rtf);
            // Notes saved without an alignment word open centered.
            if (!NoteRtf.HasAlignmentWord(rtf))
                foreach (var block in _editor.Document.Blocks)
                    block.TextAlignment = TextAlignment.Center;
        }
        catch
        {
            // Unreadable RTF is ignored.
        }
    }

    private UIElement SwatchRow()
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // The colors come from Palette, which depends on the current settings; captured gives each
        // click handler its own color.
        foreach (var (name, color) in Palette())
        {
            var swatch = new Ellipse { Width = 15, Height = 15, Fill = new SolidColorBrush(color),
                Stroke = new SolidColorBrush(AppTheme.WithOpacity(_settings.TextColor, 0.4)), StrokeThickness = 1,
                Margin = new Thickness(0, 0, 5, 0), Cursor = Cursors.Hand, ToolTip = name };
            var captured = color;
            PressRelease.OnClick(swatch, (_, _) => Apply(TextElement.ForegroundProperty, new SolidColorBrush(captured)));
            row.Children.Add(swatch);
        }
        return row;
    }

    /// <summary>
    /// Each named color has a light-background and a dark-background variant, and Default uses the
    /// background's own text color.
    /// </summary>
    private (string, Color)[] Palette()
    {
        var light = _settings.IsLightBackground;
        return new[]
        {
            ("Default", _settings.Background.TextColor()), ("Red", AppTheme.Red(light)),
            ("Orange", AppTheme.Orange(light)), ("Yellow", AppTheme.Yellow(light)),
            ("Green", AppTheme.Green(light)), ("Blue", AppTheme.Blue(light)), ("Purple", AppTheme.Purple(light)),
            ("White", Colors.White),
        };
    }

    private UIElement AlignRow()
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Each icon draws four horizontal strokes. The long lines run from 0 to 12, and the short
        // lines mark the alignment: 0–8 for Left, 2–10 for Center, 4–12 for Right.
        var options = new[]
        {
            (Align: TextAlignment.Left, Icon: "M 0,0 H 12 M 0,4 H 8 M 0,8 H 12 M 0,12 H 8"),
            (Align: TextAlignment.Center, Icon: "M 0,0 H 12 M 2,4 H 10 M 0,8 H 12 M 2,12 H 10"),
            (Align: TextAlignment.Right, Icon: "M 0,0 H 12 M 4,4 H 12 M 0,8 H 12 M 4,12 H 12"),
        };
        foreach (var (align, icon) in options)
        {
            var glyph = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(icon), Stroke = new SolidColorBrush(_settings.TextColor), StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var button = new Border { Padding = new Thickness(7, 5, 7, 5), CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 4, 0), Cursor = Cursors.Hand, Child = glyph };
            var captured = align;
            // The highlight is refreshed directly because applying an alignment may not raise a
            // selection change.
            PressRelease.OnClick(button, (_, _) => { Apply(Block.TextAlignmentProperty, captured); RefreshAlignButtons(); });
            _alignButtons.Add((align, button));
            row.Children.Add(button);
        }
        // Sets the initial highlight while the editor is still empty.
        RefreshAlignButtons();
        return row;
    }

    /// <summary>Puts the caret at the end of the editor's text.</summary>
    public void FocusText()
    {
        _editor.Focus();
        _editor.CaretPosition = _editor.Document.ContentEnd;
    }

    private void Apply(DependencyProperty property, object value)
    {
        // Applies to the selection, or to the caret position when nothing is selected.
        _editor.Selection.ApplyPropertyValue(property, value);
        // Focus goes back to the editor so typing can continue after a button click.
        _editor.Focus();
    }

    private void RefreshAlignButtons()
    {
        object align;
        // When the selection spans paragraphs with different alignments, the result is not a
        // TextAlignment, so no button is highlighted; if the call throws, Left is assumed.
        try { align = _editor.Selection.GetPropertyValue(Block.TextAlignmentProperty); }
        catch { align = TextAlignment.Left; }
        // The matching button gets a blue background at 0.55 opacity, and every other button gets
        // the text color at 0.2 opacity.
        foreach (var (value, button) in _alignButtons)
            button.Background = align is TextAlignment current && current == value
                ? new SolidColorBrush(AppTheme.WithOpacity(AppTheme.Blue(_settings.IsLightBackground), 0.55))
                : new SolidColorBrush(AppTheme.WithOpacity(_settings.TextColor, 0.2));
    }
}
