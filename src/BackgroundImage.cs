using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.Json.Serialization;

namespace VelteVo;

/// Background image for the Setlist — how it's placed and sized.
public enum BackgroundFit { Fill, Fit, Stretch }

public static class BackgroundFitExtensions
{
    /// Menu/label text.
    public static string Label(this BackgroundFit fit) => fit switch
    {
        BackgroundFit.Fit => "Fit",
        BackgroundFit.Stretch => "Stretch",
        _ => "Fill",
    };

    /// One-line description for the menu.
    public static string Help(this BackgroundFit fit) => fit switch
    {
        BackgroundFit.Fit => "Shows the whole image.",
        BackgroundFit.Stretch => "Stretches the image to the Setlist area, ignoring its proportions.",
        _ => "Fills the Setlist area, cropping the image.",
    };

    /// Lowercase name of the fit.
    public static string Raw(this BackgroundFit fit) => fit.ToString().ToLowerInvariant();
}

/// How the background is shown.
public sealed class BackgroundImageSettings : IEquatable<BackgroundImageSettings>
{
    /// <summary>
    /// These JSON names are the stored format; renaming one loses that value from saved projects.
    /// </summary>
    [JsonPropertyName("fit")] public BackgroundFit Fit { get; set; } = BackgroundFit.Fill;
    [JsonPropertyName("opacity")] public double Opacity { get; set; } = 0.6;
    /// 0 sharp … higher values more blurred.
    [JsonPropertyName("blur")] public double Blur { get; set; }
    /// How much the rows are filled behind their content.
    [JsonPropertyName("rowFill")] public double RowFill { get; set; } = 0.45;
    /// Zoom factor; 1 is the default framing.
    [JsonPropertyName("zoom")] public double Zoom { get; set; } = 1.0;
    /// Pan offsets, horizontal and vertical.
    [JsonPropertyName("offsetX")] public double OffsetX { get; set; }
    [JsonPropertyName("offsetY")] public double OffsetY { get; set; }

    /// The furthest the image may be panned: never below 1, growing with the zoom.
    /// Derived from `Zoom`, never stored.
    [JsonIgnore] public double PanLimit => Math.Max(1, Zoom);
    /// Whether the framing is off its defaults.
    [JsonIgnore] public bool IsFramed => Zoom != 1 || OffsetX != 0 || OffsetY != 0;

    /// Put the image back the way it was imported: centered, unzoomed.
    public void ResetFraming() { Zoom = 1; OffsetX = 0; OffsetY = 0; }

    /// <summary>
    /// Every property is a value type, so the shallow clone is fully independent.
    /// </summary>
    public BackgroundImageSettings Copy() => (BackgroundImageSettings)MemberwiseClone();

    /// <summary>
    /// double.Equals treats NaN as equal to NaN, unlike ==, which keeps this consistent with
    /// GetHashCode.
    /// </summary>
    public bool Equals(BackgroundImageSettings? other) => other is not null && Fit == other.Fit
        && Opacity.Equals(other.Opacity) && Blur.Equals(other.Blur) && RowFill.Equals(other.RowFill)
        && Zoom.Equals(other.Zoom) && OffsetX.Equals(other.OffsetX) && OffsetY.Equals(other.OffsetY);
    public override bool Equals(object? obj) => Equals(obj as BackgroundImageSettings);
    public override int GetHashCode() => HashCode.Combine(Fit, Opacity, Blur, RowFill, Zoom, OffsetX, OffsetY);
}

