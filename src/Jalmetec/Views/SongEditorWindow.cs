using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// The note-row Edit Note Row sheet, or a Song's Edit Song sheet.
/// </summary>
public sealed partial class SongEditorWindow : Window
{
    private readonly SongStore _store;
    private readonly AppSettings _settings;
    private readonly Guid _songId;
    private Song _original;
    private readonly LiveScriptInstaller.Staleness _scriptState;

    /// <summary>The sheet's background colour.</summary>
    private Color Ground => SheetChrome.Ground(_settings);

    private readonly StackPanel _root = new();
    private readonly ContentControl _footer = new();
    private readonly TextBox _name;
    private readonly TextBox _tag;
    private readonly TextBox _marker;
    private readonly CheckBox _noPlayback = new();
    private readonly CheckBox _autoplay = new();
    private readonly CheckBox _stopAtEnd = new();
    private readonly Slider _rowSize = new() { Minimum = 0.6, Maximum = 6 };
    private NoteEditorField? _cue;
    private NoteEditorField? _note;
    private NoteEditorField? _rowNote;
    private readonly List<TextBlock> _loopBars = new();
    private StackPanel? _loopWarnings;
    private TextBox? _endBox;
    private ContentControl? _durationHost;
    private bool _durationEditable;

    private Song _draft;                    /* the committed-on-close copy */

    /* Heals the duration readout when the Song's Locators change behind this sheet. */
    private int? _shownLength;
    private bool _shownLengthValid;
    private const double SectionGap = 16;   /* between two of the sheet's sections */
    private const double LoopRowHeight = 34;
    private const double LoopGap = 6;       /* above each Loop warning */
    private const double LoopRowGap = 3;    /* between two Loop rows, so the two rows' boxes are never touching */
    private const double NoteFieldGap = 8;  /* between the two note fields */
    private const double SheetPadding = 20; /* the margin around everything the sheet holds */
    private const double LocatorFieldWidth = 58;  /* a bare Locator box, the Start locator and a Loop bound */
    private const double LocatorCellWidth = 100;  /* the Start and End locator cells, the same width both */
    private const double DurationFieldWidth = 70; /* the Duration's editable and read-only readout, both MM:SS */

    /* Holds the Duration notes under the End Locator row. */
    private ContentControl? _durationNotesHost;

    /* A dustbin outline, in path markup. */
    private const string TrashGlyph =
        "M 0.7,3.2 H 11.3 M 3.8,3.2 V 1.2 H 8.2 V 3.2 M 1.9,3.2 L 2.6,13 H 9.4 L 10.1,3.2 M 4.6,6 V 10.4 M 7.4,6 V 10.4";

    /* Marks the red warning for Loops outside the Song, which leads the warnings. */
    private const string StrayNoteTag = "stray";

    private bool _leaving;
    private readonly bool _created;
    private bool _committed;
    private double _loopsOffset;            /* the Loop list's scroll position, kept across rebuilds */
    private bool _loopsToEnd;               /* set by Add Loop, so a row past five shows immediately */
    private readonly bool _wasEdited;       /* whether the store had unsaved changes when the sheet opened */
    private bool _wired;
    private bool _closed;                   /* after Closed fires, a late preview tick must not run */
    private System.Windows.Threading.DispatcherTimer? _previewTimer;   /* 250 ms after the edit stops */

