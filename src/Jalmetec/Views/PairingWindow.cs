/*
 * Shows Redundant Playback on or off through the shared Pairing object and lists the other
 * instances it reports, each with plates to pair or unpair. The frame is built once in the
 * constructor, while Redraw rebuilds the peer rows and the status line from Pairing.Shared. Redraw
 * runs on the checkbox, on PeersChanged and on every PropertyChanged of the pairing. The window
 * subscribes to both pairing events on construction and removes both handlers on Closed, so a
 * closed window is no longer redrawn.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelteVo.Jalmetec.Core;

namespace VelteVo.Jalmetec.Views;

// A compact window for the optional synchronised live pairing: it turns the
// function on or off and lists the other instances found on the network.
public sealed class PairingWindow : Window
{
    private readonly AppSettings settings;
    /// <summary>
    /// Last line of the network panel. It starts empty and each Redraw rewrites it from the pairing
    /// state.
    /// </summary>
    private readonly TextBox status;
    /// <summary>
    /// Holds the dividers, heading, peer list and status. It is collapsed while pairing is
    /// disabled, so a disabled pairing shows only the description and the checkbox.
    /// </summary>
    private readonly StackPanel network = new();
    /// <summary>
    /// Emptied and refilled on every Redraw, so it never keeps a row for a peer that has gone.
    /// </summary>
    private readonly StackPanel peers = new();

    public PairingWindow(AppSettings settings)
    {
        this.settings = settings;
        Title = "VelteVo";
        SheetChrome.Dress(this, settings, width: 470);

        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(SheetChrome.Heading("Redundant Playback"));

        var done = MacKit.SheetButton("Done");
        // Default and Cancel together let both Enter and Esc close the sheet.
        done.IsDefault = true;
        done.IsCancel = true;
        done.Click += (_, _) => Close();

        var description = MacKit.Prose(
            "For two computers whose Jalmetec Lives are synced by timecode. Open the same Show on both. The computer that pairs is the main; the other one follows it until you press SWITCH.",
            settings);
        description.Margin = new Thickness(0);
        stack.Children.Add(description);

        var enabled = new CheckBox
        {
            Content = "Enable Redundant Playback",
            IsChecked = Pairing.Shared.Enabled,
            Margin = new Thickness(0, 16, 0, 0),
            Foreground = new SolidColorBrush(settings.TextColor),
            FontFamily = RowMetrics.UiFont,
            FontSize = 14,
        };
        // Each handler writes Enabled first and then redraws, so the network panel shows or
        // collapses at once.
        enabled.Checked += (_, _) =>
        {
            Pairing.Shared.Enabled = true;
            Redraw();
        };
        enabled.Unchecked += (_, _) =>
        {
            Pairing.Shared.Enabled = false;
            Redraw();
        };
        stack.Children.Add(enabled);

        network.Children.Add(Divider());
        var heading = MacKit.Caption("VelteVos on this network", settings);
        heading.Foreground = new SolidColorBrush(settings.TextColor);
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, 0, 0, 16);
        network.Children.Add(heading);
        network.Children.Add(peers);
        network.Children.Add(Divider());
        status = MacKit.Prose(string.Empty, settings);
        network.Children.Add(status);
        stack.Children.Add(network);

        var bottom = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 16, 0, 0) };
        DockPanel.SetDock(done, Dock.Right);
        bottom.Children.Add(done);
        stack.Children.Add(bottom);

        Content = SheetChrome.Frame(stack, settings, true);
        Pairing.Shared.PeersChanged += Redraw;
        Pairing.Shared.PropertyChanged += OnPairingChanged;
        Closed += (_, _) =>
        {
            Pairing.Shared.PeersChanged -= Redraw;
            Pairing.Shared.PropertyChanged -= OnPairingChanged;
        };
        // Fills the peer list and the status line before the window first appears.
        Redraw();
    }

    private void OnPairingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        Redraw();

    private Border Divider() => new()
    {
        Height = 1,
        Margin = new Thickness(0, 16, 0, 16),
        Background = new SolidColorBrush(SheetChrome.Hairline(settings)),
    };

    private void Redraw()
    {
        // Plates are docked right in the order they are added, so the first one sits at the far
        // right. "Pair and Sync" therefore lands rightmost, with "Pair" to its left.
        Button Plate(string label, Action onClick)
        {
            var plate = MacKit.SheetButton(label);
            plate.Margin = new Thickness(8, 0, 0, 0);
            plate.Click += (_, _) => onClick();
            DockPanel.SetDock(plate, Dock.Right);
            return plate;
        }

        var pairing = Pairing.Shared;
        network.Visibility = pairing.Enabled ? Visibility.Visible : Visibility.Collapsed;
        peers.Children.Clear();
        // An empty list gets a placeholder line; the loop below then adds nothing.
        if (pairing.Peers.Count == 0)
        {
            peers.Children.Add(MacKit.Prose("Looking for other VelteVos…", settings));
        }
        foreach (var peer in pairing.Peers)
        {
            // Only the first row has no top gap. The placeholder is never present when peers
            // exist, so the first peer row sees zero children.
            var row = new DockPanel
            {
                LastChildFill = false,
                Margin = new Thickness(0, peers.Children.Count == 0 ? 0 : 16, 0, 0),
            };
            // Sits left of its plates; LastChildFill alone would hang it from the right with them.
            var name = new TextBox
            {
                Style = (Style)Application.Current.Resources["SheetProse"],
                Text = peer.Name,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = RowMetrics.UiFont,
                FontSize = 14,
                Foreground = new SolidColorBrush(settings.TextColor),
            };
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(name);
            // Peers are matched by name. The peer named as the paired one gets only Unpair, and
            // every other peer gets both pairing plates.
            if (pairing.PairedName == peer.Name)
            {
                row.Children.Add(Plate("Unpair", pairing.Unpair));
            }
            else
            {
                row.Children.Add(Plate("Pair and Sync", () => pairing.Pair(peer, true)));
                row.Children.Add(Plate("Pair", () => pairing.Pair(peer, false)));
            }
            peers.Children.Add(row);
        }
        // Listen Only takes precedence: while listening, the paired name is not shown, even if one
        // is set.
        status.Text = pairing.IsListening
            ? "Listen Only is on."
            : pairing.PairedName is string named ? "Paired with " + named + "." : "Not paired.";
    }
}
