using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace VelteVo;

/// <summary>
/// The chooser: one part per edition, for picking which DAW the window drives.
///
/// Colours arrive through <see cref="Paint"/>. Shown and dismissed by
/// <see cref="EditionHost"/>.
/// </summary>
public sealed class DawPicker : Grid
{
    // RestOpacity is a part's opacity with nothing under the pointer;
    // FillStrength is the alpha of the fill laid down while it is hovered.
    private const double RestOpacity = 0.45;
    private const double FillStrength = 0.12;

    private static readonly Duration Fade = new(TimeSpan.FromMilliseconds(90));

    private const double PartCorner = 6;
    private const double PartInset = 16;
    private const double PartGap = 3;
    private const double SheetPadding = 8;
    private const double SheetWidth = 300;
    private const double SheetCorner = 10;

    private readonly Border _sheet;
    private readonly List<(Border Part, TextBlock Label)> _parts = [];

    private System.Windows.Media.Color _ink = AppTheme.White(0.93);

    /// <summary>How many pickers are on screen.</summary>
    private static int _shown;
    public static bool AnyShown => _shown > 0;

    /// <summary>Whether Escape may dismiss the picker.</summary>
    public bool CanDismiss { get; set; } = true;

    public event Action<Edition>? Chosen;
    public event Action? Dismissed;

    public DawPicker()
    {
        // A transparent background, unlike a null one, makes the whole grid hit-testable, so
        // clicks around the sheet land on the picker rather than on what is behind it.
        Background = System.Windows.Media.Brushes.Transparent;
        // Focusable so the picker can take keyboard focus and receive the Escape KeyDown.
        Focusable = true;
        // Fires on each flip of visibility, so the counter rises on show and falls on hide. A
        // picker starts hidden, so its first change adds one.
        IsVisibleChanged += (_, _) => _shown += IsVisible ? 1 : -1;

        var stack = new StackPanel();

        _sheet = new Border
        {
            Width = SheetWidth,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Padding = new Thickness(SheetPadding),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(SheetCorner),
            Child = stack,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 4, Direction = 270, Opacity = RestOpacity,
            },
        };
        Children.Add(_sheet);

        var editions = Editions.All;
        for (var i = 0; i < editions.Count; i++)
        {
            var part = Part(editions[i]);
            // A gap below every part but the last, e.g. with two editions only the first gets 3
            // below it.
            part.Margin = new Thickness(0, 0, 0, i < editions.Count - 1 ? PartGap : 0);
            stack.Children.Add(part);
        }

        // Escape is the keyboard way to dismiss.
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // Escape is swallowed even when dismissal is off, so it never reaches what is behind
            // the picker.
            e.Handled = true;
            if (CanDismiss) Dismissed?.Invoke();
        };

        // This runs after the loop above because Paint only touches parts already in _parts.
        Paint(AppTheme.White(0.14), AppTheme.White(0.93), AppTheme.White(0.22));
    }

    /// <summary>
    /// Call on every style sweep while the picker is up, before it is shown.
    /// </summary>
    public void Paint(System.Windows.Media.Color back, System.Windows.Media.Color ink, System.Windows.Media.Color line)
    {
        _ink = ink;
        _sheet.Background = new SolidColorBrush(back);
        _sheet.BorderBrush = new SolidColorBrush(line);

        // Parts rest dimmed, on a clear fill in the ink's colour that Light
        // animates when hovered.
        foreach (var (part, label) in _parts)
        {
            label.Foreground = new SolidColorBrush(ink);
            // A fresh, unfrozen brush each time, so Light can animate it. It is the ink's own
            // colour at alpha 0, so a hover fades only the alpha and never shifts the hue.
            part.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, ink.R, ink.G, ink.B));
            part.Opacity = RestOpacity;
        }
    }

    private Border Part(Edition edition)
    {
        var label = new TextBlock
        {
            Text = Editions.DawName(edition),
            FontFamily = Application.Current?.TryFindResource("UiFont") as System.Windows.Media.FontFamily
                         ?? new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = PartInset,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };

        CapCentre.CentreCaps(label);

        // Label is kept apart from the TextBlock because the automation peer reads its name from
        // it.
        var part = new PickerPart
        {
            Label = Editions.DawName(edition),
            Padding = new Thickness(PartInset),
            CornerRadius = new CornerRadius(PartCorner),
            Background = new SolidColorBrush(Colors.Transparent),
            Opacity = RestOpacity,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = label,
        };

        part.MouseEnter += (_, _) => Light(part, true);
        part.MouseLeave += (_, _) => Light(part, false);
        PressRelease.OnClick(part, (_, e) =>
        {
            // Handled so the click does not bubble up to the picker or the window.
            e.Handled = true;
            Chosen?.Invoke(edition);
        });

        // A UI Automation invoke (a Narrator or keyboard-only user) acts exactly
        // like the click — same Chosen.
        part.Invoked = () => Chosen?.Invoke(edition);

        _parts.Add((part, label));
        return part;
    }

    private void Light(Border part, bool lit)
    {
        // Only a target is given, so the animation starts from the current value; leaving mid-fade
        // reverses smoothly.
        part.BeginAnimation(OpacityProperty,
            new DoubleAnimation(lit ? 1 : RestOpacity, Fade));

        // The fill is this part's own brush, animated rather than swapped, and
        // only when it is not frozen, since a frozen one cannot take an
        // animation. The fill is the current ink at a low alpha.
        if (part.Background is SolidColorBrush { IsFrozen: false } brush)
        {
            // Lit alpha is round(255 × 0.12) = round(30.6) = 31; unlit it is 0.
            var fill = System.Windows.Media.Color.FromArgb(
                (byte)Math.Round(255 * (lit ? FillStrength : 0)), _ink.R, _ink.G, _ink.B);
            brush.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(fill, Fade));
        }
    }

    private sealed class PickerPart : Border
    {
        public string Label { get; init; } = "";
        public Action? Invoked { get; set; }
        protected override AutomationPeer OnCreateAutomationPeer() => new PartPeer(this);
    }

    /// <summary>
    /// One of the picker's parts as Automation wants to meet it: a button by
    /// control type and an invoke by pattern, either of which hands the choice
    /// back without the mouse ever having been involved.
    /// </summary>
    private sealed class PartPeer(PickerPart owner)
        : FrameworkElementAutomationPeer(owner), IInvokeProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        /// <summary>
        /// Reporting the class as "Button" lets screen readers announce the part the way they
        /// announce any button.
        /// </summary>
        protected override string GetClassNameCore() => "Button";
        protected override string GetNameCore() => ((PickerPart)Owner).Label;

        /// <summary>
        /// The peer is its own Invoke provider; other patterns go to the base class.
        /// </summary>
        public override object? GetPattern(PatternInterface pattern)
            => pattern == PatternInterface.Invoke ? this : base.GetPattern(pattern);

        /// <summary>
        /// With no Invoked set, an automation invoke does nothing.
        /// </summary>
        public void Invoke() => ((PickerPart)Owner).Invoked?.Invoke();
    }
}