    /// <param name="created">
    /// True when this sheet created the row it edits:
    /// Cancel removes it instead of restoring the saved version.
    /// </param>
    public SongEditorWindow(SongStore store, AppSettings settings, Guid songId, bool created = false)
    {
        _store = store;
        _settings = settings;
        _songId = songId;
        _created = created;
        // An id the store no longer holds falls back to a blank Song.
        _original = store.IndexOf(songId) is int index ? store.Songs[index] : new Song();
        // A record's `with` copies the Loops reference, not the list. Without a fresh list,
        // editing the draft's Loops would also change _original.
        _draft = _original with { Loops = new List<SongLoop>(_original.Loops) };
        // The script state is read once when the sheet opens. The Control Script note does not
        // change while the sheet stays open.
        _scriptState = LiveScriptInstaller.GetStaleness(LiveLink.Shared.RunningScriptIsCurrent);

        _name = MacKit.TextField(settings);
        _tag = MacKit.TextField(settings, 90);
        _marker = MacKit.SelectOnTab(MacKit.TextField(settings, 70));

        Title = _draft.IsNoteRow ? "Edit Note Row" : "Edit Song";
        SheetChrome.Dress(this, settings, 620, null);  /* sized to content, so the footer sits under everything */
        FontSize = 14;
        foreach (CheckBox toggle in new[] { _autoplay, _stopAtEnd, _noPlayback })
        {
            toggle.FontSize = 14;               /* the toggles read as the rows' controls, not as fine print */
        }

        /* Refreshes the Locator positions the Duration and Loop readouts read. */
        _store.ScanAllLocators();

        /* SheetPadding keeps the sheet's whole content off the edge of the window; the footer holds
           the buttons and the padding on the sides and the bottom. */
        _root.Margin = new Thickness(SheetPadding, SheetPadding, SheetPadding, 0);
        _footer.Margin = new Thickness(SheetPadding, 0, SheetPadding, SheetPadding);

        DockPanel page = new();
        DockPanel.SetDock(_footer, Dock.Bottom);
        page.Children.Add(_footer);
        page.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _root,
        });

        Content = SheetChrome.Frame(page, settings, false);
        Rebuild();

        /* Write-through: edits are previewed as they are made; closing without Done restores
           the saved version, or removes a row this sheet created. */
        _store.PropertyChanged += OnStoreChanged;
        Closed += (_, _) =>
        {
            // This is set first, so a tick already queued finds the sheet closed before the revert
            // below.
            _closed = true;   /* after this, a late tick must not preview again */
            _store.PropertyChanged -= OnStoreChanged;
            // This covers closing from the window itself. Done, Cancel and Delete all reach it
            // too, but only Done sets _committed.
            if (!_committed)
            {
                if (_created) DiscardCreatedRow();
                else Restore();   /* interrupted preview: the saved version, not the draft */
            }
        };
        // This is read before any preview can have touched the store, because the handlers that
        // queue previews are only added below.
        _wasEdited = store.HasUnsavedChanges;
        // These handlers are added only after the first Rebuild. Filling the fields during
        // construction therefore queues no preview, but every later Rebuild that refills a box
        // queues one.
        AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => QueueWriteThrough()), handledEventsToo: true);
        AddHandler(Slider.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>((_, _) => QueueWriteThrough()), handledEventsToo: true);
        // Focus is queued at Input priority instead of set in Loaded itself, so it runs once
        // loading has finished.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            /* Renaming is almost always what an opened sheet is for, so open on it with the caret
               at its end. A note row opens on its note instead. */
            if (_draft.IsNoteRow) _rowNote?.FocusText();   /* FocusText, not _name, which is Songs only */
            else
            {
                _name.Focus();
                _name.CaretIndex = _name.Text.Length;
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Follows Locator renumberings and position changes made while the sheet is open.
    /// </summary>
    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SongStore.LocatorRenumberings):
                // Both copies are renumbered. The draft keeps pointing at the same Locators, and
                // Cancel or Commit compares against the numbering as it is now.
                _original = _store.RenumberedNow(_original);   /* a Live edit is not what Cancel should undo to */
                _draft = _store.RenumberedNow(_draft);
                Rebuild();
                return;
            case nameof(SongStore.MarkerPositions):
                /* Rebuild only when the Song's length reading actually changed. */
                if (_shownLengthValid && _store.SongLengthSeconds(_draft) == _shownLength) return;
                Rebuild();
                return;
        }
    }

    /// <summary>Drops a field's markup bindings before it is rebuilt, so the old instance goes.</summary>
    private static void Detach(FrameworkElement element)
    {
        MacKit.Disconnect(element);
    }

    /* --------------------------------------------------------------------------------------
     * The layout. The persistent controls' handlers are wired on the first pass only.
     * ----------------------------------------------------------------------------------- */

    private void Rebuild()
    {
        // The note fields are replaced on every pass. Any text typed into them must reach _draft
        // first, or it is lost.
        CaptureNotes();   /* a text box down here has not told _draft yet */

        // These controls outlive each pass and are put into the new tree below, so their old
        // bindings are dropped first.
        foreach (FrameworkElement element in new FrameworkElement[] { _name, _tag, _marker, _noPlayback, _autoplay, _stopAtEnd, _rowSize })
        {
            Detach(element);
        }

        _root.Children.Clear();
        _root.Children.Add(SheetChrome.Heading(_draft.IsNoteRow ? "Edit Note Row" : "Edit Song"));


        if (_draft.IsNoteRow) BuildNoteRow();
        else BuildSong();

        _footer.Content = Buttons();
        // From here on, the persistent controls' handlers count as wired.
        _wired = true;
    }

    /* ----- a note row: its one note, and its height ----- */

    private void BuildNoteRow()
    {
        _rowNote = new NoteEditorField("Note", _draft.Note1, _settings, Ground, true) { CommitRequested = Finish };
        _root.Children.Add(Section(_rowNote));

        DockPanel sizeRow = new();
        TextBlock sizeLabel = new()
        {
            Text = "Row Size", FontSize = 13,
            Foreground = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.6), Ground)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        DockPanel.SetDock(sizeLabel, Dock.Left);
        sizeRow.Children.Add(sizeLabel);

        // The value is kept within the slider's own range of 0.6 to 6.
        _rowSize.Value = Math.Clamp(_draft.NoteRowScale, 0.6, 6);
        _rowSize.VerticalAlignment = VerticalAlignment.Center;
        // This runs on the first pass only. The slider survives every Rebuild, so wiring it again
        // would stack another handler each time. The same holds for the other `!_wired` hooks.
        if (!_wired) _rowSize.ValueChanged += (_, _) => _draft.NoteRowScale = _rowSize.Value;
        sizeRow.Children.Add(_rowSize);

        _root.Children.Add(Section(sizeRow));
    }

    /// <summary>
    /// A Start or End locator's field and stepper under its label, in a cell of fixed width.
    /// </summary>
    private FrameworkElement LocatorCell(string title, UIElement field, MacKit.Stepper stepper)
    {
        StackPanel box = new() { Orientation = Orientation.Horizontal };
        box.Children.Add(field);
        box.Children.Add(stepper);

        FrameworkElement result = MacKit.Field(title, box, _settings, ground: Ground);
        // Both cells get the same fixed width, so the Start and End Locator boxes line up one
        // under the other.
        result.Width = LocatorCellWidth;
        result.HorizontalAlignment = HorizontalAlignment.Left;
        return result;
    }

    /// <summary>
    /// Centres a field's number and its watermark hint.
    /// </summary>
    private static Grid Centred(Grid host)
    {
        foreach (object? child in host.Children)
        {
            if (child is TextBox box) box.TextAlignment = TextAlignment.Center;
            else if (child is TextBlock readout)
            {
                readout.HorizontalAlignment = HorizontalAlignment.Center;
                // The inset is cleared, so the hint is centred exactly like the typed number.
                readout.Margin = new Thickness(0);
            }
        }

        return host;
    }

    /* ----- a Song: its name and its locators ----- */

    /// <summary>A Song's sheet: the name, the tag, the duration, the locators, the loops and the notes.</summary>
    private void BuildSong()
    {
        /* The name takes the width the sheet leaves, and the tag and the duration are exactly
           as wide as their values. */
        Grid header = new();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _name.Text = _draft.Name;
        if (!_wired) _name.TextChanged += (_, _) => _draft.Name = _name.Text;
        FrameworkElement nameField = MacKit.Field("Song Name", MacKit.Watermark(_name, "Song Name", _settings, ground: Ground),
            _settings, ground: Ground);
        nameField.Margin = new Thickness(0, 0, SectionGap, 0);
        Grid.SetColumn(nameField, 0);
        header.Children.Add(nameField);

        _tag.Text = _draft.Tag;
        _tag.Width = 90;
        _tag.ToolTip = "A short label shown beside the Song title.";
        if (!_wired) _tag.TextChanged += (_, _) => _draft.Tag = _tag.Text;
        FrameworkElement tagField = MacKit.Field("Tag", MacKit.Watermark(_tag, "", _settings, ground: Ground), _settings,
            ground: Ground);
        tagField.Margin = new Thickness(0, 0, SectionGap, 0);
        Grid.SetColumn(tagField, 1);
        header.Children.Add(tagField);

        _durationHost = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        _durationEditable = false;          /* the first pass decides between the two */
        // force: true is needed because _durationHost is new and empty, so there is no control in
        // place to update.
        RefreshDurationBox(force: true);
        FrameworkElement durationField = MacKit.Field("Duration", _durationHost, _settings, ground: Ground);
        Grid.SetColumn(durationField, 2);
        header.Children.Add(durationField);
        _root.Children.Add(Section(header));

        _marker.Width = LocatorFieldWidth;
        _marker.Text = _draft.Marker.ToString();
        if (!_wired)
        {
            _marker.TextChanged += (_, _) =>
            {
                // Only a positive whole number changes the Start Locator.
                if (int.TryParse(_marker.Text.Trim(), out int number) && number > 0)
                {
                    _draft.Marker = number;
                }   /* an empty or invalid box keeps the last valid locator */
                RefreshDurationNotes();   /* the Duration's unknown note can go now that the start has one */
            };
        }

        MacKit.Stepper stepper = new MacKit.Stepper(_settings).StepsWithArrowKeys(_marker);
        stepper.Stepped += delta =>
        {
            // Stepping keeps the Start Locator within 1 to 999.
            _draft.Marker = Math.Clamp(_draft.Marker + delta, 1, SongStore.LocatorMaximum);
            Rebuild();   /* the box's own TextChanged can't fire: Marker is the same value */
        };

        FrameworkElement cell = LocatorCell("Start Locator", Centred(MacKit.Watermark(_marker, "Locator", _settings, ground: Ground)), stepper);
        cell.ToolTip = "The Locator in Jalmetec Live’s Arrangement the Song starts on.";
        cell.Margin = new Thickness(0, 0, SectionGap, 0);
        _autoplay.Content = "Autoplay";
        _autoplay.IsChecked = _draft.Autoplay;
        // NoPlayback changes always Rebuild, so this enabled state stays in step with it.
        _autoplay.IsEnabled = CanAutoplay;
        _autoplay.ToolTip = "The Song starts automatically once the previous Song stops.";
        _autoplay.VerticalAlignment = VerticalAlignment.Bottom;
        _autoplay.Margin = new Thickness(0, 0, 0, 4);
        if (!_wired) _autoplay.Click += (_, _) => _draft.Autoplay = _autoplay.IsChecked == true;

        StackPanel start = new() { Orientation = Orientation.Horizontal };
        start.Children.Add(cell);
        start.Children.Add(_autoplay);
        _root.Children.Add(Section(start));

        FrameworkElement lengthSection = LengthSection();
        lengthSection.Margin = new Thickness(0, 0, 0, 6);   /* the notes below sit close under the End Locator row */
        _root.Children.Add(lengthSection);
        _root.Children.Add(Section(DurationSlot()));

        _noPlayback.Content = "Performed Without Backing Track";
        _noPlayback.IsChecked = _draft.NoPlayback;
        _noPlayback.ToolTip = "The Song is performed live. Play advances to the next Song instead of starting Jalmetec Live.";
        if (!_wired)
        {
            _noPlayback.Click += (_, _) =>
            {
                _draft.NoPlayback = _noPlayback.IsChecked == true;
                Rebuild();   /* the Loops below appear and disappear with the toggle */
            };
        }
        _root.Children.Add(Section(_noPlayback));

        if (!_draft.NoPlayback)
        {
            _root.Children.Add(Section(LoopsSection()));
        }

        /* Two columns of equal width, so the two notes meet at the midpoint and neither Note
           field being taller than the other moves either off it. */
        Grid notes = new();
        notes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        notes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _cue = new NoteEditorField("Cue", _draft.Note1, _settings, Ground, false)
        {
            Margin = new Thickness(0, 0, NoteFieldGap, 0),
            CommitRequested = Finish,
        };
        _note = new NoteEditorField("Note", _draft.Note2, _settings, Ground, false)
        {
            Margin = new Thickness(NoteFieldGap, 0, 0, 0),
            CommitRequested = Finish,
        };
        Grid.SetColumn(_cue, 0);
        Grid.SetColumn(_note, 1);

        notes.Children.Add(_cue);
        notes.Children.Add(_note);
        _root.Children.Add(Section(notes));
    }

    /// <summary>
    /// The Duration's three notes, in order and each with its visibility:
    /// the unknown-duration hint and the two bar-line handover warnings.
    /// </summary>
    private List<(Func<FrameworkElement> build, bool visible)> DurationNotes()
    {
        return new List<(Func<FrameworkElement>, bool)>
        {
            (() => MacKit.Note("Duration unknown — run Scan to read Locator positions.", _settings, ground: Ground),
                _draft.LengthEndMarker is not null && _store.SongLengthSeconds(_draft) is null),
            (() => MacKit.Note("End Locator isn’t on a bar line. Move the Locator to a bar line in Jalmetec Live for smooth transition.", _settings, ground: Ground),
                _store.HandoverBlockedByBarLine(_draft)),
            (() => MacKit.Note("The next Song’s Locator isn’t on a bar line. Move the Locator to a bar line in Jalmetec Live for smooth transition.", _settings, ground: Ground),
                _store.HandoverBlockedByNextLocator(_draft)),
        };
    }

    private FrameworkElement DurationSlot()
    {
        // The host only holds notes and takes no part in tab order.
        return _durationNotesHost = new ContentControl { Content = DurationSlotContent(), Focusable = false, IsTabStop = false };
    }

    private void RefreshDurationNotes()
    {
        if (_durationNotesHost is not null) _durationNotesHost.Content = DurationSlotContent();
    }

    private FrameworkElement DurationSlotContent()
    {
        /* A Grid holds all three at once; the visible ones sit one under another in a stack inside it. */
        Grid host = new();
        StackPanel stack = new();
        foreach ((Func<FrameworkElement> build, bool visible) in DurationNotes())
        {
            FrameworkElement note = build();
            // Every note is added hidden to the Grid, so the slot always takes the height of the
            // tallest note. Showing or hiding a note therefore never shifts the rows below.
            note.Visibility = Visibility.Hidden;                    /* present, so the tallest is measured */
            host.Children.Add(note);
            // build() is called a second time because one element cannot sit in both the Grid and
            // the stack.
            if (visible) stack.Children.Add(build());
        }

        stack.VerticalAlignment = VerticalAlignment.Center;
        host.Children.Add(stack);
        return host;
    }

    /// <summary>Autoplay is only available to a Song that is played back.</summary>
    private bool CanAutoplay => !_draft.NoPlayback;


    private FrameworkElement LengthSection()
    {
        StackPanel section = new();

        StackPanel row = new() { Orientation = Orientation.Horizontal };

        _endBox = MacKit.SelectOnTab(MacKit.TextField(_settings, LocatorFieldWidth));
        _endBox.Text = _draft.LengthMarker?.ToString() ?? "";
        _endBox.VerticalAlignment = VerticalAlignment.Center;
        // _endBox is a new TextBox on every pass, so its handler is attached every time, unlike
        // the persistent controls.
        _endBox.TextChanged += OnEndMarkerChanged;

        MacKit.Stepper stepper = new MacKit.Stepper(_settings).StepsWithArrowKeys(_endBox);
        stepper.Stepped += delta =>
        {
            /* From nothing, the first click lands where the box's ghost already reads, the Start
               Locator, so ▲ then starts at start + 1, not at the number after it. */
            bool hadEnd = _draft.LengthEndMarker is not null;
            int from = _draft.LengthMarker ?? (_draft.Marker + 1);
            _draft.LengthMarker = Math.Clamp(from + delta, _draft.Marker + 1, SongStore.LocatorMaximum);   /* after the start, or there is no length */
            _endBox.Text = _draft.LengthMarker.ToString() ?? "";
            TickStopOnFirstEnd(hadEnd);
            RefreshDurationBox();
        };

        FrameworkElement cell = LocatorCell("End Locator", Centred(MacKit.Watermark(_endBox, "—", _settings, ground: Ground)), stepper);
        // A Song performed without a backing track has no End Locator to edit.
        cell.IsEnabled = !_draft.NoPlayback;
        cell.ToolTip = "The Locator the Song ends on. Leave it empty — or set it to the Start Locator — to type a duration instead.";
        cell.Margin = new Thickness(0, 0, SectionGap, 0);
        row.Children.Add(cell);

        _stopAtEnd.Content = "Stop at Song End";
        _stopAtEnd.IsChecked = _draft.StopAtEnd;
        _stopAtEnd.IsEnabled = _store.CanStopAtEnd(_draft);
        _stopAtEnd.ToolTip = "Stops playback once the Song’s duration has elapsed.";
        _stopAtEnd.VerticalAlignment = VerticalAlignment.Bottom;
        _stopAtEnd.Margin = new Thickness(0, 0, 0, 4);
        if (!_wired) _stopAtEnd.Click += (_, _) => _draft.StopAtEnd = _stopAtEnd.IsChecked == true;
        row.Children.Add(_stopAtEnd);

        section.Children.Add(row);
        return section;
    }

    /* ----- the Duration readout and the end-of-Song controls ----- */

    /// <summary>
    /// Masks what is typed to m:ss, or h:mm:ss past an hour, as it is typed: up to six digits,
    /// with non-digits and leading zeros dropped.
    /// </summary>
    private static string MaskLength(string raw)
    {
        // Worked examples: "5" gives "0:05"; "0130" drops its leading zero and gives "1:30";
        // "12345" gives "1:23:45". Digits past the sixth are ignored.
        string digits = new(raw.Where(char.IsDigit).SkipWhile(c => c == '0').Take(6).ToArray());
        if (digits.Length == 0) return "";
        // Padding to three digits guarantees two seconds digits and at least one minutes digit.
        string padded = digits.PadLeft(3, '0');
        string seconds = padded[^2..];
        string rest = padded[..^2];
        string minutes = rest.Length > 2 ? rest[^2..] : rest;
        string hours = rest.Length > 2 ? rest[..^2] : "";
        return hours.Length > 0
            ? $"{int.Parse(hours)}:{minutes}:{seconds}"     /* value-printed, so long hours widen rather than clip */
            : $"{int.Parse(minutes)}:{seconds}";
    }

    /// <summary>
    /// Typing in the End Locator box: a positive whole number sets the End Locator and an empty
    /// box clears it; anything else keeps the last valid one, as the Start Locator box does.
    /// </summary>
    private void OnEndMarkerChanged(object sender, TextChangedEventArgs e)
    {
        bool hadEnd = _draft.LengthEndMarker is not null;
        string text = ((TextBox)sender).Text.Trim();
        if (text.Length == 0) _draft.LengthMarker = null;
        else if (int.TryParse(text, out int number) && number > 0) _draft.LengthMarker = number;
        else return;
        TickStopOnFirstEnd(hadEnd);
        RefreshDurationBox();
    }

    /// <summary>A Song that gains an End Locator gets Stop at Song End switched on.</summary>
    private void TickStopOnFirstEnd(bool hadEnd)
    {
        // A step that leaves no End Locator does not tick Stop at Song End.
        if (hadEnd || _draft.LengthEndMarker is null) return;

        _draft.StopAtEnd = true;
        _stopAtEnd.IsChecked = true;
        _stopAtEnd.IsEnabled = _store.CanStopAtEnd(_draft);
    }

    /// <summary>
    /// Keeps the Duration readout in step with the Locator positions, and swaps it between the
    /// editable box and the derived readout as the Song gains or loses an End Locator.
    /// </summary>
    private void RefreshDurationBox(bool force = false)
    {
        RefreshDurationNotes();                /* the Duration notes follow the same data the box does */

        if (_durationHost is null) return;

        bool derived = _draft.LengthEndMarker is not null;
        _shownLength = _store.SongLengthSeconds(_draft);
        _shownLengthValid = true;

        // The control in place (editable box or derived readout) still matches whether the Song
        // has an End Locator. Only the number changes, so the box being typed in keeps its focus.
        if (!force && !derived == _durationEditable)
        {
            /* The one control in place just takes the new number. */
            if (derived && _durationHost.Content is Grid readonlyHost
                && readonlyHost.Children is { Count: > 0 } && readonlyHost.Children[0] is TextBox readonlyBox)
            {
                readonlyBox.Text = _shownLength is int readoutSeconds ? Song.FormatLength(readoutSeconds) : "–:––";
            }

            return;
        }

        _durationEditable = !derived;
        Grid durationHost = new() { HorizontalAlignment = HorizontalAlignment.Left };

        TextBox box = MacKit.TextField(_settings, DurationFieldWidth);
        box.VerticalAlignment = VerticalAlignment.Center;
        durationHost.Children.Add(box);

        if (derived)
        {
            /* Derived from the Locators: read-only and disabled. */
            box.Text = _shownLength is int seconds ? Song.FormatLength(seconds) : "–:––";
            box.IsReadOnly = true;
            box.IsEnabled = false;
            _durationHost.Content = durationHost;
            return;
        }

        MacKit.SelectOnTab(box);
        // Only a Song without an End Locator gets here, so its duration is typed and stored as
        // LengthSeconds.
        box.Text = _draft.LengthSeconds is int fixedLength ? Song.FormatLength(fixedLength) : "";
        box.ToolTip = "MM:SS";

        /* Read as it is typed: MaskLength holds whatever is entered to m:ss at every keystroke. */
        box.TextChanged += (_, _) =>
        {
            string masked = MaskLength(box.Text);
            // Replacing the text raises TextChanged again. That second pass finds the text already
            // masked and stores it. Replacing the text also resets the caret, so it is put back at
            // the end.
            if (masked != box.Text) { box.Text = masked; box.CaretIndex = masked.Length; return; }
            _draft.LengthSeconds = Song.ParseLength(box.Text);
        };

        /* On leaving the box, the text is put back in the canonical form of the stored length. */
        box.LostFocus += (_, _) =>
        {
            // For example, typing "130" shows "1:30" while typing. On leaving, the box shows
            // FormatLength of whatever was stored.
            string canonical = _draft.LengthSeconds is int length ? Song.FormatLength(length) : "";
            if (box.Text != canonical) box.Text = canonical;
        };

        /* An "MM:SS" hint shows while the box is empty. */
        TextBlock watermark = new()
        {
            Text = "MM:SS",
            FontFamily = RowMetrics.UiFont,
            FontSize = box.FontSize,
            Margin = new Thickness(6, 0, 0, 0),   /* the TextBox's own inset, so it lines up with the text */
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        watermark.Foreground = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.35), AppTheme.FieldGround(Ground)));
        watermark.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => watermark.Visibility =
            box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        durationHost.Children.Add(watermark);
        _durationHost.Content = durationHost;
    }

    /* ----- loops, Live only, the section below Autoplay ----- */

    /// <summary>Moves the End Locator past the furthest set Locator-bound Loop, returning whether it moved.</summary>
    private bool MakeRoomForLoops()
    {
        if (_draft.LengthEndMarker is not int end) return false;

        int? required = null;
        foreach (SongLoop item in _draft.Loops)
        {
            if (item.Bounds == LoopBounds.Locator && item.IsSet)
            {
                // Each set Locator-bound Loop needs the End Locator at least one past its own End.
                // For example, with Loops ending at 9 and 12 and the End Locator at 8, the end
                // moves to 13.
                required = Math.Max(required ?? int.MinValue, item.End + 1);
            }
        }

        // The End Locator only ever moves later. A Song already long enough is left alone, and so
        // is one without an End Locator (checked above).
        if (required is not int length || length <= end) return false;

        _draft.LengthMarker = length;
        if (_endBox is not null) _endBox.Text = length.ToString();
        return true;
    }

    /// <summary>A Loop over the two Locators after the Song's start.</summary>
    private SongLoop SeededLoop()
    {
        // For example, with the Start Locator at 4, the seeded Loop runs from 5 to 6.
        return new SongLoop(_draft.Marker + 1, _draft.Marker + 2) with { Bounds = LoopBounds.Locator };
    }

    /// <summary>A new Loop continues after the last Loop, with the same length and Bounds.</summary>
    private SongLoop NextLoop()
    {
        if (_draft.Loops.Count == 0) return SeededLoop();

        SongLoop previous = _draft.Loops[^1];
        if (!previous.IsSet) return SeededLoop();

        // The new Loop starts on the previous Loop's End and keeps its length, at least 1. After
        // 5–7 comes 7–9; after 7–7 comes 7–8.
        int length = Math.Max(previous.End - previous.Start, 1);
        return new SongLoop(previous.End, previous.End + length) with { Bounds = previous.Bounds };
    }

    private FrameworkElement LoopsSection()
    {
        StackPanel stack = new();

        DockPanel header = new() { LastChildFill = false, Margin = new Thickness(0, 0, 0, 3) };
        Button add = new() { Content = "Add Loop", Padding = new Thickness(10, 2, 10, 2) };
        add.Click += (_, _) =>
        {
            _draft = _draft with { Loops = _draft.Loops.Append(NextLoop()).ToList() };
            MakeRoomForLoops();
            _loopsToEnd = true;
            Rebuild();
        };
        DockPanel.SetDock(add, Dock.Left);
        header.Children.Add(add);
        stack.Children.Add(header);

        StackPanel rows = new();
        _loopBars.Clear();
        for (int index = 0; index < _draft.Loops.Count; index++)
        {
            rows.Children.Add(LoopRow(index));
        }

        /* From the sixth Loop the rows scroll inside this fixed height, bars and warnings never move. */
        if (_draft.Loops.Count > 5)
        {
            ScrollViewer list = new()
            {
                Height = 170,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = rows,
            };

            /* A freshly added Loop lands at the end of the list; otherwise the list keeps
               the scroll position it had before the rebuild. */
            bool placed = false;
            // Offsets are recorded only once Loaded has restored the old position. The scroll
            // events raised while the list first lays out at 0 would otherwise overwrite
            // _loopsOffset before it is applied.
            list.ScrollChanged += (_, _) => { if (placed) _loopsOffset = list.VerticalOffset; };
            list.Loaded += (_, _) =>
            {
                // A just-added Loop scrolls the list to its end once. Any other Rebuild restores
                // the offset saved before it.
                list.ScrollToVerticalOffset(_loopsToEnd ? list.ScrollableHeight : _loopsOffset);
                _loopsToEnd = false;
                placed = true;
            };

            /* A WPF scroller eats the wheel once it is scrolled to the end the wheel points at,
               so a full list would trap the sheet's own scroll underneath it. Where the list
               can't move, the wheel is handed on to the sheet. */
            list.PreviewMouseWheel += (_, wheel) =>
            {
                // A positive Delta is the wheel turned up, toward the top of the list.
                bool atTop = list.VerticalOffset <= 0 && wheel.Delta > 0;
                bool atEnd = list.VerticalOffset >= list.ScrollableHeight && wheel.Delta < 0;
                if (!atTop && !atEnd) return;   /* still room in the list: it scrolls */

                // The original event is marked handled so the list ignores it. The copy is raised
                // on the list's parent so it bubbles on to the sheet's ScrollViewer.
                wheel.Handled = true;
                stack.RaiseEvent(new MouseWheelEventArgs(wheel.MouseDevice, wheel.Timestamp, wheel.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                });
            };
            stack.Children.Add(list);
        }
        else
        {
            stack.Children.Add(rows);
        }

        _loopWarnings = new StackPanel();
        stack.Children.Add(_loopWarnings);
        StackPanel warnings = _loopWarnings;

        List<int> stray = new();
        for (int index = 0; index < _draft.Loops.Count; index++)
        {
            if (!_store.LoopFitsSong(_draft.Loops[index], _draft))
            {
                // The numbers are 1-based to match the "Loop n" labels.
                stray.Add(index + 1);
            }
        }

        if (stray.Count > 0)
        {
            FrameworkElement strayWarning = MacKit.Note(
                stray.Count == 1
                    ? $"Loop {stray[0]} is outside the Song and won’t be played."
                    : "Loops " + string.Join(", ", stray) + " are outside the Song and won’t be played.",
                _settings,
                AppTheme.Red(_settings.IsLightBackground));
            strayWarning.Tag = StrayNoteTag;
            strayWarning.Margin = new Thickness(0, LoopGap, 0, 0);
            warnings.Children.Add(strayWarning);
        }

        /* Loops need the current Control Script in Live; an outdated one is flagged here. */
        if (_draft.Loops.Count > 0 && _scriptState != LiveScriptInstaller.Staleness.Fine)
        {
            FrameworkElement scriptNote = MacKit.Note(
                _scriptState == LiveScriptInstaller.Staleness.NeedsInstall
                    ? "The Control Script is out of date. Reinstall in Options ▸ Setup ▸ Connect to Jalmetec Live, then restart Live."
                    : "Jalmetec Live is responding with an older Control Script. Check that VelteVo is the Control Surface selected in Live’s Settings ▸ Link, Tempo & MIDI, then restart Live.",
                _settings,
                AppTheme.Red(_settings.IsLightBackground));
            scriptNote.Margin = new Thickness(0, LoopGap, 0, 0);
            warnings.Children.Add(scriptNote);
        }

        return stack;
    }

    private FrameworkElement LoopRow(int index)
    {
        SongLoop loop = _draft.Loops[index];

        StackPanel row = new() { Orientation = Orientation.Horizontal };

        /* The row sits on its own line with a gap either side; the remove control docks right. */
        DockPanel item = new() { Margin = new Thickness(0, LoopRowGap, 0, LoopRowGap) };
        item.Children.Add(RemoveLoopControl(index));
        item.Children.Add(row);

        row.Children.Add(new TextBlock
        {
            Text = $"Loop {index + 1}",
            Width = 54,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });

        /* A Loop's bounds are either Locators or bars. */
        MacKit.Segmented bounds = new(_settings, new[] { ("locator", "Locators"), ("bar", "Bars") }, ground: Ground);
        bounds.Select(loop.Bounds == LoopBounds.Bar ? "bar" : "locator");
        bounds.Margin = new Thickness(0, 0, 8, 0);
        bounds.Picked += value =>
        {
            SongLoop current = _draft.Loops[index];
            LoopBounds next = value == "bar" ? LoopBounds.Bar : LoopBounds.Locator;
            if (current.Bounds == next) return;

            current.Bounds = next;
            SongLoop seeded = SeededLoop();
            // Bar bounds start empty, because 0 shows as an empty box. Locator bounds restart on
            // the two Locators after the Song's start.
            current.Start = next == LoopBounds.Bar ? 0 : seeded.Start;
            current.End = next == LoopBounds.Bar ? 0 : seeded.End;
            _draft.Loops[index] = current;

            MakeRoomForLoops();
            Rebuild();
        };
        row.Children.Add(bounds);

        row.Children.Add(Inline("Start"));
        row.Children.Add(LoopBound(index, start: true));

        row.Children.Add(Inline("End"));
        row.Children.Add(LoopBound(index, start: false));

        TextBlock bars = new()
        {
            Text = LoopLengthText(loop),
            FontFamily = RowMetrics.DigitFont,
            FontSize = 13,
            Foreground = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.6), Ground)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        _loopBars.Add(bars);
        row.Children.Add(bars);

        return item;
    }

    /// <summary>The remove control at the Loop row's right edge, removing the Loop on a click.</summary>
    private FrameworkElement RemoveLoopControl(int index)
    {
        System.Windows.Shapes.Path mark = Icons.AtSize<System.Windows.Shapes.Path>(Icons.ClearCircle(), 11);
        IconTint.Tint(mark, new SolidColorBrush(AppTheme.WithOpacity(_settings.TextColor, 0.55)));

        Border host = new()
        {
            Padding = new Thickness(4, 3, 4, 3),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Remove Loop.",
            VerticalAlignment = VerticalAlignment.Center,
            Child = mark,
        };
        PressRelease.OnClick(host, (_, _) =>
        {
            // Each row's index is captured when the row is built. It stays valid only because
            // every add, remove and Bounds change is followed by a full Rebuild that renumbers the
            // rows.
            _draft.Loops.RemoveAt(index);
            Rebuild();
        });

        DockPanel.SetDock(host, Dock.Right);
        return host;
    }

    /// <summary>A Loop's length in bars; "–" while it is unknown.</summary>
    private string LoopLengthText(SongLoop loop)
    {
        if (_store.LoopBars(loop) is double bars)
        {
            double rounded = Math.Round(bars, 2);
            // Rounded to two places before the plural test. For example, 1.999 reads "= 2 Bars", 1
            // reads "= 1 Bar" and 0.5 reads "= 0.5 Bars".
            return $"= {rounded:0.##} Bar{(rounded == 1 ? "" : "s")}";
        }
        return "= –";
    }

    private UIElement LoopBound(int index, bool start)
    {
        SongLoop loop = _draft.Loops[index];
        int value = start ? loop.Start : loop.End;

        TextBox box = MacKit.SelectOnTab(MacKit.TextField(_settings, 52));
        box.TextAlignment = TextAlignment.Center;
        // 0 is the unset bound and shows as an empty box.
        box.Text = value == 0 ? "" : value.ToString();
        box.VerticalAlignment = VerticalAlignment.Center;
        box.TextChanged += (_, _) =>
        {
            SongLoop current = _draft.Loops[index];
            // Text that is empty, not a number, zero or negative stores 0, the unset bound.
            int typed = int.TryParse(box.Text.Trim(), out int number) && number > 0 ? number : 0;
            if (start) current.Start = typed;
            else current.End = typed;
            _draft.Loops[index] = current;
            RefreshLoopReadouts();
        };

        /* From nothing, the first click lands on the Loop's seeded start; a plain step just
           refreshes the readouts. */
        MacKit.Stepper stepper = new MacKit.Stepper(_settings).StepsWithArrowKeys(box);
        stepper.Stepped += delta =>
        {
            SongLoop current = _draft.Loops[index];
            int now = start ? current.Start : current.End;
            int stepped;
            // The first click on an empty bound ignores the step's direction. With Locator bounds
            // and the Start Locator at 4, Start lands on 5; End then lands on Start + 1, here 6.
            // With Bar bounds Start lands on 1.
            if (now == 0)
            {
                int seed = current.Bounds == LoopBounds.Bar ? 1 : _draft.Marker + 1;
                /* End's first click stops at start + 1, the same seeded length Add Loop gives. */
                stepped = start ? seed : (current.Start == 0 ? seed : current.Start) + 1;
            }
            else stepped = Math.Min(Math.Max(now + delta, 1), 9999);

            // The assignment raises the box's TextChanged, which stores the value. That is why
            // MakeRoomForLoops below already sees the stepped bound.
            box.Text = stepped.ToString();           /* the TextChanged hook stores and refreshes */
            if (MakeRoomForLoops()) RefreshDurationBox();
            RefreshLoopReadouts();
        };

        StackPanel field = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        field.Children.Add(box);
        field.Children.Add(stepper);

        box.LostFocus += (_, _) =>
        {
            if (MakeRoomForLoops()) RefreshDurationBox();
            RefreshLoopReadouts();
        };

        return field;
    }

    /// <summary>
    /// Redraws the rows' count readouts and warnings after an edit, without rebuilding the
    /// list itself, so the box being edited keeps its focus.
    /// </summary>
    private void RefreshLoopReadouts()
    {
        // Both counts bound the loop, so a readout list and Loop list of different lengths never
        // index past either one.
        for (int index = 0; index < _loopBars.Count && index < _draft.Loops.Count; index++)
        {
            _loopBars[index].Text = LoopLengthText(_draft.Loops[index]);
        }

        if (_loopWarnings is null) return;

        List<int> stray = new();
        for (int index = 0; index < _draft.Loops.Count; index++)
        {
            if (!_store.LoopFitsSong(_draft.Loops[index], _draft))
            {
                stray.Add(index + 1);
            }
        }

        // Only the stray-Loop warning carries StrayNoteTag. Only that one is removed and
        // re-inserted at the front, and the Control Script note stays where it is.
        if (_loopWarnings.Children.Count > 0
            && _loopWarnings.Children[0] is TextBox warning
            && warning.Tag as string == StrayNoteTag)
        {
            _loopWarnings.Children.RemoveAt(0);   /* stray warnings lead, the script note stays under them */
        }
        if (stray.Count == 0) return;

        FrameworkElement strayWarning = MacKit.Note(
            stray.Count == 1
                ? $"Loop {stray[0]} is outside the Song and won’t be played."
                : "Loops " + string.Join(", ", stray) + " are outside the Song and won’t be played.",
            _settings,
            AppTheme.Red(_settings.IsLightBackground));
        strayWarning.Tag = StrayNoteTag;
        strayWarning.Margin = new Thickness(0, LoopGap, 0, 0);
        _loopWarnings.Children.Insert(0, strayWarning);
    }

    private TextBlock Inline(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 13,
            Foreground = new SolidColorBrush(RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.6), Ground)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
    }

    /* ----- shared dress ----- */

    private static FrameworkElement Section(FrameworkElement content)
    {
        // This replaces the content's margin rather than adding to it. Sections that need another
        // margin, such as the length section, set it after this or skip this call.
        content.Margin = new Thickness(0, 0, 0, SectionGap);
        return content;
    }

    /* ----- the sheet's buttons and committing ----- */

    private FrameworkElement Buttons()
    {
        DockPanel bar = new() { LastChildFill = false };

        Button delete = MacKit.SheetButton(_draft.IsNoteRow ? "Delete Note Row" : "Delete Song");
        delete.Padding = new Thickness(12, 2, 12, 2);
        delete.Foreground = new SolidColorBrush(AppTheme.Red(_settings.IsLightBackground));
        delete.Click += (_, _) =>
        {
            // _leaving makes Done, Cancel, Delete and a note field's commit mutually exclusive.
            // Whichever runs first wins, and a second press does nothing.
            if (_leaving) return;
            _leaving = true;
            if (_store.IndexOf(_songId) is int index) _store.Delete([index]);
            Close();
        };
        DockPanel.SetDock(delete, Dock.Left);
        bar.Children.Add(delete);

        Button done = MacKit.SheetButton("Done");
        done.Padding = new Thickness(12, 2, 12, 2);
        done.IsDefault = true;
        done.Click += (_, _) => Finish();
        DockPanel.SetDock(done, Dock.Right);
        bar.Children.Add(done);

        Button cancel = MacKit.SheetButton("Cancel");
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Padding = new Thickness(12, 2, 12, 2);
        cancel.IsCancel = true;
        cancel.Click += (_, _) =>
        {
            if (_leaving) return;
            _leaving = true;
            if (_created) DiscardCreatedRow();    /* nothing committed since this sheet added it */
            else Restore();
            Close();
        };
        DockPanel.SetDock(cancel, Dock.Right);
        bar.Children.Add(cancel);

        return bar;
    }

    private void Finish()
    {
        if (_leaving) return;
        _leaving = true;
        // Close raises Closed, whose handler checks _committed, so the flag must be set before
        // Close.
        _committed = true;   /* the Closed handler must not restore or discard after this */
        Commit();
        Close();
    }

    private void DiscardCreatedRow()
    {
        _store.DiscardAdded(_songId);
    }

    /// <summary>Takes the note fields into the draft and lets go of them; Rebuild makes fresh ones.</summary>
    private void CaptureNotes()
    {
        TakeNotes();
        // Leaving these null means only fields from the current pass are ever read.
        _rowNote = null;            /* Rebuild draws these fresh; the old ones' links go with them */
        _cue = null;
        _note = null;
    }

    /* Commits the draft against the original as renumbered now; a draft equal to it only
       reverts the preview. */
    private void Commit()
    {
        CaptureNotes();
        _previewTimer?.Stop();   /* a preview after this is for nothing: the commit below supersedes it */
        // The comparison and the commit use the saved version under today's Locator numbering.
        // They must not use the numbering from when the sheet opened.
        Song original = _store.RenumberedNow(_original);
        if (_draft.Equals(original))
        {
            _store.RevertPreview(_songId, original, wasEdited: _wasEdited);
        }
        else
        {
            _store.CommitEditedSong(_songId, original, _draft);
        }

        // Locator positions are rescanned for the committed Song, whose Locators may have changed.
        _store.ScanLocatorsFor(_draft);
    }

    private void TakeNotes()
    {
        /* A note row's one note in Cue Note 1; a Song's both. */
        if (_rowNote is not null && _rowNote.Changed) _draft.Note1 = _rowNote.Value;
        // Only one of _rowNote and _cue exists at a time, so Note1 is never written twice.
        if (_cue is not null && _cue.Changed) _draft.Note1 = _cue.Value;
        if (_note is not null && _note.Changed) _draft.Note2 = _note.Value;
    }

    /// <summary>
    /// Previews an edit 250 ms after the typing stops, so not every keystroke re-renders
    /// every cue's notes.
    /// </summary>
    private void QueueWriteThrough()
    {
        // Once the sheet is leaving or closed, no new countdown starts.
        if (_leaving || _closed) return;   /* a tick already queued must not reintroduce an undone preview */
        // The timer is made once and reused. Its tick stops it first, so each burst of edits gives
        // exactly one preview.
        _previewTimer ??= new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(250), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => { _previewTimer.Stop(); WriteThrough(); }, Dispatcher);
        // Stop then Start restarts the 250 ms countdown. Keystrokes at 0, 100 and 200 ms give a
        // single preview at about 450 ms.
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    /// <summary>
    /// Previews the draft's name, tag, notes and row size on top of the saved version.
    /// </summary>
    private void WriteThrough()
    {
        if (_leaving || _closed) return;   /* a preview queued before Done/cancel/close must not run after */
        TakeNotes();
        // The preview starts from the renumbered saved Song and copies over only the name, tag,
        // notes and row size. Locators, Loops and the toggles stay as saved until Done commits
        // them.
        Song preview = _store.RenumberedNow(_original);
        preview.Name = _draft.Name;
        preview.Tag = _draft.Tag;
        preview.Note1 = _draft.Note1;
        preview.Note2 = _draft.Note2;
        preview.NoteRowScale = _draft.NoteRowScale;   /* a note row's height is a Song field its note commits with */
        _store.PreviewSong(_songId, preview);
    }

    /// <summary>Stops any pending preview and reverts to the saved version.</summary>
    private void Restore()
    {
        _previewTimer?.Stop();
        // The saved version is renumbered first, so Locator renumberings made while the sheet was
        // open survive the revert.
        _store.RevertPreview(_songId, _store.RenumberedNow(_original), wasEdited: _wasEdited);
    }
}
