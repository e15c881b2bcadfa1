using System.ComponentModel;
using System.Windows.Media.Effects;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/// <summary>
/// The toolbar's Redundant Playback lamp: a dot lit by the pairing link, the name PAIR, and on
/// the copy that follows, the SWITCH key that makes it the main. Shown only while Redundant
/// Playback is enabled. The name is dropped together with the REAPER and LINK names when the bar
/// is too narrow (StatusLights decides).
/// </summary>
public sealed class PairLamp : Border
{
    const double LampNameInk = 0.41;
    const double Gap = 5;

    readonly AppSettings _settings;
    readonly Border _dot = new();
    readonly Panel _name = RowMetrics.Spaced("PAIR", 9.5, spacing: 1, weight: RowMetrics.HeadingWeight);
    readonly Panel _keyText = RowMetrics.Spaced("SWITCH", 9.5, spacing: 1, weight: FontWeights.Bold);
    readonly Border _key = new();
    bool _named = true;
    double _nameWidth;
    double _keyWidth;
    double _measured;

    public PairLamp(AppSettings settings)
    {
        _settings = settings;
        VerticalAlignment = VerticalAlignment.Center;
        _dot.Width = _dot.Height = 7;
        _dot.CornerRadius = new CornerRadius(3.5);
        _dot.VerticalAlignment = VerticalAlignment.Center;
        // Zero depth makes the shadow a glow on all sides, as on the REAPER and LINK lamps.
        _dot.Effect = new DropShadowEffect { BlurRadius = 7, ShadowDepth = 0, Opacity = 0.9 };
        _name.Margin = new Thickness(Gap, 0, 0, 0);
        _name.VerticalAlignment = VerticalAlignment.Center;
        _key.Child = _keyText;
        _key.CornerRadius = new CornerRadius(4);
        _key.BorderThickness = new Thickness(1);
        _key.Padding = new Thickness(6, 2, 6, 2);
        _key.Margin = new Thickness(8, 0, 0, 0);
        _key.VerticalAlignment = VerticalAlignment.Center;
        _key.Cursor = Cursors.Hand;
        _key.ToolTip = "SWITCH — this computer becomes the main and drives its REAPER; the other one follows.";
        PressRelease.OnClick(_key, (_, e) =>
        {
            e.Handled = true;
            if (Pairing.Shared.Enabled && Pairing.Shared.IsListening) Pairing.Shared.TakeOver();
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_dot);
        row.Children.Add(_name);
        row.Children.Add(_key);
        Child = row;
        // The widths the name and the key need, read once unbounded: a laid-out width below
        // these is a cut.
        _name.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _nameWidth = _name.DesiredSize.Width;
        _key.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _keyWidth = _key.DesiredSize.Width;
        Pairing.Shared.PropertyChanged += OnPairingChanged;
        Refresh();
    }

    /// <summary>Whether the toolbar is in SHOW Mode, where the SWITCH key is lit like the SHOW key.</summary>
    public bool ShowMode { get; set; }

    /// <summary>Whether the name PAIR is shown.</summary>
    public bool Named
    {
        get => _named;
        set
        {
            _named = value;
            _name.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>The width showing the name adds, known whether or not it is shown.</summary>
    public double NameWidth => Visibility == Visibility.Visible ? _nameWidth : 0;

    /// <summary>The width the lamp needs without its name, margins included; none while hidden.</summary>
    public double LeastWidth => Visibility == Visibility.Visible
        ? _measured - (_named ? _nameWidth : 0) + Margin.Left + Margin.Right
        : 0;

    protected override Size MeasureOverride(Size constraint)
    {
        var size = base.MeasureOverride(constraint);
        _measured = size.Width;
        return size;
    }

    /// <summary>
    /// The part laid out narrower than it needs, its laid-out width and the width it needs; null
    /// when nothing is cut.
    /// </summary>
    public (string, double, double)? Cut()
    {
        if (Visibility != Visibility.Visible) return null;
        if (_key.Visibility == Visibility.Visible && _key.ActualWidth + 0.5 < _keyWidth)
            return ("key", _key.ActualWidth, _keyWidth);
        if (_named && _name.ActualWidth + 0.5 < _nameWidth)
            return ("name", _name.ActualWidth, _nameWidth);
        return null;
    }

    void OnPairingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Dispatcher.CheckAccess()) Refresh();
        else Dispatcher.BeginInvoke(new Action(Refresh));
    }

    /// <summary>Repaints the lamp from the pairing state and the current colours.</summary>
    public void Refresh()
    {
        var pairing = Pairing.Shared;
        var wasVisible = Visibility;
        Visibility = pairing.Enabled ? Visibility.Visible : Visibility.Collapsed;
        var light = _settings.IsLightBackground;
        var ground = _settings.Background.WindowColor();
        // Green while the link is up, amber while paired but the link is down, red unpaired.
        var lamp = pairing.LinkUp ? Color.FromRgb(0x30, 0xD1, 0x59)
            : pairing.IsPaired ? AppTheme.Orange(light)
            : Color.FromRgb(0xFF, 0x45, 0x3A);
        _dot.Background = new SolidColorBrush(lamp);
        if (_dot.Effect is DropShadowEffect glow) glow.Color = lamp;
        RowMetrics.Repaint(_name, RowMetrics.Solid(_settings.TextColor.WithOpacity(LampNameInk), ground));
        // Only the copy that follows can take over, so only it offers the key.
        _key.Visibility = pairing.IsListening ? Visibility.Visible : Visibility.Collapsed;
        var red = AppTheme.Red(light);
        _key.Background = ShowMode ? new SolidColorBrush(red.WithOpacity(0.14)) : Brushes.Transparent;
        _key.BorderBrush = new SolidColorBrush(ShowMode ? red.WithOpacity(0.85) : _settings.TextColor.WithOpacity(0.35));
        RowMetrics.Repaint(_keyText, ShowMode ? red : RowMetrics.Solid(_settings.TextColor.WithOpacity(0.85), ground));
        _dot.ToolTip = _name.ToolTip = !pairing.IsPaired ? "Redundant Playback is on, and not paired. Pair in Options ▸ Setup ▸ Redundant Playback."
            : !pairing.LinkUp ? $"Paired with {pairing.PairedName}, and the link is down — waiting for it to return."
            : pairing.IsMain ? $"Paired with {pairing.PairedName}. This computer is the main."
            : $"Paired with {pairing.PairedName}. This computer follows; press SWITCH to make it the main.";
        // Showing or hiding the lamp changes the toolbar's room for the lamp names.
        if (wasVisible != Visibility) StatusLights.InvalidateMeasureUpward(this);
    }

    /// <summary>Stops following the pairing, before the view is dropped.</summary>
    public void Unhook() => Pairing.Shared.PropertyChanged -= OnPairingChanged;
}
