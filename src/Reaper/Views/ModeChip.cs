/*
 * Builds a fixed-size key that requests a mode change when clicked and is repainted from outside.
 * The constructor stacks three layers in one Grid: a blurred glow clipped to the key's outline,
 * the key's own border, and a centred row holding the brand mark and the "SHOW" label. A left
 * click only raises ModePicked with the opposite of the last mode given to Update; the chip does
 * not switch itself. Update must be called after construction, and again on each change of mode,
 * settings or lock, to record the mode and set every colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/// The Studio/Show switch. It is a fixed-size key that glows red in Show mode. Clicking it
/// asks for the other mode.
public sealed class ModeChip : Border
{
    private readonly Border _key = new();
    private readonly Border _glow = new();
    private readonly Grid _glowClip = new();
    private readonly Panel _keyText = RowMetrics.Spaced("SHOW", 15, 2.5, FontWeights.Bold);
    private readonly System.Windows.Shapes.Path _mark = new() { Stretch = Stretch.Fill, Data = BrandMark.Outline };
    /// <summary>
    /// The click handler reads this to pick the opposite mode, so a click never changes it; only
    /// Update does.
    /// </summary>
    private SongStore.Mode _mode;
    private const double MarkHeight = 14;
    private const double MarkGap = 8;
    private const double KeyWidth = 98;
    private const double KeyHeight = 30;
    /// <summary>
    /// Works out to 38 (30 + 8), eight more than the Height the chip gives itself.
    /// </summary>
    public const double ChipHeight = KeyHeight + 8;
    public event Action<SongStore.Mode>? ModePicked;

    public ModeChip()
    {
        CornerRadius = new CornerRadius(5);
        Width = KeyWidth;
        Height = KeyHeight;
        VerticalAlignment = VerticalAlignment.Center;

        _glow.CornerRadius = new CornerRadius(5);
        _glow.BorderThickness = new Thickness(4);
        _glow.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 8 };
        _glowClip.Children.Add(_glow);
        // The blur spreads the 4-wide glow border past its bounds, so this 98 × 30 clip with
        // 5-radius corners keeps the glow inside the key's rounded outline.
        _glowClip.Clip = new RectangleGeometry(new Rect(0, 0, KeyWidth, KeyHeight), 5, 5);

        _key.CornerRadius = new CornerRadius(5);
        _key.BorderThickness = new Thickness(1.5);
        _key.Background = Brushes.Transparent;

        // The label is laid out without layout rounding or pixel snapping.
        _keyText.UseLayoutRounding = false;
        _keyText.SnapsToDevicePixels = false;
        _mark.Width = 20.05517826825127;
        _mark.Height = MarkHeight;
        _mark.VerticalAlignment = VerticalAlignment.Center;
        // Leaves an 8-unit gap between the mark and the label.
        _mark.Margin = new Thickness(0, 0, MarkGap, 0);

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        content.UseLayoutRounding = false;
        content.SnapsToDevicePixels = false;
        content.Children.Add(_mark);
        content.Children.Add(_keyText);

        // Grid children draw in the order they are added: the glow at the bottom, the key border
        // over it, and the mark and label on top.
        var face = new Grid();
        face.Children.Add(_glowClip);
        face.Children.Add(_key);
        face.Children.Add(content);
        Child = face;

        // Show requests Check, and any other mode requests Show.
        MouseLeftButtonDown += (_, _) =>
            ModePicked?.Invoke(_mode == SongStore.Mode.Show ? SongStore.Mode.Check : SongStore.Mode.Show);
    }

    public void Update(SongStore.Mode mode, AppSettings settings, bool locked = false)
    {
        _mode = mode;
        bool light = settings.IsLightBackground;
        Background = new SolidColorBrush(settings.Background.WindowColor());
        bool show = mode == SongStore.Mode.Show;
        // A locked chip paints in grey instead of the theme red.
        var hot = locked
            ? Color.FromRgb(0x80, 0x80, 0x80)
            : AppTheme.Red(light);
        var chrome = Application.Current.TryFindResource("ToolbarPlate") as Brush ?? Brushes.Transparent;
        _key.Background = show
            ? new SolidColorBrush(AppTheme.WithOpacity(hot, 0.14))
            : chrome;
        // The border is fainter in Show (0.55), where the tinted fill and glow carry the colour,
        // than in the other mode (0.85).
        _key.BorderBrush = new SolidColorBrush(AppTheme.WithOpacity(hot, show ? 0.55 : 0.85));
        _glow.BorderBrush = show
            ? new SolidColorBrush(AppTheme.WithOpacity(hot, 0.55))
            : Brushes.Transparent;
        // This is the colour the label sits on outside Show mode: a solid toolbar plate composited
        // over the window colour, or else the window colour alone.
        var face = chrome is SolidColorBrush solid
            ? AppTheme.Over(solid.Color, settings.Background.WindowColor())
            : settings.Background.WindowColor();
        Color glyph = show
            ? hot
            : AppTheme.WithOpacity(hot, 0.85);
        // In Show the label takes the full hot colour. Otherwise it gets RowMetrics.Solid of the
        // 85% glyph over that face, while the mark below keeps the translucent glyph colour.
        RowMetrics.Repaint(_keyText, show ? hot : RowMetrics.Solid(glyph, face));
        _mark.Fill = new SolidColorBrush(glyph);
    }

    /// The chip's tooltip: a heading and the explanation that follows it.
    public static (string Title, string Description) TooltipParts() =>
        ("SHOW Mode", "Runs the Show. Double-click a row to play or stop it; Stop advances to the next Song.");
}
