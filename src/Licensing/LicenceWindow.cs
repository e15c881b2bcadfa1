/*
 * Shows a borderless licence dialog whose body is cleared and rebuilt by Render from the current
 * state of a LicenseManager. The constructor derives its colours from the chrome flag, hooks
 * Escape, the manager's PropertyChanged event and Closed, and then renders once. Each later
 * property change renders again and puts focus and caret back into the new key box. Button
 * handlers only start the manager's async calls, and the property changes those calls raise drive
 * the next rebuild. The handler on the manager is removed when the window closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelteVo;
using App.Strings;

namespace Licensing;

/// <summary>
/// Apart from the typed key, the window holds no licence state of its own. Everything it shows is
/// read from the manager each time Render runs.
/// </summary>
internal sealed class LicenceWindow : Window
{
    private readonly LicenseManager _licence;
    private readonly Color _ground;
    private readonly Color _text;
    private readonly Color _chromeColour;
    private readonly Color _red;
    /// <summary>
    /// Picks which of two grounds, text colours and reds the window uses. The chrome tuple passed
    /// in supplies only the border colour.
    /// </summary>
    private readonly bool _blackChrome;

    private const double TitleBarHeight = 16.0;
    private const double MinimumPadding = 12.0;

    private readonly StackPanel _body = new();

    /// <summary>
    /// The typed key lives outside the text box so that each rebuild can refill the new box with it
    /// and the placeholder can be shown or hidden from it.
    /// </summary>
    private string _key = StringTable.StringEntry25();

    private const string _verifyingKeyDescription
        = "VelteVo no longer connects to your DAW and no longer plays. " +
          "Your Shows still open, edit, save and export. " +
          "Enter a license key to switch it back on.";

    public LicenceWindow(
        LicenseManager licence,
        (Color ground, Color text, Color chrome, bool blackChrome) chrome)
    {
        _licence = licence;
        _blackChrome = chrome.blackChrome;
        _ground = _blackChrome ? AppTheme.White(0.925) : AppTheme.White(0.196);
        // The text colour is black or white at 0.847 opacity, flattened onto the ground so it
        // becomes an opaque colour.
        _text = AppTheme.Solid(AppTheme.WithOpacity(_blackChrome ? Colors.Black : Colors.White, 0.847), _ground);
        _chromeColour = chrome.chrome;
        _red = AppTheme.Red(_blackChrome);
        Title = StringTable.StringEntry26();
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.Transparent;
        FontFamily = (FontFamily)Application.Current.Resources[StringTable.StringEntry27()];

        // The window itself is transparent, so this rounded border is the visible face.
        // ClipToBounds keeps the body's corners inside the rounding.
        Content = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(_chromeColour),
            Background = new SolidColorBrush(_ground),
            ClipToBounds = true,
            Child = _body
        };
        BodyDrag.Attach(this);
        ScreenFit.Attach(this);

        PreviewKeyDown += OnKeyDown;
        // The matching unsubscribe is in OnWindowClosed, so the manager's event stops reaching a
        // window once it is closed.
        _licence.PropertyChanged += OnLicenceProperyChanged;
        Closed += OnWindowClosed;
        // The first build happens here, before the window is shown, so it opens with content.
        Render();
    }

    /// <summary>
    /// Rebuilds on every manager property change except one: the named property while no response
    /// is stored and a key box exists. That leaves a box the user is typing in untouched. Because
    /// Render replaces the TextBox, focus and caret are read from the old box first and restored on
    /// the new one.
    /// </summary>
    private void OnLicenceProperyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // While a key is being typed and no response is shown, the window is not rebuilt.
        if (e.PropertyName == StringTable.StringEntry28() && _licence.LastResponse is null && _keyBox is { })
        {
            return;
        }
        // Read before Render, because Render swaps a new box into _keyBox.
        var keyFocused = _keyBox is { } && _keyBox.IsKeyboardFocusWithin;
        var caret = _keyBox?.CaretIndex ?? 0;
        Render();
        if (keyFocused && _keyBox is { })
        {
            _keyBox.Focus();
            // The caret is clamped to the new text length. A caret at 12 with 10 characters of
            // text becomes 10.
            _keyBox.CaretIndex = System.Math.Min(caret, _keyBox.Text.Length);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marking the key handled stops Escape from routing any further once the window is
            // closing.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Children are cleared and then added in a fixed order: header, divider, content, action row.
    /// Every call therefore yields a complete body from the current state.
    /// </summary>
    private void Render()
    {
        _body.Children.Clear();
        _body.Margin = new Thickness(0);
        // TitleBarHeight is used as the margin on all four sides of the header.
        var edge = new StackPanel { Margin = new Thickness(TitleBarHeight) };
        edge.Children.Add(new TextBox
        {
            Style = (Style)Application.Current.Resources[StringTable.StringEntry29()],
            Text = StringTable.StringEntry30(),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(_text)
        });
        _body.Children.Add(edge);
        _body.Children.Add(Divider());
        var body = new StackPanel { Margin = new Thickness(TitleBarHeight) };
        StatusText(body);
        // A licensed state shows the key details. Every other state shows the key entry row.
        if (_licence.GetStatus() == LicenseManager.LicenseStatus.Licensed)
        {
            LicensedDetails(body);
        }
        else
        {
            KeyEntryRow(body);
        }
        // The message for the last server response appears in red below the key details or entry
        // row.
        var situation = DescriptionText();
        if (situation is { })
        {
            body.Children.Add(SituationText(situation, _red, 12));
        }
        // The upgrade button appears only for a Standard-tier response and a key that is not
        // blank. The trimmed key is captured at render time for the request URL.
        if (CanRequestUpgrade())
        {
            var key = TrimmedKey();
            if (key is { })
            {
                var upgrade = Button(StringTable.StringEntry31(), false);
                upgrade.HorizontalAlignment = HorizontalAlignment.Left;
                upgrade.Margin = new Thickness(0, 12, 0, 0);
                upgrade.Click += (_, _) => OpenUrl(_licence.BuildRequestUrl(key));
                body.Children.Add(upgrade);
            }
        }
        // The footer note is added for every state except Licensed.
        if (_licence.GetStatus() != LicenseManager.LicenseStatus.Licensed)
        {
            body.Children.Add(FooterNote());
        }
        _body.Children.Add(body);
        _body.Children.Add(ActionRow());
    }

    /// <summary>
    /// Adds a headline for each status, plus an explanation for most of them. NotStarted also gets
    /// the start-trial button. An unknown status adds nothing.
    /// </summary>
    private void StatusText(StackPanel into)
    {
        switch (_licence.GetStatus())
        {
            case LicenseManager.LicenseStatus.NotStarted:
                into.Children.Add(Status(StringTable.StringEntry32()));
                into.Children.Add(SituationText(StringTable.StringEntry33(), _text, 12));
                into.Children.Add(StartTrialButton());
                return;
            case LicenseManager.LicenseStatus.Trial:
                // A missing day count becomes 0. Exactly 1 uses the singular entry. Any other
                // count is placed between two entries, so 3 gives entry 34, then "3", then entry
                // 35.
                var days = _licence.GetDaysLeft().GetValueOrDefault();
                var text = days != 1
                    ? $"{StringTable.StringEntry34()}{days}{StringTable.StringEntry35()}"
                    : StringTable.StringEntry36();
                into.Children.Add(Status(text));
                return;
            case LicenseManager.LicenseStatus.TrialExpired:
                into.Children.Add(Status(StringTable.StringEntry37()));
                into.Children.Add(SituationText(StringTable.StringEntry38(), _text, 12));
                return;
            case LicenseManager.LicenseStatus.TrialEndedOnServer:
                into.Children.Add(Status(StringTable.StringEntry39()));
                into.Children.Add(SituationText(StringTable.StringEntry38(), _text, 12));
                return;
            case LicenseManager.LicenseStatus.Licensed:
                // In the licensed state the headline is the machine's host name, not a status
                // phrase.
                into.Children.Add(Status(MachineInfo.HostName()));
                return;
            case LicenseManager.LicenseStatus.LicenseLapsed:
                into.Children.Add(Status(StringTable.StringEntry40()));
                into.Children.Add(SituationText(StringTable.StringEntry41(), _text, 12));
                return;
            case LicenseManager.LicenseStatus.Revoked:
                into.Children.Add(Status(StringTable.StringEntry40()));
                into.Children.Add(SituationText(StringTable.StringEntry38(), _text, 12));
                return;
            default:
                return;
        }
    }

    private Button StartTrialButton()
    {
        var button = Button(StringTable.StringEntry42(), false);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 12, 0, 0);
        // The button is disabled while the manager is loading. A change in loading raises a
        // property change, which rebuilds the button with the new state.
        button.IsEnabled = !_licence.IsLoading();
        button.Click += OnStartTrialClick;
        return button;
    }

    private void LicensedDetails(StackPanel into)
    {
        var key = _licence.LicenseKey;
        // The key line is skipped when the manager holds no key.
        if (key is { })
        {
            into.Children.Add(SituationText(key, _text, 12));
        }
        // The usage line shows only when a limit above zero is set. For example, 2 used of 3 reads
        // entry 43, "2", entry 44, "3", entry 45.
        if (_licence.GetActivationLimit() > 0)
        {
            into.Children.Add(SituationText(
                $"{StringTable.StringEntry43()}{_licence.GetActivationsUsed()}{StringTable.StringEntry44()}{_licence.GetActivationLimit()}{StringTable.StringEntry45()}",
                _text,
                12));
        }
        into.Children.Add(SituationText(StringTable.StringEntry46(), Fill(_text), 12));
    }

    /// <summary>
    /// KeyEntryRow sets these on each render that builds the key row. OnLicenceProperyChanged and
    /// the TextChanged handler read them.
    /// </summary>
    private TextBox? _keyBox;
    private Button? _validateButton;

    private void KeyEntryRow(StackPanel into)
    {
        // The box column is star-sized and the button column is auto-sized, so the box takes
        // whatever width the button leaves.
        var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var keyStack = new Grid();
        var keyBox = new TextBox
        {
            Text = _key,
            FontFamily = FontFamily,
            FontSize = 13,
            Foreground = new SolidColorBrush(_text),
            CaretBrush = new SolidColorBrush(_text),
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = !_licence.IsLoading()
        };
        // The placeholder sits in the same grid cell on top of the box. With hit-testing off,
        // clicks pass through to the box.
        var placeholder = new TextBlock
        {
            Text = StringTable.StringEntry47(),
            Foreground = new SolidColorBrush(Fill(_text, AppTheme.FieldGround(_ground))),
            FontSize = 13,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Visibility = string.IsNullOrEmpty(_key) ? Visibility.Visible : Visibility.Collapsed
        };
        // Keeps _key, the placeholder and the button's enabled state in step while typing, without
        // a full rebuild.
        keyBox.TextChanged += (_, _) =>
        {
            _key = keyBox.Text;
            placeholder.Visibility = string.IsNullOrEmpty(_key) ? Visibility.Visible : Visibility.Collapsed;
            if (_validateButton is { })
            {
                _validateButton.IsEnabled = !_licence.IsLoading() && !string.IsNullOrWhiteSpace(_key);
            }
            // A response shown for an earlier key no longer applies once the key changes.
            if (_licence.LastResponse is { })
            {
                _licence.ClearResponse();
            }
        };
        // Enter in the box commits the key, like the button beside it.
        keyBox.PreviewKeyDown += (_, key) =>
        {
            // With a blank key, Enter is left unhandled and keeps routing. Otherwise it is
            // consumed here.
            if (key.Key != Key.Enter || string.IsNullOrWhiteSpace(_key))
            {
                return;
            }
            key.Handled = true;
            // This mirrors the commit button, which is disabled while loading.
            if (!_licence.IsLoading())
            {
                BeginValidation();
            }
        };
        keyStack.Children.Add(keyBox);
        keyStack.Children.Add(placeholder);
        _keyBox = keyBox;
        keyBox.Loaded += (_, _) =>
        {
            // Focus moves to the box only when nothing inside the window holds keyboard focus, or
            // when only the window itself does. An element the user has already focused keeps its
            // focus.
            if (!IsKeyboardFocusWithin || Keyboard.FocusedElement is null or Window)
            {
                keyBox.Focus();
            }
        };
        var commit = Button(StringTable.StringEntry48(), false);
        commit.Margin = new Thickness(8, 0, 0, 0);
        commit.IsEnabled = !_licence.IsLoading() && !string.IsNullOrWhiteSpace(_key);
        commit.Click += (_, _) => BeginValidation();
        _validateButton = commit;
        Grid.SetColumn(keyStack, 0);
        Grid.SetColumn(commit, 1);
        row.Children.Add(keyStack);
        row.Children.Add(commit);
        into.Children.Add(row);
    }

    /// <summary>
    /// The outcome returns through the manager's property changes, not a return value. The key is
    /// passed untrimmed, exactly as typed.
    /// </summary>
    private async void BeginValidation()
    {
        await _licence.ActivateKeyAsync(_key);
    }

    private UIElement FooterNote()
    {
        return SituationText(StringTable.StringEntry49(), Fill(_text), 12);
    }

    /// <summary>
    /// The row has three columns: a status-dependent button on the left, a busy note in the
    /// stretching middle while loading, and Close on the right.
    /// </summary>
    private UIElement ActionRow()
    {
        var row = new Grid { Margin = new Thickness(16, 0, 16, 16) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        UIElement left;
        if (_licence.GetStatus() == LicenseManager.LicenseStatus.Licensed)
        {
            var deactivate = Button(StringTable.StringEntry50(), false);
            // Deactivation needs a stored install id and no call in progress.
            deactivate.IsEnabled = !_licence.IsLoading() && _licence.HasInstallId();
            deactivate.Click += OnDeactivateClick;
            left = deactivate;
        }
        else
        {
            var help = Button(StringTable.StringEntry51(), false);
            help.Click += (_, _) => OpenUrl(StringTable.StringEntry123());
            left = help;
        }
        Grid.SetColumn(left, 0);
        row.Children.Add(left);
        if (_licence.IsLoading())
        {
            var busy = new TextBlock
            {
                Text = StringTable.StringEntry52(),
                Foreground = new SolidColorBrush(Fill(_text)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(busy, 1);
            row.Children.Add(busy);
        }
        // Close is the default button, so Enter activates it unless a focused control handles
        // Enter first.
        var close = Button(StringTable.StringEntry53(), true);
        close.Click += OnExitClick;
        Grid.SetColumn(close, 2);
        row.Children.Add(close);
        return row;
    }

    /// <summary>
    /// Opens a modal window owned by this one, styled the same way, and returns true only if
    /// Deactivate was clicked. No, Escape (through IsCancel), closing the window, or Space pressed
    /// while focus is not on a button all leave the result false.
    /// </summary>
    private bool ConfirmDeactivation()
    {
        var question = new Window
        {
            Owner = this,
            Title = StringTable.StringEntry26(),
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.Transparent,
            FontFamily = FontFamily
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        question.Content = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(_chromeColour),
            Background = new SolidColorBrush(_ground),
            ClipToBounds = true,
            Child = panel
        };
        panel.Children.Add(new TextBox
        {
            Style = (Style)Application.Current.Resources[StringTable.StringEntry29()],
            Text = StringTable.StringEntry54(),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(_text),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });
        panel.Children.Add(SituationText(StringTable.StringEntry55(), _text, 0));
        var confirmed = false;
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        var no = Button(StringTable.StringEntry56(), true);
        no.IsCancel = true;
        no.Click += (_, _) => question.Close();
        var yes = Button(StringTable.StringEntry50(), false);
        yes.Foreground = new SolidColorBrush(_red);
        yes.Margin = new Thickness(8, 0, 0, 0);
        // The enabled state reflects loading at the moment the dialog opens. Nothing rebuilds this
        // dialog while it is open.
        yes.IsEnabled = !_licence.IsLoading();
        yes.Click += (_, _) =>
        {
            confirmed = true;
            question.Close();
        };
        buttons.Children.Add(no);
        buttons.Children.Add(yes);
        panel.Children.Add(buttons);
        question.PreviewKeyDown += (_, key) =>
        {
            if (key.Key != Key.Space)
            {
                return;
            }
            // When a button has focus, Space is left for that button to act on, so Space on
            // Deactivate still confirms.
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)
            {
                return;
            }
            question.Close();
            key.Handled = true;
        };
        BodyDrag.Attach(question);
        ScreenFit.Attach(question);
        // ShowDialog blocks until the question closes, so confirmed holds its final value by the
        // next line.
        question.ShowDialog();
        return confirmed;
    }

    private bool CanRequestUpgrade()
    {
        // True only when the last response is a ValueCase whose plan tier is Standard. Any other
        // response or tier gives false.
        return _licence.LastResponse is LicenseClient.LicenseResult.ValueCase choice
            && choice.Choice.Kind == LicenseClient.PlanTier.Standard;
    }

    private string? TrimmedKey()
    {
        // Whitespace-only input yields null, so " AB " becomes "AB" and "   " becomes null.
        var key = _key.Trim();
        if (key.Length <= 0)
        {
            return null;
        }
        return key;
    }

    private string? DescriptionText()
    {
        var response = _licence.LastResponse;
        // No message is shown when there is no response or when the response is an ObjectCase.
        if (response is null || response is LicenseClient.LicenseResult.ObjectCase)
        {
            return null;
        }
        if (response is LicenseClient.LicenseResult.FailedResult)
        {
            return StringTable.StringEntry57();
        }
        if (response is LicenseClient.LicenseResult.ValueCase choice)
        {
            // Each known tier maps to its own entry. Any other tier falls back to one shared
            // entry.
            return choice.Choice.Kind switch
            {
                LicenseClient.PlanTier.Personal => StringTable.StringEntry58(),
                LicenseClient.PlanTier.Standard => StringTable.StringEntry59(),
                LicenseClient.PlanTier.Professional => StringTable.StringEntry60(),
                _ => StringTable.StringEntry61()
            };
        }
        return null;
    }

    private TextBlock Status(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(_text),
            TextWrapping = TextWrapping.Wrap
        };
    }

    // A borderless, read-only TextBox so the text can be selected and copied.
    private TextBox SituationText(string text, Color colour, double gap)
    {
        // The gap sets only the top margin. The confirmation dialog passes 0 because its title
        // already supplies the spacing.
        return new TextBox
        {
            Text = text,
            FontFamily = FontFamily,
            FontSize = 13,
            Foreground = new SolidColorBrush(colour),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0, gap, 0, 0),
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            IsTabStop = false,
            TextWrapping = TextWrapping.Wrap,
            Cursor = System.Windows.Input.Cursors.IBeam
        };
    }

    private Button Button(string content, bool doesDefault)
    {
        // With doesDefault true, the button becomes IsDefault, so Enter activates it.
        return new Button
        {
            Content = content,
            MinWidth = 78,
            Height = 24,
            IsDefault = doesDefault,
            FontFamily = FontFamily,
            FontSize = 13,
            Style = (Style)Application.Current.Resources[StringTable.StringEntry62()]
        };
    }

    private Border Divider()
    {
        // A one-pixel line in the border colour that stretches across the panel between header and
        // content.
        return new Border
        {
            Height = 1,
            Background = new SolidColorBrush(_chromeColour)
        };
    }

    // The colour at 60 % opacity, flattened onto the given ground or the window's own.
    private Color Fill(Color colour, Color? ground = null)
    {
        // The placeholder passes the field's ground because it sits on the text box, not on the
        // window.
        return AppTheme.Solid(AppTheme.WithOpacity(colour, 0.6), ground ?? _ground);
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Nothing to open it with — the window stays as it is.
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Detached here so the manager's later changes no longer reach this window.
        _licence.PropertyChanged -= OnLicenceProperyChanged;
    }

    private async void OnStartTrialClick(object? sender, RoutedEventArgs e)
    {
        // Trial start reports back only through the manager's property changes, which rebuild the
        // window.
        await _licence.SyncTrialAsync();
    }

    private async void OnDeactivateClick(object? sender, RoutedEventArgs e)
    {
        if (ConfirmDeactivation())
        {
            // VerifyStoredLicenseAsync runs only after the user confirms in the modal question.
            // Cancelling leaves the manager untouched.
            await _licence.VerifyStoredLicenseAsync();
        }
    }

    private void OnExitClick(object? sender, RoutedEventArgs e)
    {
        // Closing raises Closed, which detaches the manager handler.
        Close();
    }
}
