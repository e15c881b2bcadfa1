using VelteVo.Reaper.Reaper;
using VelteVo.Reaper.Core;
using Licensing;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelteVo.Reaper.Views
{
    /// Two lamps on the right of the top bar. One shows REAPER's connection and the other shows
    /// the playhead LINK. Their names are dropped when the bar runs short of room.
    public sealed class StatusLights : StackPanel
    {
        private readonly ReaperPresence _presence;
        private readonly ReaperSync _sync;
        private readonly SongStore _store;
        private readonly AppSettings _settings;
        private const double LampSpacing = 1;
        private const double LampNameInk = 0.41;   // the lamp names' ink against the chrome
        private const double ChipGap = 10;     // the run's lead on the bar
        private const double KeysGap = 7;      // the run's trail on the bar
        private const double LampGap = 12;     // between the two lamps
        private double _measured;
        private double _namesWidth;
        private readonly Border _liveLamp = new(), _linkLamp = new();
        private readonly Panel _liveLabel = RowMetrics.Spaced("REAPER", 9.5, LampSpacing, RowMetrics.HeadingWeight),
            _linkLabel = RowMetrics.Spaced("LINK", 9.5, LampSpacing, RowMetrics.HeadingWeight);
        /// <summary>
        /// NaN never equals a width, so the first measure always schedules a relayout.
        /// </summary>
        private double _lastAvailable = double.NaN;   // our AVAILABLE space the last measure was issued against
        private bool _named = true;

        public StatusLights(ReaperPresence presence, ReaperSync sync, SongStore store, AppSettings settings)
        {
            _presence = presence;
            _sync = sync;
            _store = store;
            _settings = settings;
            Orientation = Orientation.Horizontal;
            VerticalAlignment = VerticalAlignment.Center;
            Margin = new Thickness(ChipGap, 0, KeysGap, 0);
            Children.Add(Lamp(_liveLamp, _liveLabel, last: false));    // REAPER first, LINK last
            Children.Add(Lamp(_linkLamp, _linkLabel, last: true));
        }

        protected override Size MeasureOverride(Size available)
        {
            var desired = base.MeasureOverride(available);
            // This is refreshed only while the names show. Once they are hidden, the last shown
            // width is kept to test whether they fit again.
            if (_named)
                _namesWidth = NamesWidth();   // the names as they measure while showing
            var switchLamp = Pair;
            // A collapsed pair counts as absent.
            var visiblePair = switchLamp is { Visibility: Visibility.Visible } ? switchLamp : null;
            // Each change in the space offered relayouts the bar once the pass is done.
            if (available.Width != _lastAvailable)
            {
                _lastAvailable = available.Width;
                // At Loaded priority the relayout runs after the current layout pass, rather than
                // invalidating in the middle of it.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    (Action)RelayoutBar);
            }
            // The names stay while everything fits. The pair's name counts as room while it is
            // showing.
            double room = available.Width + (visiblePair != null && visiblePair.Named ? visiblePair.NameWidth : 0);
            // While the names are hidden, their width is added back to test whether they would fit
            // again.
            var named = desired.Width + (_named ? 0 : _namesWidth) + (visiblePair?.NameWidth ?? 0)
                <= room;
            if (named != _named)
            {
                ShowNames(named);
                // The panel is measured again so the returned size reflects the new visibility.
                desired = base.MeasureOverride(available);
            }
            // The pair's name follows ours. A change relayouts the bar.
            if (switchLamp != null && switchLamp.Named != named)
            {
                switchLamp.Named = named;
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    (Action)RelayoutBar);
            }
            // LeastWidth is derived from this value.
            _measured = desired.Width;
            return desired;
        }

        /// Invalidates the measure from the pair and from this panel up to the bar. It then logs
        /// when the pair's switch was laid out narrower than it needs.
        private void RelayoutBar()
        {
            InvalidateMeasureUpward(Pair);
            InvalidateMeasureUpward(this);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
            {
                // Cut returns the switch's name, its laid-out width and the width it needs.
                // Nothing is logged when it returns null.
                if (Pair?.Cut() is { } p) ShowLog.Line($"·  toolbar: SWITCH cut — {p.Item1} laid out {p.Item2:0} wide, needs {p.Item3:0}");
            }));
        }

        /// The width the lamps need once their names are dropped.
        public double LeastWidth => _measured
            - (_named ? _namesWidth : 0)
            + Margin.Left + Margin.Right;

        /// The bar's other lamp pair, or null where there is none.
        public PairLamp? Pair { get; set; }

        /// <summary>
        /// A label's DesiredSize includes its margin. The live label's LampGap is subtracted
        /// because that gap moves to the dot once the names are hidden.
        /// </summary>
        private double NamesWidth() => _liveLabel.DesiredSize.Width - LampGap + _linkLabel.DesiredSize.Width;

        /// Shows or hides the lamp names and removes the dead space after each lamp.
        private void ShowNames(bool named)
        {
            _named = named;
            foreach (var (lamp, label, last) in new[] { (_liveLamp, _liveLabel, false), (_linkLamp, _linkLabel, true) })
            {
                label.Visibility = named ? Visibility.Visible : Visibility.Collapsed;
                // With the names hidden, the live dot takes over the LampGap, so the space between
                // the lamps is kept. The last lamp gets no margin.
                lamp.Margin = named || last ? new Thickness(0) : new Thickness(0, 0, LampGap, 0);
            }
        }

        private static UIElement Lamp(Border dot, Panel label, bool last)
        {
            dot.Width = 7; dot.Height = 7; dot.CornerRadius = new CornerRadius(3.5);
            dot.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 7, ShadowDepth = 0, Opacity = 0.9,
            };
            dot.VerticalAlignment = VerticalAlignment.Center;
            // There is 5 px between the dot and its name.
            label.Margin = new Thickness(5, 0, last ? 0 : LampGap, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            var lamp = new StackPanel { Orientation = Orientation.Horizontal };
            lamp.Children.Add(dot);
            lamp.Children.Add(label);
            return lamp;
        }

        private static void Light(Border dot, Color colour)
        {
            dot.Background = new SolidColorBrush(colour);
            // The glow takes the same colour as the dot.
            if (dot.Effect is System.Windows.Media.Effects.DropShadowEffect g) g.Color = colour;
        }

        public void Refresh()
        {
            bool running = _presence.IsRunning;
            var ink = RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, LampNameInk), _settings.Background.WindowColor());
            RowMetrics.Repaint(_liveLabel, ink);
            RowMetrics.Repaint(_linkLabel, ink);
            // The lamp is green only while REAPER is running and the store reports no
            // communication error.
            Light(_liveLamp, running && !_store.CommError ? Ok : Fault);
            _liveLamp.ToolTip = _liveLabel.ToolTip =
                !running ? "REAPER isn’t running."
                : _store.CommError ? "REAPER is running but isn’t responding. Open Options ▸ Setup ▸ Connect to REAPER to check the link."
                : "REAPER is running and reachable.";

            // The link lamp is green only while the playhead link is actually working.
            bool sync = running && _sync.SyncWorking;
            Light(_linkLamp, sync ? Ok : Fault);
            // When the license help text is not null, it replaces every link tooltip below.
            _linkLamp.ToolTip = _linkLabel.ToolTip =
                LicenseManager.Instance.HelpText
                ?? (!running ? "No connection — REAPER isn’t running."
                : sync ? "Connected — following REAPER’s playhead."
                : _sync.IsReceiving ? "REAPER isn’t sending OSC. Open Options ▸ Setup ▸ Connect to REAPER and check step 2."
                : "The Publisher Script isn’t responding. Open Options ▸ Setup ▸ Connect to REAPER to check the script and the control surface.");
        }

        private static readonly Color Ok = Color.FromRgb(0x30, 0xD1, 0x59), Fault = Color.FromRgb(0xFF, 0x45, 0x3A);

        /// Invalidates the measure of an element and each of its ancestors, up to and including
        /// the nearest DockPanel.
        internal static void InvalidateMeasureUpward(DependencyObject? from)
        {
            for (var node = from; node != null; node = VisualTreeHelper.GetParent(node))
            {
                (node as UIElement)?.InvalidateMeasure();
                // The DockPanel itself is invalidated before the walk stops. Without one, the walk
                // runs to the root.
                if (node is DockPanel) break;
            }
        }
    }
}
