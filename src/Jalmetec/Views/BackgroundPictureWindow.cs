/*
 * Lets the user pick, drop, replace or remove the background picture, and adjust its fit, zoom,
 * pan, opacity, blur and row fill against a scaled preview of the Setlist panel. Build creates the
 * controls once, and Load copies the current settings into them while _loading is set, so their
 * change events do not write back. Every user change goes through Edit: it copies the settings,
 * applies the change, records undo and stores the result through AppSettings. The resulting
 * PropertyChanged makes OnSettingsChanged call Load again, so the controls and preview always show
 * what is stored.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelteVo.Jalmetec.Core;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;

namespace VelteVo.Jalmetec.Views;

public sealed class BackgroundPictureWindow : Window
{
    /// <summary>
    /// Zoom bounds shared by the Zoom slider, the clamp in Load and the wheel clamp in WheelZoom.
    /// </summary>
    private const double ZoomMinimum = 0.25;
    private const double ZoomMaximum = 4;
    private const double SheetWidth = 760;
    private const double SheetHeight = 640;
    /// <summary>
    /// SheetPadding is also the Blur slider's maximum and the upper clamp for Blur in Load.
    /// </summary>
    private const double SheetPadding = 24;
    /// <summary>
    /// Upper bound on the preview frame's height; BuildPreview derives the width from this and the
    /// aspect ratio.
    /// </summary>
    private const double PreviewMaxHeight = 300;

    private readonly SongStore _store;
    private readonly AppSettings _settings;

    private readonly Border _previewFrame = new();
    private readonly Border _previewFill = new();
    private readonly BackgroundImageLayer _preview = new();
    private readonly StackPanel _previewRows = new();
    private readonly TextBlock _empty = new() { Text = "No Image" };
    /// <summary>
    /// Preview frame size minus the border inset on each side, set in BuildPreview and read by
    /// BuildPreviewRows to size the placeholder rows.
    /// </summary>
    private Size _previewInner;

    private readonly Button _picture = new();
    private readonly Button _remove = MacKit.SheetButton("Remove Image");
    /// <summary>
    /// Assigned in the constructor because MacKit.Prose needs the settings instance.
    /// </summary>
    private readonly TextBox _sizeNote, _hint, _error;
    /// <summary>
    /// Assigned in Build, which the constructor runs before Load reads it.
    /// </summary>
    private MacKit.Segmented _fit = null!;
    private readonly Button _resetFraming = new() { Content = "Reset" };
    private readonly Slider _zoom = Range(ZoomMinimum, ZoomMaximum),
                            _opacity = Range(0.03, 1),
                            _blur = Range(0, SheetPadding),
                            _rowFill = Range(0, 1);
    /// <summary>
    /// True while Load pushes values into the controls, so the Picked and ValueChanged handlers
    /// ignore those changes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Image offsets captured at mouse-down; null when no pan drag is in progress.
    /// </summary>
    private Point? _panFrom;
    /// <summary>
    /// Mouse position in the frame at mouse-down; drag deltas are measured from it.
    /// </summary>
    private Point _panAt;

    public BackgroundPictureWindow(SongStore store, AppSettings settings, double panelAspect)
    {
        _store = store;
        _settings = settings;
        // The text fields are created before Build, because Build positions them and adds them to
        // the layout.
        _sizeNote = MacKit.Prose(string.Empty, settings, 11, 0.6);
        _hint = MacKit.Prose(string.Empty, settings, 11, 0.6);
        _error = MacKit.Prose(string.Empty, settings, 11, 1.0);
        _error.Foreground = new SolidColorBrush(AppTheme.Red(settings.IsLightBackground));
        _error.Visibility = Visibility.Collapsed;

        Title = "Set Background";
        SheetChrome.Dress(this, settings, SheetWidth, SheetHeight, 10, false, false);
        Content = SheetChrome.Frame(Build(panelAspect), settings, false, 10, false);
        // The window listens to settings so that changes made elsewhere, such as undo, refresh it;
        // the handler is removed on close so the settings object stops calling the closed window.
        _settings.PropertyChanged += OnSettingsChanged;
        Closed += (_, _) => _settings.PropertyChanged -= OnSettingsChanged;
        Load();
    }

    /// <summary>
    /// IsMoveToPointEnabled makes a click on the track move the thumb straight to that point.
    /// </summary>
    private static Slider Range(double min, double max) => new()
    {
        Minimum = min,
        Maximum = max,
        VerticalAlignment = VerticalAlignment.Center,
        IsMoveToPointEnabled = true
    };

    private BackgroundImage? Picture => _settings.BackgroundImage;

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only an image change or a layout revision rebuilds the controls; other settings changes
        // are ignored here.
        if (e.PropertyName is nameof(AppSettings.BackgroundImage) or nameof(AppSettings.LayoutRevision))
            Load();
    }

    private FrameworkElement Build(double panelAspect)
    {
        DockPanel root = new() { Margin = new Thickness(SheetPadding) };

        TextBox heading = SheetChrome.Heading("Set Background");
        heading.Margin = new Thickness(0, 0, 0, 14);
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);

        DockPanel buttons = new() { LastChildFill = false, Margin = new Thickness(0, 14, 0, 0) };
        _remove.Foreground = new SolidColorBrush(AppTheme.Red(_settings.IsLightBackground));
        _remove.Click += (_, _) =>
        {
            // Undo is recorded before the image is cleared, so undoing restores it; any stale
            // import error is hidden too.
            _store.RecordUndo(false);
            _settings.SetBackgroundImage(null);
            _error.Visibility = Visibility.Collapsed;
        };
        DockPanel.SetDock(_remove, Dock.Left);
        buttons.Children.Add(_remove);

        Button done = MacKit.SheetButton("Done");
        // Being both default and cancel, Done closes the sheet on Enter and on Escape alike.
        done.IsDefault = true;
        done.IsCancel = true;
        done.Click += (_, _) => Close();
        DockPanel.SetDock(done, Dock.Right);
        buttons.Children.Add(done);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        StackPanel content = new();
        content.Children.Add(BuildPreview(panelAspect));
        _hint.Margin = new Thickness(0, 6, 0, 14);
        _hint.TextAlignment = TextAlignment.Center;
        content.Children.Add(_hint);

        DockPanel columns = new();
        StackPanel left = new()
        {
            Width = 300,
            Margin = new Thickness(0, 0, SheetPadding, 0)
        };
        _picture.Padding = new Thickness(12, 4, 12, 4);
        _picture.HorizontalAlignment = HorizontalAlignment.Left;
        _picture.Click += (_, _) => Choose();
        left.Children.Add(_picture);
        _sizeNote.Margin = new Thickness(0, 6, 0, 0);
        left.Children.Add(_sizeNote);
        _error.Margin = new Thickness(0, 6, 0, 0);
        left.Children.Add(_error);
        DockPanel.SetDock(left, Dock.Left);
        columns.Children.Add(left);

        StackPanel settings = new();

        _fit = new MacKit.Segmented(_settings,
            Enum.GetValues<BackgroundFit>().Select(v => (v.Raw(), v.Label())), stretch: true);
        _fit.HorizontalAlignment = HorizontalAlignment.Stretch;
        _fit.Picked += value =>
        {
            if (_loading) return;
            // If no value matches, FirstOrDefault gives the enum's default member.
            BackgroundFit chosen = Enum.GetValues<BackgroundFit>().FirstOrDefault(v => v.Raw() == value);
            // Choosing a Fit also resets the framing, so the previous zoom and offsets are
            // dropped.
            Edit(coalescing: false, edited => { edited.Fit = chosen; edited.ResetFraming(); });
        };
        settings.Children.Add(Row("Fit", _fit));

        _resetFraming.Padding = new Thickness(10, 2, 10, 2);
        _resetFraming.FontSize = 12;
        _resetFraming.Margin = new Thickness(8, 0, 0, 0);
        _resetFraming.ToolTip = "Reset.";
        // Not coalesced, so a reset is its own undo step.
        _resetFraming.Click += (_, _) => Edit(coalescing: false, edited => edited.ResetFraming());
        DockPanel zoom = new();
        DockPanel.SetDock(_resetFraming, Dock.Right);
        zoom.Children.Add(_resetFraming);
        zoom.Children.Add(_zoom);
        // PanLimit is read from the edited copy after Zoom is assigned, and both offsets are
        // clamped to plus or minus that limit.
        _zoom.ValueChanged += (_, e) => Slid(e, edited =>
        {
            edited.Zoom = e.NewValue;
            double limit = edited.PanLimit;
            edited.OffsetX = Math.Clamp(edited.OffsetX, -limit, limit);
            edited.OffsetY = Math.Clamp(edited.OffsetY, -limit, limit);
        });
        FrameworkElement zoomRow = Row("Zoom", zoom);
        zoomRow.ToolTip = "Scales the image beyond Fit. Drag in the preview to reposition it.";
        settings.Children.Add(zoomRow);

        _opacity.ValueChanged += (_, e) => Slid(e, edited => edited.Opacity = e.NewValue);
        _blur.ValueChanged += (_, e) => Slid(e, edited => edited.Blur = e.NewValue);
        _rowFill.ValueChanged += (_, e) => Slid(e, edited => edited.RowFill = e.NewValue);
        FrameworkElement opacityRow = Row("Opacity", _opacity);
        opacityRow.ToolTip = "How strongly the image shows through the Setlist.";
        FrameworkElement blurRow = Row("Blur", _blur);
        blurRow.ToolTip = "Blurs the image.";
        FrameworkElement rowFillRow = Row("Row Fill", _rowFill);
        rowFillRow.ToolTip = "How opaque the Song rows are over the image.";
        settings.Children.Add(opacityRow);
        settings.Children.Add(blurRow);
        settings.Children.Add(rowFillRow);

        columns.Children.Add(settings);
        content.Children.Add(columns);
        // Vertical scrolling only; horizontal scrolling is disabled, so content wider than the
        // sheet does not get a horizontal scroll bar.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        });
        return root;
    }

    /// <summary>The frame is the Setlist's own ruled panel; the image follows the frame.</summary>
    private FrameworkElement BuildPreview(double panelAspect)
    {
        // An aspect at or below 0.1 falls back to 1.7.
        double aspect = panelAspect > 0.1 ? panelAspect : 1.7;
        // The frame keeps the main window's ratio; the height is capped.
        const double previewInset = 2;
        // Example: aspect 1.7 gives 710 / 1.7 ≈ 417.6, capped to 300, so the frame is 510 × 300
        // and the inner size 506 × 296; aspect 3 gives about 236.7 high and 710 wide.
        double height = Math.Min(710 / aspect, PreviewMaxHeight);
        double width = height * aspect;
        _previewInner = new Size(
            Math.Max(0, width - 2 * previewInset),
            Math.Max(0, height - 2 * previewInset));
        _previewFill.Background = new SolidColorBrush(_settings.Background.PanelColor());
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.FontSize = 13;
        _empty.Foreground = new SolidColorBrush(
            RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.5), _settings.Background.PanelColor()));
        // The placeholder rows take no mouse input.
        _previewRows.IsHitTestVisible = false;

        // Grid children overlap in order: panel fill, image, placeholder rows, then the No Image
        // label on top.
        Grid preview = new();
        preview.Children.Add(_previewFill);
        preview.Children.Add(_preview);
        preview.Children.Add(_previewRows);
        preview.Children.Add(_empty);

        _previewFrame.CornerRadius = new CornerRadius(8);
        _previewFrame.BorderThickness = new Thickness(previewInset);
        LightDropTarget(false);
        _previewFrame.ClipToBounds = true;
        // A transparent background, unlike a null one, makes the whole frame hit-testable, so
        // drags and drops register even where nothing is drawn.
        _previewFrame.Background = Brushes.Transparent;
        _previewFrame.Cursor = System.Windows.Input.Cursors.SizeAll;
        _previewFrame.Child = preview;
        _previewFrame.Width = width;
        _previewFrame.Height = height;
        _previewFrame.HorizontalAlignment = HorizontalAlignment.Center;
        _previewFrame.MouseLeftButtonDown += (_, e) => BeginPan(e);
        _previewFrame.MouseMove += (_, e) => TrackPan(e);
        _previewFrame.MouseLeftButtonUp += (_, e) => EndPan(e);
        _previewFrame.MouseWheel += (_, e) => WheelZoom(e);
        _previewFrame.AllowDrop = true;
        _previewFrame.Drop += (_, e) => Dropped(e);
        _previewFrame.DragOver += (_, e) =>
        {
            // Only file drops are accepted; the border turns blue while one hovers and reverts on
            // leave or drop.
            bool hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = hasFile ? DragDropEffects.Copy : DragDropEffects.None;
            LightDropTarget(hasFile);
            e.Handled = true;
        };
        _previewFrame.DragLeave += (_, _) => LightDropTarget(false);
        return _previewFrame;
    }

    /// <summary>
    /// Blue while a file is dragged over the frame; otherwise the divider colour.
    /// </summary>
    private void LightDropTarget(bool lit) => _previewFrame.BorderBrush = new SolidColorBrush(
        lit ? AppTheme.Blue(_settings.IsLightBackground) : RowMetrics.DividerColor(_settings.IsLightBackground));

    private FrameworkElement Row(string title, FrameworkElement control)
    {
        DockPanel row = new() { Margin = new Thickness(0, 0, 0, 12) };
        TextBlock label = new()
        {
            Text = title,
            Width = 68,
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(
                RowMetrics.Solid(AppTheme.WithOpacity(SheetChrome.Ink(_settings, false), 0.6),
                    SheetChrome.Ground(_settings, false)))
        };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        row.Children.Add(control);
        return row;
    }

    private void Load()
    {
        _loading = true;
        try
        {
            BackgroundImage? picture = Picture;
            // With no picture, default settings drive the preview and controls, which are then
            // disabled.
            BackgroundImageSettings s = picture?.Settings ?? new BackgroundImageSettings();
            _preview.Show(_settings.BackgroundBitmap, s);
            _previewFill.Background = new SolidColorBrush(_settings.Background.PanelColor());
            _empty.Visibility = picture == null ? Visibility.Visible : Visibility.Collapsed;
            BuildPreviewRows(s.RowFill);
            _picture.Content = picture == null ? "Choose Image…" : "Replace Image…";
            _remove.IsEnabled = picture != null;
            // The hint teaches the gesture once there is something to manipulate.
            _hint.Text = picture == null
                ? "Drop an image here, or use Choose Image."
                : "Drag to reposition, scroll to zoom.";
            _sizeNote.Text = SizeNote(picture);
            _fit.Select(s.Fit.Raw());
            _fit.ToolTip = s.Fit.Help();
            // Stored values are clamped to the slider ranges before display, so out-of-range
            // stored values still show within the track.
            _zoom.Value = Math.Clamp(s.Zoom, ZoomMinimum, ZoomMaximum);
            _opacity.Value = Math.Clamp(s.Opacity, 0.03, 1);
            _blur.Value = Math.Clamp(s.Blur, 0, SheetPadding);
            _rowFill.Value = Math.Clamp(s.RowFill, 0, 1);
            _resetFraming.IsEnabled = picture != null && s.IsFramed;
            // Every adjustment control is disabled when there is no picture, since Edit would do
            // nothing.
            foreach (FrameworkElement control in new FrameworkElement[] { _fit, _zoom, _opacity, _blur, _rowFill })
                control.IsEnabled = picture != null;
            _resetFraming.IsEnabled = picture != null && s.IsFramed;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Example: Data of 1,572,864 bytes reads "1.5 MB"; 500 bytes gives 500 / 1024 = 0, shown as 1
    /// KB.
    /// </summary>
    private static string SizeNote(BackgroundImage? picture)
    {
        if (picture == null)
            return "PNG, JPEG, HEIC, TIFF and GIF. " +
                   $"{BackgroundImage.MinimumWidth} × {BackgroundImage.MinimumHeight} pixels " +
                   "or larger recommended.";
        (int width, int height) = picture.PixelSize();
        string size = picture.Data.Length >= 1024 * 1024
            ? $"{picture.Data.Length / 1024.0 / 1024:0.#} MB"
            : $"{Math.Max(1, picture.Data.Length / 1024)} KB";
        return $"{width} × {height} pixels, {size}, stored in the Show File.";
    }

    /// <summary>Draws placeholder song rows over the preview, sized to the preview,
    /// so the row fill can be judged against the image. The third row carries the
    /// selection wash.</summary>
    private void BuildPreviewRows(double rowFill)
    {
        _previewRows.Children.Clear();
        double width = _previewInner.Width, height = _previewInner.Height;
        // Nothing is drawn if the preview has no inner area.
        if (width <= 0 || height <= 0)
            return;
        bool light = _settings.IsLightBackground;
        Color fill = AppTheme.WithOpacity(_settings.Background.PanelColor(), rowFill);
        // The selection colour the band uses.
        Color selectionWash = _settings.SelectionColor.Wash(light);
        Color primary = AppTheme.WithOpacity(_settings.TextColor, 0.55);
        Color secondaryLine = AppTheme.WithOpacity(_settings.TextColor, 0.33);
        // Example: an inner height of 100 gives 100 / 12 ≈ 8.3, clamped up to 13, and then
        // Ceiling(100 / 13) = 8 rows.
        double rowHeight = Math.Clamp(height / 12, 13, 26);
        int rows = Math.Max(1, (int)Math.Ceiling(height / rowHeight));
        double indent = width * 0.018;
        for (int i = 0; i < rows; i++)
        {
            Grid row = new();
            row.Children.Add(new Border { Background = new SolidColorBrush(fill) });
            // The third row (i == 2) gets the selection wash over the row fill.
            if (i == 2)
                row.Children.Add(new Border { Background = new SolidColorBrush(selectionWash) });
            StackPanel content = new()
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(width * 0.026, 0, 0, 0)
            };
            content.Children.Add(Bar(width * 0.016, rowHeight, primary));
            // Bar widths vary with i % 4 and i % 3 so the rows do not look identical.
            content.Children.Add(Bar(width * (i % 4 == 3 ? 0.20 : 0.26), rowHeight, primary, indent));
            content.Children.Add(Bar(width * (i % 3 == 2 ? 0.09 : 0.14), rowHeight, secondaryLine, indent));
            row.Children.Add(content);
            row.Children.Add(new Border
            {
                Height = 1,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(RowMetrics.RowSeparatorColor(light))
            });
            // The fixed height keeps every row at rowHeight regardless of its content.
            _previewRows.Children.Add(new Border { Height = rowHeight, Child = row });
        }
    }

    /// <summary>
    /// Bars are at least 3 pixels in each dimension, so they stay visible in a small preview.
    /// </summary>
    private static Border Bar(double width, double rowHeight, Color colour, double gap = 0) => new()
    {
        Width = Math.Max(width, 3),
        Height = Math.Max(rowHeight * 0.22, 3),
        Margin = new Thickness(gap, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(colour)
    };

    /// <summary>
    /// Does nothing when there is no picture. Changes are applied to a copy, so the stored settings
    /// only change through SetBackgroundImageSettings.
    /// </summary>
    private void Edit(bool coalescing, Action<BackgroundImageSettings> change)
    {
        BackgroundImageSettings? current = Picture?.Settings;
        if (current == null) return;
        BackgroundImageSettings edited = current.Copy();
        change(edited);
        // An unchanged result records no undo step and writes nothing, such as a clamp that leaves
        // values the same.
        if (edited.Equals(current)) return;
        // Coalescing lets sliders, drags and the wheel fold many small edits into one undo step.
        _store.RecordUndo(coalescing);
        _settings.SetBackgroundImageSettings(edited);
    }

    private void Slid(RoutedPropertyChangedEventArgs<double> e, Action<BackgroundImageSettings> change)
    {
        // Ignores changes made by Load and moves smaller than 0.0001.
        if (_loading || Math.Abs(e.NewValue - e.OldValue) < 0.0001) return;
        Edit(coalescing: true, change);
    }

    private void BeginPan(System.Windows.Input.MouseButtonEventArgs e)
    {
        BackgroundImageSettings? current = Picture?.Settings;
        if (current == null) return;
        // A non-coalesced undo step at mouse-down starts a fresh undo step; the coalesced edits
        // from TrackPan then join it.
        _store.RecordUndo(false);
        _panFrom = new Point(current.OffsetX, current.OffsetY);
        _panAt = e.GetPosition(_previewFrame);
        // Capture keeps mouse moves arriving after the pointer leaves the frame, until EndPan
        // releases it.
        _previewFrame.CaptureMouse();
        e.Handled = true;
    }

    private void TrackPan(System.Windows.Input.MouseEventArgs e)
    {
        // Moves only count while a pan is active and the left button is still held.
        if (_panFrom is not Point from || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        if (_previewFrame.ActualWidth <= 0 || _previewFrame.ActualHeight <= 0) return;
        Point here = e.GetPosition(_previewFrame);
        Edit(coalescing: true, edited =>
        {
            double limit = edited.PanLimit;
            // Offsets are fractions of the frame size: dragging 51 pixels across a 510-pixel frame
            // adds 0.1 to OffsetX, then the result is clamped to the pan limit.
            edited.OffsetX = Math.Clamp(from.X + (here.X - _panAt.X) / _previewFrame.ActualWidth, -limit, limit);
            edited.OffsetY = Math.Clamp(from.Y + (here.Y - _panAt.Y) / _previewFrame.ActualHeight, -limit, limit);
        });
    }

    private void EndPan(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_panFrom == null) return;
        _panFrom = null;
        // Capture is released only if still held, since it may already have been lost.
        if (_previewFrame.IsMouseCaptured) _previewFrame.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void WheelZoom(System.Windows.Input.MouseWheelEventArgs e)
    {
        // Without a picture the wheel event is left unhandled, so it can reach the enclosing
        // scroll viewer.
        if (Picture == null) return;
        e.Handled = true;
        Edit(coalescing: true, edited =>
        {
            // Each 120-unit wheel step scales zoom by 1.1: Delta 120 turns 1.0 into 1.1, and −240
            // turns it into about 0.83; the result stays within the zoom bounds.
            edited.Zoom = Math.Clamp(edited.Zoom * Math.Pow(1.1, e.Delta / 120.0), ZoomMinimum, ZoomMaximum);
            double limit = edited.PanLimit;
            edited.OffsetX = Math.Clamp(edited.OffsetX, -limit, limit);
            edited.OffsetY = Math.Clamp(edited.OffsetY, -limit, limit);
        });
    }

    private void Choose()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Filter = BackgroundImage.FileFilter,
            Title = "Choose an image to place behind the Setlist."
        };
        // ShowDialog returns a nullable bool; only an explicit true goes on to import.
        if (dialog.ShowDialog(this) != true) return;
        Import(dialog.FileName);
    }

    private void Dropped(DragEventArgs e)
    {
        e.Handled = true;
        LightDropTarget(false);
        // Only the first dropped file is used; a drop without a non-empty file list is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files) return;
        Import(files[0]);
    }

    private void Import(string path)
    {
        try
        {
            // Import failures reported as ImportException are shown in the error text; other
            // exceptions are not caught here.
            BackgroundImage picture = BackgroundImage.Import(path);
            // Replacing a picture keeps its display settings, so swapping in a
            // revised photo does not mean setting it all up again; only the
            // framing is reset.
            if (Picture?.Settings is { } previous)
            {
                picture.Settings = previous.Copy();
                picture.Settings.ResetFraming();
            }
            // Undo is recorded before the new image is stored, so undoing restores the previous
            // picture.
            _store.RecordUndo(false);
            _settings.SetBackgroundImage(picture);
            _error.Visibility = Visibility.Collapsed;
        }
        catch (BackgroundImage.ImportException ex)
        {
            _error.Text = ex.Message;
            _error.Visibility = Visibility.Visible;
        }
    }
}
