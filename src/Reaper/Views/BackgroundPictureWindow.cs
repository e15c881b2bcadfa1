/*
 * Hosts the editing sheet for the Setlist's background picture, with a scaled preview of the
 * Setlist beside the controls. Build creates the controls once, and Load pushes the current
 * picture and its settings into them, with _loading set so those updates don't count as edits.
 * Each user change, whether from the fit picker, a slider, dragging, the mouse wheel or an import,
 * first records an undo point on the store. It then writes a new picture or settings object back
 * to AppSettings. AppSettings' change notifications then call Load again, so the preview and
 * controls follow every edit, including edits made elsewhere.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/// <summary>
/// The whole Background sheet in one place: a compact picture control beside
/// a live Setlist mock-up, with every adjustment applied the instant its
/// control moves.
/// </summary>
public sealed class BackgroundPictureWindow : Window
{
    /// <summary>
    /// Used here only to record undo points, each taken before a change to the picture or its
    /// settings.
    /// </summary>
    private readonly SongStore _store;
    /// <summary>
    /// Holds the picture, its decoded bitmap and the theme colours; every edit is written back
    /// here, and its change events drive Load.
    /// </summary>
    private readonly AppSettings _settings;

    /// <summary>
    /// These bounds are shared by the zoom slider, the wheel zoom and the clamp in Load, so a
    /// stored zoom outside them still fits the slider.
    /// </summary>
    private const double ZoomMinimum = 0.25;
    private const double ZoomMaximum = 4;
    private const double SheetWidth = 760;
    private const double SheetHeight = 640;
    private const double SheetPadding = 24;
    /// <summary>
    /// Also used as the width of the picture column in Build, so a full-height preview lines up
    /// with that column.
    /// </summary>
    private const double PreviewMaxHeight = 300;
    private readonly Border _previewFrame = new();
    /// <summary>
    /// The preview's size inside its 2-unit border, fixed once in BuildPreview; BuildPreviewRows
    /// sizes the mock rows from it and builds none when it is zero.
    /// </summary>
    private Size _previewInner;
    private readonly Border _previewFill = new();
    private readonly BackgroundImageLayer _preview = new();
    private readonly StackPanel _previewRows = new();
    private readonly TextBlock _empty = new() { Text = "No Image" };

    private readonly Button _picture = new();
    private readonly TextBox _sizeNote;
    private readonly Button _remove = MacKit.SheetButton("Remove Image");
    private readonly TextBox _hint;
    private readonly TextBox _error;

    /// <summary>
    /// Created in Build rather than at declaration, so Load must not run before Build has assigned
    /// it.
    /// </summary>
    private MacKit.Segmented _fit;
    private readonly Button _resetFraming = new() { Content = "Reset" };

    private readonly Slider _zoom = Range(ZoomMinimum, ZoomMaximum);
    private readonly Slider _opacity = Range(0.03, 1);
    private readonly Slider _blur = Range(0, 24);
    private readonly Slider _rowFill = Range(0, 1);

    /// <summary>Suppresses control events while the sheet refreshes itself.</summary>
    private bool _loading;

    /// <summary>Where a drag over the preview began, while one is in progress.</summary>
    private Point? _panFrom;
    /// <summary>
    /// The pointer position at the start of a drag; each move measures from here and from _panFrom,
    /// so rounding does not build up over many moves.
    /// </summary>
    private Point _panAt;

    /// <summary>
    /// Order matters here: the prose boxes must exist before Build places them, and Load runs last
    /// because it needs _fit from Build. The handler is removed on Closed so the settings stop
    /// calling into a closed sheet.
    /// </summary>
    public BackgroundPictureWindow(SongStore store, AppSettings settings, double panelAspect)
    {
        _store = store;
        _settings = settings;
        _sizeNote = MacKit.Prose(string.Empty, settings, 11, 0.6);
        _hint = MacKit.Prose(string.Empty, settings, 11, 0.6);
        _error = MacKit.Prose(string.Empty, settings, 11, 1);
        _error.Foreground = new SolidColorBrush(AppTheme.Red(settings.IsLightBackground));
        _error.Visibility = Visibility.Collapsed;

        Title = "Set Background";
        SheetChrome.Dress(this, settings, SheetWidth, SheetHeight, 10);
        Content = SheetChrome.Frame(Build(panelAspect), settings);

        _settings.PropertyChanged += OnSettingsChanged;
        Closed += (_, _) => _settings.PropertyChanged -= OnSettingsChanged;
        Load();
    }

    /// <summary>
    /// IsMoveToPointEnabled makes a click on the track jump the thumb to that point instead of
    /// paging toward it.
    /// </summary>
    private static Slider Range(double min, double max) => new()
    {
        Minimum = min,
        Maximum = max,
        VerticalAlignment = VerticalAlignment.Center,
        IsMoveToPointEnabled = true,
    };

    private BackgroundImage? Picture => _settings.BackgroundImage;

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only picture or layout changes reload the sheet. Any other settings property is ignored
        // here.
        if (e.PropertyName is nameof(AppSettings.BackgroundImage) or nameof(AppSettings.LayoutRevision))
        {
            Load();
        }
    }

    private FrameworkElement Build(double panelAspect)
    {
        // Header and footer are docked before the ScrollViewer is added last, because a DockPanel
        // lets its last child fill the remaining space.
        var panel = new DockPanel { Margin = new Thickness(SheetPadding) };

        var header = SheetChrome.Heading("Set Background");
        header.Margin = new Thickness(0, 0, 0, 14);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        var footer = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 14, 0, 0) };
        _remove.Foreground = new SolidColorBrush(AppTheme.Red(_settings.IsLightBackground));
        _remove.Click += (_, _) =>
        {
            // The undo point comes first so removing the picture can be undone, and any error left
            // from a failed import is hidden.
            _store.RecordUndo();
            _settings.SetBackgroundImage(null);
            _error.Visibility = Visibility.Collapsed;
        };
        DockPanel.SetDock(_remove, Dock.Left);
        footer.Children.Add(_remove);
        var done = MacKit.SheetButton("Done");
        done.IsDefault = true;
        // Being both default and cancel, Done closes on Enter and on Escape alike. Edits are
        // applied live, so closing never discards anything.
        done.IsCancel = true;
        done.Click += (_, _) => Close();
        DockPanel.SetDock(done, Dock.Right);
        footer.Children.Add(done);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        var content = new StackPanel();
        content.Children.Add(BuildPreview(panelAspect));
        _hint.Margin = new Thickness(0, 6, 0, 14);
        _hint.TextAlignment = TextAlignment.Center;
        content.Children.Add(_hint);

        var columns = new DockPanel();
        var picture = new StackPanel { Width = PreviewMaxHeight, Margin = new Thickness(0, 0, SheetPadding, 0) };
        _picture.Padding = new Thickness(12, 4, 12, 4);
        _picture.HorizontalAlignment = HorizontalAlignment.Left;
        _picture.Click += (_, _) => Choose();
        picture.Children.Add(_picture);
        _sizeNote.Margin = new Thickness(0, 6, 0, 0);
        picture.Children.Add(_sizeNote);
        _error.Margin = new Thickness(0, 6, 0, 0);
        picture.Children.Add(_error);
        DockPanel.SetDock(picture, Dock.Left);
        columns.Children.Add(picture);

        var stack = new StackPanel();
        _fit = new MacKit.Segmented(_settings, Enum.GetValues<BackgroundFit>().Select(v => (v.Raw(), v.Label())))
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        _fit.Picked += value =>
        {
            // Ignored while Load is running, so re-selecting the stored fit can't write an edit
            // back.
            if (_loading)
            {
                return;
            }
            // A raw value that matches no member falls back to the enum's default. Changing the
            // fit also resets the framing, since zoom and offsets were set against the old fit.
            var chosen = Enum.GetValues<BackgroundFit>().FirstOrDefault(v => v.Raw() == value);
            Edit(coalescing: false, change: edited => { edited.Fit = chosen; edited.ResetFraming(); });
        };
        stack.Children.Add(Row("Fit", _fit));

        _resetFraming.Padding = new Thickness(10, 2, 10, 2);
        _resetFraming.FontSize = 12;
        _resetFraming.Margin = new Thickness(8, 0, 0, 0);
        _resetFraming.ToolTip = "Reset.";
        _resetFraming.Click += (_, _) => Edit(coalescing: false, change: edited => edited.ResetFraming());
        var scaleRow = new DockPanel();
        DockPanel.SetDock(_resetFraming, Dock.Right);
        scaleRow.Children.Add(_resetFraming);
        scaleRow.Children.Add(_zoom);
        _zoom.ValueChanged += (_, e) => Slid(e, edited =>
        {
            edited.Zoom = e.NewValue;
            // PanLimit is read after Zoom has been set, so the offsets are pulled back inside the
            // limit for the new zoom.
            var limit = edited.PanLimit;
            edited.OffsetX = Math.Clamp(edited.OffsetX, -limit, limit);
            edited.OffsetY = Math.Clamp(edited.OffsetY, -limit, limit);
        });
        var zoomRow = Row("Zoom", scaleRow);
        zoomRow.ToolTip = "Scales the image beyond Fit. Drag in the preview to reposition it.";
        stack.Children.Add(zoomRow);

        // Each slider goes through Slid, which drops changes made during Load and tiny jitter, and
        // asks the store to coalesce its undo record.
        _opacity.ValueChanged += (_, e) => Slid(e, edited => edited.Opacity = e.NewValue);
        _blur.ValueChanged += (_, e) => Slid(e, edited => edited.Blur = e.NewValue);
        _rowFill.ValueChanged += (_, e) => Slid(e, edited => edited.RowFill = e.NewValue);
        var opacityRow = Row("Opacity", _opacity);
        opacityRow.ToolTip = "How strongly the image shows through the Setlist.";
        var blurRow = Row("Blur", _blur);
        blurRow.ToolTip = "Blurs the image.";
        var rowFillRow = Row("Row Fill", _rowFill);
        rowFillRow.ToolTip = "How opaque the Song rows are over the image.";
        stack.Children.Add(opacityRow);
        stack.Children.Add(blurRow);
        stack.Children.Add(rowFillRow);

        columns.Children.Add(stack);
        content.Children.Add(columns);

        // With horizontal scrolling disabled the content takes the sheet's width; only a vertical
        // scrollbar appears if it runs taller.
        panel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content,
        });
        return panel;
    }

    /// <summary>
    /// The descriptive mock-up: the picture fitted, zoomed and moved exactly
    /// as the settings say, seen through translucent Setlist rows so every
    /// adjustment reads at once.
    /// </summary>
    private FrameworkElement BuildPreview(double panelAspect)
    {
        // The height follows the Setlist's aspect across the sheet's content
        // width and is capped at 300, the width of the picture column.
        double ratio = panelAspect > 0.1 ? panelAspect : 1.7;
        const double previewBorder = 2;
        // Example: a panelAspect of 1.7 gives 710 / 1.7 ≈ 417.6, capped to 300, so the frame is
        // 510 × 300 and the inner area 506 × 296. An aspect of 0.1 or less is replaced by 1.7.
        double previewHeight = Math.Min(710 / ratio, PreviewMaxHeight);
        double previewWidth = previewHeight * ratio;
        _previewInner = new Size(
            Math.Max(0, previewWidth - 2 * previewBorder),
            Math.Max(0, previewHeight - 2 * previewBorder));
        _previewFill.Background = new SolidColorBrush(_settings.Background.PanelColor());
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.FontSize = 13;
        _empty.Foreground = new SolidColorBrush(
            RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.5), _settings.Background.PanelColor()));
        // Later Grid children draw on top: panel colour, then picture, then the translucent rows,
        // then the "No Image" label. The rows ignore hit testing.
        _previewRows.IsHitTestVisible = false;

        var stage = new Grid();
        stage.Children.Add(_previewFill);
        stage.Children.Add(_preview);
        stage.Children.Add(_previewRows);
        stage.Children.Add(_empty);
        _previewFrame.CornerRadius = new CornerRadius(8);
        _previewFrame.BorderThickness = new Thickness(previewBorder);
        LightDropTarget(false);
        // Clipping crops a zoomed or shifted picture to the rounded frame.
        _previewFrame.ClipToBounds = true;
        // A transparent rather than null background makes the whole frame hit-testable for
        // dragging, wheel and drop.
        _previewFrame.Background = Brushes.Transparent;
        _previewFrame.Cursor = Cursors.SizeAll;
        _previewFrame.Child = stage;
        _previewFrame.Width = previewWidth;
        _previewFrame.Height = previewHeight;
        _previewFrame.HorizontalAlignment = HorizontalAlignment.Center;
        _previewFrame.MouseLeftButtonDown += (_, e) => BeginPan(e);
        _previewFrame.MouseMove += (_, e) => TrackPan(e);
        _previewFrame.MouseLeftButtonUp += (_, e) => EndPan(e);
        _previewFrame.MouseWheel += (_, e) => WheelZoom(e);
        _previewFrame.AllowDrop = true;
        _previewFrame.Drop += (_, e) => Dropped(e);
        _previewFrame.DragOver += (_, e) =>
        {
            // Only file drops are accepted, as a copy, and light the border. The event is marked
            // handled so the chosen Effects stand.
            var hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = hasFile ? DragDropEffects.Copy : DragDropEffects.None;
            LightDropTarget(hasFile);
            e.Handled = true;
        };
        // Dropped also unlights the border itself when a file lands.
        _previewFrame.DragLeave += (_, _) => LightDropTarget(false);
        return _previewFrame;
    }

    /// <summary>Lights the preview's border blue while a drag hovers over it.</summary>
    private void LightDropTarget(bool lit)
    {
        // The brush is rebuilt on each call, so it follows the current light or dark setting.
        var light = _settings.IsLightBackground;
        _previewFrame.BorderBrush = new SolidColorBrush(lit ? AppTheme.Blue(light) : RowMetrics.DividerColor(light));
    }

    /// <summary>
    /// One labelled row of the inspector, with its control filling the rest
    /// of the width.
    /// </summary>
    private FrameworkElement Row(string title, FrameworkElement control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        // The fixed 68-unit label width lines up every control in the column.
        var label = new TextBlock
        {
            Text = title,
            Width = 68,
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(RowMetrics.Solid(
                AppTheme.WithOpacity(SheetChrome.Ink(_settings), 0.6), SheetChrome.Ground(_settings))),
        };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        row.Children.Add(control);
        return row;
    }

    // ---- Refreshing the sheet from the Show ------------------------------

    private void Load()
    {
        _loading = true;
        // try/finally clears _loading even if a refresh throws, so later edits are not ignored for
        // good.
        try
        {
            var picture = Picture;
            // With no picture, default settings fill the controls, which are disabled further
            // down.
            var settings = picture?.Settings ?? new BackgroundImageSettings();
            // The preview shows the bitmap the settings already hold rather
            // than decoding its own copy.
            _preview.Show(_settings.BackgroundBitmap, settings);
            _previewFill.Background = new SolidColorBrush(_settings.Background.PanelColor());
            _empty.Visibility = picture == null ? Visibility.Visible : Visibility.Collapsed;
            BuildPreviewRows(settings.RowFill);

            _picture.Content = picture == null ? "Choose Image…" : "Replace Image…";
            _remove.IsEnabled = picture != null;
            _hint.Text = picture == null
                ? "Drop an image here, or use Choose Image."
                : "Drag to reposition, scroll to zoom.";
            _sizeNote.Text = SizeNote(picture);

            _fit.Select(settings.Fit.Raw());
            _fit.ToolTip = settings.Fit.Help();
            // The clamps keep a stored value that is out of range from being pushed into a slider.
            _zoom.Value = Math.Clamp(settings.Zoom, ZoomMinimum, ZoomMaximum);
            _opacity.Value = Math.Clamp(settings.Opacity, 0.03, 1);
            _blur.Value = Math.Clamp(settings.Blur, 0, SheetPadding);
            _rowFill.Value = Math.Clamp(settings.RowFill, 0, 1);
            _resetFraming.IsEnabled = picture != null && settings.IsFramed;

            // Without a picture every editing control is disabled, since Edit would do nothing.
            foreach (FrameworkElement control in new FrameworkElement[] { _fit, _zoom, _opacity, _blur, _rowFill })
            {
                control.IsEnabled = picture != null;
            }
            _resetFraming.IsEnabled = picture != null && settings.IsFramed;
        }
        finally
        {
            _loading = false;
        }
    }

    private static string SizeNote(BackgroundImage? picture)
    {
        if (picture == null)
        {
            return "PNG, JPEG, HEIC, TIFF and GIF. 1280 × 800 pixels "
                   + "or larger recommended.";
        }
        var (width, height) = picture.PixelSize();
        // Sizes of 1 MiB and up show in MB with at most one decimal, e.g. 2,621,440 bytes gives
        // "2.5 MB". Smaller sizes show whole KB rounded down, at least 1: 500 bytes gives "1 KB",
        // 51,200 gives "50 KB".
        var size = picture.Data.Length >= 1048576
            ? $"{picture.Data.Length / 1024.0 / 1024.0:0.#} MB"
            : $"{Math.Max(1, picture.Data.Length / 1024)} KB";
        return $"{width} × {height} pixels, {size}, stored in the Show File.";
    }

    /// <summary>
    /// The mock-up's translucent Song rows, scaled to fill the panel, with
    /// the third row tinted as a selection.
    /// </summary>
    private void BuildPreviewRows(double rowFill)
    {
        // Rows are rebuilt from scratch on each Load, so changes to RowFill and the theme colours
        // show at once.
        _previewRows.Children.Clear();
        double width = _previewInner.Width;
        double height = _previewInner.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }
        bool light = _settings.IsLightBackground;
        var fill = AppTheme.WithOpacity(_settings.Background.PanelColor(), rowFill);
        var tint = _settings.SelectionColor.Wash(light);
        var ink = AppTheme.WithOpacity(_settings.TextColor, 0.55);
        var dim = AppTheme.WithOpacity(_settings.TextColor, 0.33);
        // Rows about a twelfth of the panel high, kept between 13 and 26.
        double rowHeight = Math.Clamp(height / 12, 13, 26);
        // Example: an inner height of 100 gives 100 / 12 ≈ 8.3, raised to 13, and ceil(100 / 13) =
        // 8 rows. A height of 400 gives a row height of 26 and 16 rows. Rounding up fills the
        // panel, and the frame clips the last row.
        int rowCount = Math.Max(1, (int)Math.Ceiling(height / rowHeight));
        double gap = width * 0.018;
        for (int row = 0; row < rowCount; row++)
        {
            var band = new Grid();
            band.Children.Add(new Border { Background = new SolidColorBrush(fill) });
            // Only the third row gets the selection wash drawn over its fill.
            if (row == 2)
            {
                band.Children.Add(new Border { Background = new SolidColorBrush(tint) });
            }
            var info = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(width * 0.026, 0, 0, 0) };
            info.Children.Add(Bar(width * 0.016, rowHeight, ink));
            // The title and detail bar widths vary by row % 4 and row % 3, so the mock rows don't
            // look identical.
            info.Children.Add(Bar(width * (row % 4 == 3 ? 0.20 : 0.26), rowHeight, ink, gap));
            info.Children.Add(Bar(width * (row % 3 == 2 ? 0.09 : 0.14), rowHeight, dim, gap));
            band.Children.Add(info);
            band.Children.Add(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Background = new SolidColorBrush(RowMetrics.RowSeparatorColor(light)) });
            _previewRows.Children.Add(new Border { Height = rowHeight, Child = band });
        }
    }

    /// <summary>
    /// Bars are 22% of the row high, and both sides keep a floor of 3 so they stay visible in a
    /// tiny preview.
    /// </summary>
    private static Border Bar(double width, double rowHeight, Color colour, double gap = 0) => new()
    {
        Width = Math.Max(width, 3),
        Height = Math.Max(rowHeight * 0.22, 3),
        Margin = new Thickness(gap, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(colour),
    };

    // ---- Editing ---------------------------------------------------------

    /// <summary>
    /// Applies one edit to a copy of the picture's settings, so undo records
    /// exactly what was there. The copy is assigned whole.
    /// </summary>
    private void Edit(bool coalescing, Action<BackgroundImageSettings> change)
    {
        // Does nothing without a picture. When the change leaves the settings equal, e.g. offsets
        // already at their clamp, no undo point is recorded and nothing is written.
        var picture = Picture;
        var before = picture?.Settings;
        if (picture == null || before == null)
        {
            return;
        }
        var edited = before.Copy();
        change(edited);
        if (edited.Equals(before))
        {
            return;
        }
        _store.RecordUndo(coalescing);
        _settings.SetBackgroundImageSettings(edited);
    }

    private void Slid(RoutedPropertyChangedEventArgs<double> e, Action<BackgroundImageSettings> change)
    {
        // Changes made while Load is running, and moves smaller than 0.0001, produce no edit.
        if (_loading || Math.Abs(e.NewValue - e.OldValue) < 0.0001)
        {
            return;
        }
        Edit(true, change);
    }

    private void BeginPan(MouseButtonEventArgs e)
    {
        var settings = Picture?.Settings;
        if (settings == null)
        {
            return;
        }
        // One undo point is taken at the start of the drag, and the moves that follow coalesce
        // into it. Capturing the mouse keeps moves arriving when the pointer leaves the frame.
        _store.RecordUndo();
        _panFrom = new Point(settings.OffsetX, settings.OffsetY);
        _panAt = e.GetPosition(_previewFrame);
        _previewFrame.CaptureMouse();
        e.Handled = true;
    }

    private void TrackPan(MouseEventArgs e)
    {
        // Stops if the button has been released without a button-up reaching the frame, and avoids
        // dividing by a zero frame size.
        if (_panFrom is not { } from || e.LeftButton != MouseButtonState.Pressed
            || _previewFrame.ActualWidth <= 0 || _previewFrame.ActualHeight <= 0)
        {
            return;
        }
        var here = e.GetPosition(_previewFrame);
        Edit(true, edited =>
        {
            var limit = edited.PanLimit;
            // Offsets are in fractions of the frame size: on a 510-wide frame, a 51-unit drag
            // right from offset 0 gives 0.1, then clamped to ±PanLimit.
            edited.OffsetX = Math.Clamp(from.X + (here.X - _panAt.X) / _previewFrame.ActualWidth, -limit, limit);
            edited.OffsetY = Math.Clamp(from.Y + (here.Y - _panAt.Y) / _previewFrame.ActualHeight, -limit, limit);
        });
    }

    private void EndPan(MouseButtonEventArgs e)
    {
        // A button-up with no pan in progress is left unhandled.
        if (_panFrom == null)
        {
            return;
        }
        _panFrom = null;
        if (_previewFrame.IsMouseCaptured)
        {
            _previewFrame.ReleaseMouseCapture();
        }
        e.Handled = true;
    }

    private void WheelZoom(MouseWheelEventArgs e)
    {
        if (Picture == null)
        {
            return;
        }
        // Marking the wheel handled keeps it from also scrolling the surrounding ScrollViewer.
        e.Handled = true;
        Edit(true, edited =>
        {
            // Each standard notch (Delta 120) multiplies the zoom by 1.1 and each notch down
            // divides by it. Two notches up from 1 give 1.21, kept within 0.25–4, and the offsets
            // are then clamped to the new PanLimit.
            edited.Zoom = Math.Clamp(edited.Zoom * Math.Pow(1.1, e.Delta / 120.0), ZoomMinimum, ZoomMaximum);
            var limit = edited.PanLimit;
            edited.OffsetX = Math.Clamp(edited.OffsetX, -limit, limit);
            edited.OffsetY = Math.Clamp(edited.OffsetY, -limit, limit);
        });
    }

    // ---- Importing -------------------------------------------------------

    private void Choose()
    {
        // "All files" lets any file through; BackgroundImage.Import decides whether it can be
        // used.
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.jpe;*.jfif;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.heic;*.webp;*.dng;*.cr2;*.nef;*.arw|All files|*.*",
            Title = "Choose an image to place behind the Setlist.",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        Import(dialog.FileName);
    }

    private void Dropped(DragEventArgs e)
    {
        e.Handled = true;
        LightDropTarget(false);
        // Only the first path of a multi-file drop is imported.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
        {
            Import(paths[0]);
        }
    }

    private void Import(string path)
    {
        try
        {
            // The undo point is recorded only after the import succeeds, so a failed import leaves
            // no undo step. Only ImportException is shown in the error line; other exceptions pass
            // on to the caller.
            var picture = BackgroundImage.Import(path);
            // A replacement keeps the look that had been built up; only the
            // framing starts over.
            if (Picture?.Settings is { } settings)
            {
                picture.Settings = settings.Copy();
                picture.Settings.ResetFraming();
            }
            _store.RecordUndo();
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
