using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace VelteVo;

/// <summary>
/// The main window's placement: full screen, the bottom strip, the custom shape, always on top,
/// and the frames saved with a Show. Views listen to PropertyChanged to restyle their chrome when
/// the window goes full screen or into the strip.
/// </summary>
public sealed class WindowLayout : INotifyPropertyChanged
{
    private const string SaveCustomKey = "saveCustomWindow";
    private const string CustomX = "customWinX", CustomY = "customWinY", CustomW = "customWinW", CustomH = "customWinH";

    private readonly Window _window;
    /// <summary>The frame the window opened with, which Reset All goes back to.</summary>
    private Rect? _starting;
    /// <summary>The plain frame to go back to on leaving full screen, the strip or the custom shape.</summary>
    private Rect? _restore;
    private bool _isFullScreen, _isStrip, _isCustom;

    public event PropertyChangedEventHandler? PropertyChanged;

    public WindowLayout(Window window)
    {
        _window = window;
        // Without "Save Custom Window Shape" the custom shape lasts only for this run.
        if (!Defaults.Bool(SaveCustomKey)) ForgetCustom();
        window.SourceInitialized += (_, _) => _starting = Bounds();
        // A reshaped custom window is kept as the shape at close, as on leaving it.
        window.Closing += (_, e) => { if (!e.Cancel && _isCustom) StoreCustom(); };
    }

    public bool IsFullScreen
    {
        get => _isFullScreen;
        private set { if (_isFullScreen != value) { _isFullScreen = value; Raise(nameof(IsFullScreen)); } }
    }

    public bool IsStrip
    {
        get => _isStrip;
        private set { if (_isStrip != value) { _isStrip = value; Raise(nameof(IsStrip)); } }
    }

    /// <summary>The window's plain frame, the one a Show saves: while full screen or in the strip,
    /// the frame it will go back to.</summary>
    public WindowFrameRecord CurrentFrame()
    {
        var r = _restore ?? PlainBounds();
        return new WindowFrameRecord { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height };
    }

    /// <summary>Puts the window back in a frame saved with a Show; an unusable frame is ignored.</summary>
    public void ApplySavedFrame(WindowFrameRecord frame)
    {
        if (!frame.IsUsable) return;
        LeaveSpecial();
        Place(new Rect(frame.X, frame.Y, frame.Width, frame.Height));
    }

    /// <summary>Keeps a plain window inside its screen's work area, shrinking it where it is larger.</summary>
    public void FitToScreen()
    {
        if (IsFullScreen || IsStrip || _window.WindowState != WindowState.Normal) return;
        var area = WorkArea(_window);
        if (area.Width <= 0 || area.Height <= 0) return;
        var r = Bounds();
        double width = Math.Min(r.Width, area.Width), height = Math.Min(r.Height, area.Height);
        double left = Math.Clamp(r.X, area.Left, area.Right - width);
        double top = Math.Clamp(r.Y, area.Top, area.Bottom - height);
        Place(new Rect(left, top, width, height));
    }

    /// <summary>Leaves every special layout and goes back to the frame the window opened with.</summary>
    public void ResetToStartingFrame()
    {
        LeaveSpecial();
        if (_starting is { } start) Place(start);
        FitToScreen();
    }

    /// <summary>
    /// Keeping the custom shape on stores the shape the window has now if it is in it; off
    /// forgets the stored shape.
    /// </summary>
    public void SaveCustomShape(bool on)
    {
        if (!on) ForgetCustom();
        else if (_isCustom) StoreCustom();
    }

    public void SetAlwaysOnTop(bool on) => _window.Topmost = on;

    /// <summary>
    /// Switches between the custom shape and the frame before it. The first time, the window's
    /// present frame becomes the custom shape; whatever the user makes of it while in it is
    /// kept as the shape on leaving.
    /// </summary>
    public void ToggleCustom()
    {
        if (_isCustom)
        {
            StoreCustom();
            _isCustom = false;
            if (_restore is { } back) { _restore = null; Place(back); }
            return;
        }
        var custom = StoredCustom();
        LeaveSpecial();
        _restore = PlainBounds();
        _isCustom = true;
        if (custom is { } shape)
        {
            Place(shape);
            FitToScreen();
        }
    }

