using System.Globalization;

namespace VelteVo;

/// <summary>
/// The colour picker's body: a preview of the chosen colour, a row of the theme's hues to pick
/// with one click, a slider for each of red, green and blue, and the colour as hex text that
/// can be typed. Every change is reported at once, so the colour shows live where it is used.
/// </summary>
public sealed class ColorPickerPanel : StackPanel
{
    private readonly Border _preview;
    private readonly Slider[] _channels = new Slider[3];
    private readonly TextBox _hex;
    // Set while the panel moves its own controls, so their change events don't feed back.
    private bool _syncing;

    /// <summary>The colour chosen now.</summary>
    public Color Selected { get; private set; }

    /// <summary>The chosen colour changed.</summary>
    public event Action? Changed;

    public ColorPickerPanel(Color start, Color textColor, FontFamily font, Color ground)
    {
        Selected = Color.FromRgb(start.R, start.G, start.B);
        var light = AppTheme.IsLight(ground);
        var ink = new SolidColorBrush(textColor);
        var rim = new SolidColorBrush(textColor.WithOpacity(0.3).Over(ground));

        _preview = new Border
        {
            Height = 36,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = rim,
            Margin = new Thickness(0, 0, 0, 10),
        };
        Children.Add(_preview);

        var hues = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        Color[] palette =
        [
            AppTheme.Red(light), AppTheme.Orange(light), AppTheme.Yellow(light), AppTheme.Green(light),
            AppTheme.Mint(light), AppTheme.Teal(light), AppTheme.Blue(light), AppTheme.Purple(light),
            AppTheme.Pink(light), AppTheme.Brown(light), AppTheme.Gray(light), Colors.White, Colors.Black,
        ];
        foreach (var hue in palette)
        {
            var swatch = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(hue),
                BorderBrush = rim,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                ToolTip = Hex(hue),
            };
            PressRelease.OnClick(swatch, (_, _) => Choose(hue));
            hues.Children.Add(swatch);
        }
        Children.Add(hues);

        string[] names = ["Red", "Green", "Blue"];
        for (var i = 0; i < 3; i++)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(Label(names[i]));
            var slider = new Slider
            {
                Minimum = 0,
                Maximum = 255,
                SmallChange = 1,
                LargeChange = 16,
                IsSnapToTickEnabled = true,
                TickFrequency = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            slider.ValueChanged += (_, _) =>
            {
                if (_syncing) return;
                Choose(Color.FromRgb((byte)_channels[0].Value, (byte)_channels[1].Value, (byte)_channels[2].Value));
            };
            _channels[i] = slider;
            row.Children.Add(slider);
            Children.Add(row);
        }

        var hexRow = new DockPanel();
        hexRow.Children.Add(Label("Hex"));
        _hex = new TextBox
        {
            FontFamily = font,
            Foreground = ink,
            CaretBrush = ink,
            Background = new SolidColorBrush(ground.FieldGround()),
            BorderBrush = rim,
            Width = 90,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Typed text is taken as soon as it reads as a colour; half-typed text waits.
        _hex.TextChanged += (_, _) =>
        {
            if (!_syncing && TryParseHex(_hex.Text, out var typed) && typed != Selected)
                Choose(typed, fromText: true);
        };
        hexRow.Children.Add(_hex);
        Children.Add(hexRow);

        Show(fromText: false);

        // A row's caption, docked to its left.
        TextBlock Label(string text)
        {
            var label = new TextBlock
            {
                Text = text,
                Width = 48,
                FontFamily = font,
                Foreground = ink,
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(label, Dock.Left);
            return label;
        }
    }

    /// <summary>
    /// Reads a stored colour written as "#RRGGBB" (the "#" may be left out). Anything else,
    /// a colour name included, is no hex colour.
    /// </summary>
    public static bool TryParseHex(string? raw, out Color color)
    {
        color = default;
        var digits = raw?.Trim();
        if (digits is null)
            return false;
        if (digits.StartsWith('#'))
            digits = digits[1..];
        if (digits.Length != 6 ||
            !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            return false;
        color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }

    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private void Choose(Color color, bool fromText = false)
    {
        Selected = color;
        Show(fromText);
        Changed?.Invoke();
    }

    /// <summary>Brings the preview, sliders and hex text to the chosen colour.</summary>
    private void Show(bool fromText)
    {
        _syncing = true;
        _preview.Background = new SolidColorBrush(Selected);
        _channels[0].Value = Selected.R;
        _channels[1].Value = Selected.G;
        _channels[2].Value = Selected.B;
        // The text being typed is left as it is, so the caret doesn't jump.
        if (!fromText)
            _hex.Text = Hex(Selected);
        _syncing = false;
    }
}
