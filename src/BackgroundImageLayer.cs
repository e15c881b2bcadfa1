using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace VelteVo;

/// <summary>
/// The backdrop picture behind the setlist. The picture is framed against the setlist's own
/// area (Area, placed at AreaOffset inside this layer) so it stays put when bars open around the
/// list; without an area it is framed against the whole layer, as in the picture sheet's preview.
/// Fit, zoom and pan place it, and opacity and blur soften it.
/// </summary>
public sealed class BackgroundImageLayer : Canvas
{
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private BackgroundImageSettings _settings = new();
    private Size _area;
    private Vector _areaOffset;

    public BackgroundImageLayer()
    {
        // A zoomed or panned picture reaches past the layer, which must not draw outside it.
        ClipToBounds = true;
        // The picture lies behind the rows and never takes a click meant for them.
        IsHitTestVisible = false;
        Children.Add(_image);
        SizeChanged += (_, _) => Place();
    }

    /// <summary>The size of the area the picture is framed against; empty means the whole layer.</summary>
    public Size Area
    {
        get => _area;
        set { _area = value; Place(); }
    }

    /// <summary>Where that area's top left corner lies inside the layer.</summary>
    public Vector AreaOffset
    {
        get => _areaOffset;
        set { _areaOffset = value; Place(); }
    }

    /// <summary>Shows the picture with its settings, or nothing when there is no picture.</summary>
    public void Show(BitmapSource? bitmap, BackgroundImageSettings settings)
    {
        _settings = settings;
        _image.Source = bitmap;
        _image.Visibility = bitmap is null ? Visibility.Collapsed : Visibility.Visible;
        _image.Opacity = Math.Clamp(settings.Opacity, 0, 1);
        // Blur is a radius in pixels; none at all leaves the picture sharp and cheap to draw.
        _image.Effect = settings.Blur > 0 ? new BlurEffect { Radius = settings.Blur } : null;
        Place();
    }

    /// <summary>Sizes and positions the picture for the fit, zoom and pan.</summary>
    private void Place()
    {
        if (_image.Source is not BitmapSource bitmap || bitmap.PixelWidth == 0 || bitmap.PixelHeight == 0)
            return;
        var framed = _area.Width > 0 && _area.Height > 0;
        var area = framed ? _area : new Size(ActualWidth, ActualHeight);
        var origin = framed ? _areaOffset : default;
        if (area.Width <= 0 || area.Height <= 0)
            return;

        double across = area.Width / bitmap.PixelWidth, down = area.Height / bitmap.PixelHeight;
        // Fill covers the area and crops; Fit shows the whole picture; Stretch ignores its proportions.
        var (scaleX, scaleY) = _settings.Fit switch
        {
            BackgroundFit.Fit => (Math.Min(across, down), Math.Min(across, down)),
            BackgroundFit.Stretch => (across, down),
            _ => (Math.Max(across, down), Math.Max(across, down)),
        };
        var width = bitmap.PixelWidth * scaleX * _settings.Zoom;
        var height = bitmap.PixelHeight * scaleY * _settings.Zoom;
        _image.Width = width;
        _image.Height = height;
        // The picture is centred in the area, then panned by fractions of the area's size.
        SetLeft(_image, origin.X + (area.Width - width) / 2 + _settings.OffsetX * area.Width);
        SetTop(_image, origin.Y + (area.Height - height) / 2 + _settings.OffsetY * area.Height);
    }
}