    /// <summary>Covers the whole screen the window is on, or goes back to the frame before.</summary>
    public void ToggleFullScreen()
    {
        if (IsFullScreen)
        {
            LeaveSpecial();
            return;
        }
        Remember();
        IsStrip = false;
        // The view collapses its caption on this change, before the window takes the screen.
        IsFullScreen = true;
        Place(ScreenArea(_window));
    }

    /// <summary>Shrinks the window to a strip along the bottom of the work area, or back.</summary>
    public void ToggleStrip()
    {
        if (IsStrip)
        {
            LeaveSpecial();
            return;
        }
        Remember();
        IsFullScreen = false;
        IsStrip = true;
        var area = WorkArea(_window);
        // As low as the window may go, which the main window keeps at its content's minimum.
        double height = Math.Min(area.Height, Math.Max(_window.MinHeight, 200));
        Place(new Rect(area.Left, area.Bottom - height, area.Width, height));
    }

    /// <summary>The work area (the screen less the taskbar) of the screen a window is on, in
    /// device-independent units; the primary screen's while the window has no handle yet.</summary>
    public static Rect WorkArea(Window window) => MonitorArea(window, work: true) ?? SystemParameters.WorkArea;

    private static Rect ScreenArea(Window window) =>
        MonitorArea(window, work: false)
        ?? new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

    private void Remember()
    {
        // Going full screen or into the strip from the custom shape keeps that shape, and comes
        // back to it; from either of those, the frame to go back to is already held.
        if (!IsFullScreen && !IsStrip)
        {
            if (_isCustom) StoreCustom();
            _restore = PlainBounds();
        }
        _isCustom = false;
    }

    private void LeaveSpecial()
    {
        bool wasSpecial = IsFullScreen || IsStrip;
        IsFullScreen = false;
        IsStrip = false;
        _isCustom = false;
        if (wasSpecial && _restore is { } back) Place(back);
        _restore = null;
    }

    private void StoreCustom()
    {
        if (IsFullScreen || IsStrip) return;
        var r = PlainBounds();
        if (r.Width <= 0 || r.Height <= 0) return;
        Defaults.Set(CustomX, r.X);
        Defaults.Set(CustomY, r.Y);
        Defaults.Set(CustomW, r.Width);
        Defaults.Set(CustomH, r.Height);
    }

    private static void ForgetCustom()
    {
        foreach (var key in new[] { CustomX, CustomY, CustomW, CustomH }) Defaults.Remove(key);
    }

    private static Rect? StoredCustom()
    {
        if (!Defaults.Has(CustomW)) return null;
        var r = new Rect(Defaults.Double(CustomX), Defaults.Double(CustomY), Math.Max(0, Defaults.Double(CustomW)),
            Math.Max(0, Defaults.Double(CustomH)));
        return r.Width > 0 && r.Height > 0 ? r : null;
    }

    private Rect Bounds() => new(
        double.IsNaN(_window.Left) ? 0 : _window.Left, double.IsNaN(_window.Top) ? 0 : _window.Top,
        double.IsNaN(_window.Width) ? _window.ActualWidth : _window.Width,
        double.IsNaN(_window.Height) ? _window.ActualHeight : _window.Height);

    /// <summary>The frame of the window when not maximized.</summary>
    private Rect PlainBounds() =>
        _window.WindowState == WindowState.Normal || _window.RestoreBounds.IsEmpty ? Bounds() : _window.RestoreBounds;

    private void Place(Rect r)
    {
        if (_window.WindowState != WindowState.Normal) _window.WindowState = WindowState.Normal;
        _window.Left = r.X;
        _window.Top = r.Y;
        _window.Width = r.Width;
        _window.Height = r.Height;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // ───────── the screen a window is on ─────────

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    private static Rect? MonitorArea(Window window, bool work)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return null;
        // 2 = MONITOR_DEFAULTTONEAREST: a window off every screen still gets the nearest one.
        nint monitor = MonitorFromWindow(handle, 2);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) return null;
        var r = work ? info.Work : info.Monitor;
        // The system answers in device pixels; WPF places windows in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(window);
        return new Rect(r.Left / dpi.DpiScaleX, r.Top / dpi.DpiScaleY,
            (r.Right - r.Left) / dpi.DpiScaleX, (r.Bottom - r.Top) / dpi.DpiScaleY);
    }
}
