using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelteVo;

/// <summary>
/// The application icon, taken from the bundled `Resources/VelteVo.ico` so
/// the title bar, Alt-Tab and the taskbar all show it.
/// </summary>
public static class AppIcon
{
    /// <summary>
    /// The largest frame of the bundled multi-size `.ico`; if it can't be
    /// read, the icon embedded in the exe.
    /// </summary>
    public static ImageSource? Image()
    {
        try
        {
            // OnLoad decodes every frame up front, so the frames stay readable after the resource
            // stream closes.
            var decoder = BitmapDecoder.Create(new Uri("pack://application:,,,/Resources/VelteVo.ico"), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            BitmapFrame? best = null;
            foreach (var frame in decoder.Frames)
            {
                // The strict > keeps the first frame among frames of equal width.
                if (best == null || frame.PixelWidth > best.PixelWidth) best = frame;
            }
            if (best != null) return best;
        }
        catch (Exception) { }
        return ShellIcon();
    }

    // Fallback if the resource can't be read: the icon embedded in the exe.
    private static ImageSource? ShellIcon()
    {
        var path = Environment.ProcessPath;
        if (path == null) return null;
        var info = new SHFILEINFO();
        try
        {
            // SHGFI_ICON puts an icon handle in hIcon that this method owns. The finally releases
            // it on every path.
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON) == 0 || info.hIcon == 0) return null;
            var bitmap = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap immutable and usable from other threads.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception) { return null; }
        finally { if (info.hIcon != 0) DestroyIcon(info.hIcon); }
    }

    private const uint SHGFI_ICON = 0x000000100;

    /// <summary>
    /// The layout must match the native Unicode SHFILEINFO. 260 and 80 are the fixed character
    /// lengths of its two name buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
}