/// An imported background image. Stored inline as (re-encoded) bytes so a project is portable.
public sealed class BackgroundImage
{
    /// Longest side kept; larger imports are scaled down.
    public const int MaximumPixel = 2560;
    public const int MinimumWidth = 1280;
    public const int MinimumHeight = 800;
    /// Filter for the importer.
    public const string FileFilter = "Images|*.png;*.jpg;*.jpeg;*.jpe;*.jfif;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.heic;*.webp;*.dng;*.cr2;*.nef;*.arw|All files|*.*";

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("data")] public byte[] Data { get; set; } = Array.Empty<byte>();
    [JsonPropertyName("settings")] public BackgroundImageSettings Settings { get; set; } = new();

    /// <summary>
    /// Data is shared with the original, not duplicated; only Settings gets its own copy.
    /// </summary>
    public BackgroundImage Copy() => new()
    {
        Id = Id,
        Data = Data,
        Settings = Settings.Copy(),
    };

    /// Reads an image file from disk. Throws when it can't be read or is too small to use.
    public static BackgroundImage Import(string path)
    {
        BitmapFrame frame;
        try
        {
            using var stream = File.OpenRead(path);
            // OnLoad decodes everything now, because the frame is used after the stream closes at
            // the end of this block.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) throw new ImportException("Couldn’t read the file.");
            frame = decoder.Frames[0];
        }
        catch (ImportException) { throw; }
        catch { throw new ImportException("That file isn’t a supported image."); }

        // Orientation is applied first so the size checks and scaling use the upright dimensions.
        var source = ApplyOrientation(frame, ReadOrientation(frame));

        if (source.PixelWidth < 16 || source.PixelHeight < 16)
            throw new ImportException("That image is too small to use as a background.");

        // Make sure the image isn't too big. 
        int pixels = Math.Max(source.PixelWidth, source.PixelHeight);
        if (pixels > MaximumPixel)
        {
            // Example: 4000×3000 → scale 0.64 → 2560×1920, aspect ratio kept.
            double scale = (double)MaximumPixel / pixels;
            source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        }
        // Frozen before encoding; a frozen source is read-only and usable from any thread.
        source.Freeze();

        return new BackgroundImage
        {
            Id = Guid.NewGuid(),
            Data = Encode(source),
            Settings = new BackgroundImageSettings(),
        };
    }

    private static byte[] Encode(BitmapSource source)
    {
        // Formats whose name contains an "a" (Bgra32, Pbgra32, also Gray8) are stored as PNG,
        // keeping transparency; the rest as JPEG at quality 82.
        BitmapEncoder encoder = source.Format.ToString().Contains("a", StringComparison.OrdinalIgnoreCase)
            ? new PngBitmapEncoder()
            : new JpegBitmapEncoder { QualityLevel = 82 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static ushort ReadOrientation(BitmapFrame frame)
    {
        try
        {
            // Tag 274 is the EXIF orientation, values 1–8, read from the JPEG APP1 block; any
            // other container or a read failure falls back to 1.
            if (frame.Metadata is BitmapMetadata metadata && metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
                if (metadata.GetQuery("/app1/ifd/{ushort=274}") is ushort o) return o;
        }
        catch { }
        return 1;
    }

    private static BitmapSource ApplyOrientation(BitmapSource source, ushort orientation)
    {
        // Positive angles turn clockwise on screen, so 6 makes a stored 4000×3000 an upright
        // 3000×4000. 5 and 7 rotate, then mirror horizontally.
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new RotateTransform(270), new ScaleTransform(-1, 1) } },
            8 => new RotateTransform(270),
            _ => null,
        };
        return transform is not null ? new TransformedBitmap(source, transform) : source;
    }

    public BitmapSource? MakeBitmap()
    {
        if (Data.Length == 0) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // With OnLoad the stream is read fully inside EndInit, so the bitmap keeps no link to
            // it.
            bitmap.StreamSource = new MemoryStream(Data, writable: false);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }

    /// Pixel size, for size checks — (0, 0) when the stored bytes won't decode.
    public (int Width, int Height) PixelSize()
    {
        // Decodes the whole image on every call.
        var bitmap = MakeBitmap();
        return bitmap is not null ? (bitmap.PixelWidth, bitmap.PixelHeight) : (0, 0);
    }

    /// The image-only file in the support folder.
    private static string? StorePath(bool creating = false)
    {
        try
        {
            var support = AppPaths.SupportFolder(creating);
            return support is null ? null : Path.Combine(support, "background-image.data");
        }
        catch { return null; }
    }

    /// Keeps a copy of the background in the support folder; null removes it.
    public static void WriteStored(BackgroundImage? image)
    {
        // Best effort: any file error is swallowed and the caller gets no signal.
        try
        {
            if (image is null)
            {
                // Looked up without creating, so removing never creates the folder.
                var storedPath = StorePath();
                if (storedPath is not null && File.Exists(storedPath)) File.Delete(storedPath);
                return;
            }
            var path = StorePath(creating: true);
            if (path is null) return;
            var temp = path + ".tmp";
            // If this write fails, the previous file stays as it was; only the .tmp is left.
            File.WriteAllBytes(temp, image.Data);
            File.Move(temp, path, overwrite: true);    // write aside, then replace in one step
        }
        catch { }
    }

    /// <summary>
    /// The file holds only the bytes; settings and id come from the caller. Nothing is decoded
    /// here, so unreadable data shows up later as null from MakeBitmap.
    /// </summary>
    public static BackgroundImage? LoadStored(BackgroundImageSettings settings, Guid? id)
    {
        try
        {
            var path = StorePath();
            if (path is null || !File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length == 0) return null;
            return new BackgroundImage
            {
                Id = id ?? Guid.NewGuid(),    // the id the saved look belongs to
                Data = bytes,
                Settings = settings,
            };
        }
        catch { return null; }
    }

    /// Why an import was refused — the message is shown to the user.
    public sealed class ImportException : Exception
    {
        public ImportException(string message) : base(message) { }
    }
}
