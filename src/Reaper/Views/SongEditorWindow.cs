using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Views;

/// <summary>
/// Edit Song, or Edit Note Row for a note row. A Song starts on one of REAPER's Markers or
/// Regions; a Marker Song ends on an End Marker or runs for a typed duration, a Region Song ends
/// with its Region. Name, Tag and the notes are previewed in the Setlist as they are typed; Done
/// commits everything as one undo step, and Cancel puts the saved Song back (or takes a row this
/// sheet was opened to add out again).
/// </summary>
public sealed class SongEditorWindow : Window
{
    const double SectionGap = 16;
    const double SheetPadding = 20;
    const double NumberWidth = 58;
    const double DurationWidth = 70;
    const int NumberMaximum = 9999;

    readonly SongStore _store;
    readonly AppSettings _settings;
    readonly Guid _songId;
    readonly Song _original;
    readonly bool _addNew;
    readonly bool _wasEdited;
    Song _draft;

    readonly StackPanel _root = new();
    readonly ContentControl _footer = new();
    readonly TextBox _name, _tag;
    NoteEditorField? _cue, _note, _rowNote;
    TextBox? _duration;
    readonly ContentControl _durationHost = new() { Focusable = false, IsTabStop = false };
    CheckBox? _stopAtEnd;
    TextBlock? _startName, _endName;
    StackPanel? _durationNotes, _loopWarnings;
    readonly List<TextBlock> _loopBars = new();
    DispatcherTimer? _previewTimer;
    // Done, Cancel and Delete are one-shot: whichever runs first wins.
    bool _leaving, _committed, _closed;

    Color Ground => SheetChrome.Ground(_settings);

    /// <param name="addNew">The row was added to be edited here: Cancel takes it out again.</param>
    public SongEditorWindow(SongStore store, AppSettings settings, Guid songId, bool addNew = false)
    {
        _store = store;
        _settings = settings;
        _songId = songId;
        _addNew = addNew;
        _original = store.IndexOf(songId) is int index ? store.Songs[index] : new Song();
        // A fresh Loops list, so editing the draft's Loops leaves the original's alone.
        _draft = _original with { Loops = new List<SongLoop>(_original.Loops) };
        _wasEdited = store.HasUnsavedChanges;
        _name = MacKit.TextField(settings);
        _tag = MacKit.TextField(settings, 90);
        _name.Text = _draft.Name;
        _tag.Text = _draft.Tag;
        _name.TextChanged += (_, _) => _draft.Name = _name.Text;
        _tag.TextChanged += (_, _) => _draft.Tag = _tag.Text;
        _tag.ToolTip = "A short label shown beside the Song title.";

        Title = _draft.IsNoteRow ? "Edit Note Row" : "Edit Song";
        SheetChrome.Dress(this, settings, 640, null);
        FontSize = 14;
        // The Marker and Region positions the Duration and Loop readouts read.
        _store.RefreshCatalogue();

        _root.Margin = new Thickness(SheetPadding, SheetPadding, SheetPadding, 0);
        _footer.Margin = new Thickness(SheetPadding, 0, SheetPadding, SheetPadding);
        var page = new DockPanel();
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

        _store.PropertyChanged += OnStoreChanged;
        Closed += (_, _) =>
        {
            _closed = true;
            _store.PropertyChanged -= OnStoreChanged;
            // Closing the window any other way than Done leaves nothing behind.
            if (!_committed)
            {
                if (_addNew) _store.DiscardAdded(_songId);
                else Restore();
            }
        };
        // Hooked after the first build, so filling the fields previews nothing.
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => QueueWriteThrough()), handledEventsToo: true);
        AddHandler(RangeBase.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>((_, _) => QueueWriteThrough()), handledEventsToo: true);
        Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (_draft.IsNoteRow) _rowNote?.FocusText();
            else { _name.Focus(); _name.CaretIndex = _name.Text.Length; }
        }, DispatcherPriority.Input);
    }

    /// <summary>A new catalogue from REAPER moves the readouts, not what is being typed.</summary>
    void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SongStore.MarkerPositions) or nameof(SongStore.RegionPositions)
            or nameof(SongStore.MarkerNames) or nameof(SongStore.RegionNames))
            RefreshReadouts();
    }

    // ---- Layout ------------------------------------------------------

    void Rebuild()
    {
        // The note fields are made fresh on each pass: what was typed goes to the draft first.
        TakeNotes();
        MacKit.Disconnect(_name);
        MacKit.Disconnect(_tag);
        _root.Children.Clear();
        _loopBars.Clear();
        _duration = null;
        _startName = _endName = null;
        _durationNotes = _loopWarnings = null;
        _stopAtEnd = null;
        _root.Children.Add(SheetChrome.Heading(_draft.IsNoteRow ? "Edit Note Row" : "Edit Song"));
        if (_draft.IsNoteRow) BuildNoteRow();
        else BuildSong();
        _footer.Content = Buttons();
        RefreshReadouts();
    }

    void BuildNoteRow()
    {
        _cue = _note = null;
        _rowNote = new NoteEditorField("Note", _draft.Note1, _settings, Ground) { CommitRequested = Finish };
        _root.Children.Add(Section(_rowNote));
        var size = new Slider { Minimum = 0.6, Maximum = 6, Value = Math.Clamp(_draft.NoteRowScale, 0.6, 6) };
        size.ValueChanged += (_, _) => _draft.NoteRowScale = size.Value;
        _root.Children.Add(Section(MacKit.InlineField("Row Size", size, _settings, Ground)));
    }

    void BuildSong()
    {
        _rowNote = null;
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = MacKit.Field("Song Name", MacKit.Watermark(_name, "Song Name", _settings, Ground), _settings, ground: Ground);
        name.Margin = new Thickness(0, 0, SectionGap, 0);
        var tag = MacKit.Field("Tag", _tag, _settings, ground: Ground);
        tag.Margin = new Thickness(0, 0, SectionGap, 0);
        Grid.SetColumn(tag, 1);
        _durationHost.Content = DurationBox();
        var duration = MacKit.Field("Duration", _durationHost, _settings, ground: Ground);
        Grid.SetColumn(duration, 2);
        header.Children.Add(name);
        header.Children.Add(tag);
        header.Children.Add(duration);
        _root.Children.Add(Section(header));

        // Where the Song starts: a Marker, or a Region that also gives its end.
        var kind = new MacKit.Segmented(_settings, new[] { ("marker", "Marker"), ("region", "Region") }, ground: Ground);
        kind.Select(_draft.Kind == SongKind.Region ? "region" : "marker");
        kind.Margin = new Thickness(0, 0, 8, 0);
        kind.ToolTip = "A Marker Song runs from its Marker; a Region Song is the Region, start to end.";
        kind.Picked += value =>
        {
            _draft.Kind = value == "region" ? SongKind.Region : SongKind.Marker;
            Rebuild();
        };
        var start = new StackPanel { Orientation = Orientation.Horizontal };
        start.Children.Add(Caption("Starts on"));
        start.Children.Add(kind);
        start.Children.Add(NumberField(_draft.Marker, 1, n => _draft.Marker = n ?? _draft.Marker, false));
        _startName = Readout();
        start.Children.Add(_startName);
        var autoplay = Toggle("Autoplay", _draft.Autoplay, on => _draft.Autoplay = on,
            "The Song starts automatically once the previous Song stops.");
        autoplay.IsEnabled = !_draft.NoPlayback;
        start.Children.Add(autoplay);
        _root.Children.Add(Section(start));

        var end = new StackPanel { Orientation = Orientation.Horizontal };
        end.Children.Add(Caption("Ends on"));
        if (_draft.Kind == SongKind.Marker)
        {
            var field = NumberField(_draft.LengthMarker, _draft.Marker + 1, n =>
            {
                var hadEnd = _draft.LengthEndMarker is not null;
                _draft.LengthMarker = n;
                // A Song that gains an End Marker stops at it unless told otherwise.
                if (!hadEnd && _draft.LengthEndMarker is not null) _draft.StopAtEnd = true;
                RebuildDuration();
            }, true);
            field.IsEnabled = !_draft.NoPlayback;
            field.ToolTip = "The Marker the Song ends on. Leave it empty to type a duration instead.";
            end.Children.Add(field);
            _endName = Readout();
        }
        else
        {
            _endName = Readout();
            _endName.Margin = new Thickness(0, 0, 12, 0);
        }
        end.Children.Add(_endName);
        _stopAtEnd = Toggle("Stop at Song End", _draft.StopAtEnd, on => _draft.StopAtEnd = on,
            "Stops playback once the Song’s duration has elapsed.");
        end.Children.Add(_stopAtEnd);
        end.Margin = new Thickness(0, 0, 0, 4);
        _root.Children.Add(end);
        _durationNotes = new StackPanel();
        _root.Children.Add(Section(_durationNotes));

        var noPlayback = Toggle("Performed Without Backing Track", _draft.NoPlayback, on =>
        {
            _draft.NoPlayback = on;
            Rebuild();
        }, "The Song is performed live. Play advances to the next Song instead of starting REAPER.");
        _root.Children.Add(Section(noPlayback));
        if (!_draft.NoPlayback) _root.Children.Add(Section(LoopsSection()));

        var notes = new Grid();
        notes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        notes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _cue = new NoteEditorField("Cue", _draft.Note1, _settings, Ground) { Margin = new Thickness(0, 0, 8, 0), CommitRequested = Finish };
        _note = new NoteEditorField("Note", _draft.Note2, _settings, Ground) { Margin = new Thickness(8, 0, 0, 0), CommitRequested = Finish };
        Grid.SetColumn(_note, 1);
        notes.Children.Add(_cue);
        notes.Children.Add(_note);
        _root.Children.Add(Section(notes));
    }

    /// <summary>
    /// The duration: typed for a Marker Song without an End Marker, else read from REAPER's
    /// positions and not editable.
    /// </summary>
    FrameworkElement DurationBox()
    {
        var box = MacKit.TextField(_settings, DurationWidth);
        box.TextAlignment = TextAlignment.Center;
        _duration = box;
        if (Derived) { box.IsReadOnly = true; box.IsEnabled = false; return box; }
        box.Text = _draft.LengthSeconds is int seconds ? Song.FormatLength(seconds) : "";
        box.ToolTip = "M:SS";
        box.TextChanged += (_, _) =>
        {
            _draft.LengthSeconds = Song.ParseLength(box.Text);
            if (_stopAtEnd is not null) _stopAtEnd.IsEnabled = _store.CanStopAtEnd(_draft);
        };
        // On leaving, the box shows what was understood.
        box.LostFocus += (_, _) => box.Text = _draft.LengthSeconds is int s ? Song.FormatLength(s) : "";
        return MacKit.Watermark(box, "M:SS", _settings, Ground);
    }

    bool Derived => _draft.Kind == SongKind.Region || _draft.LengthEndMarker is not null;

    /// <summary>
    /// The duration box changes kind with the End Marker; it is swapped in place, so the End
    /// Marker box being typed in keeps its focus.
    /// </summary>
    void RebuildDuration()
    {
        if (_duration is not null && _duration.IsReadOnly != Derived) _durationHost.Content = DurationBox();
        RefreshReadouts();
    }

    /// <summary>A Marker or Region number with a stepper; an empty box is null where that is allowed.</summary>
    FrameworkElement NumberField(int? value, int seed, Action<int?> set, bool emptyAllowed)
    {
        var box = MacKit.SelectOnTab(MacKit.TextField(_settings, NumberWidth));
        box.TextAlignment = TextAlignment.Center;
        box.Text = value is int v && v > 0 ? v.ToString() : "";
        box.VerticalAlignment = VerticalAlignment.Center;
        box.TextChanged += (_, _) =>
        {
            if (int.TryParse(box.Text.Trim(), out int number) && number > 0) set(Math.Min(number, NumberMaximum));
            else if (emptyAllowed && box.Text.Trim().Length == 0) set(null);
            RefreshReadouts();
        };
        var stepper = new MacKit.Stepper(_settings).StepsWithArrowKeys(box);
        // From an empty box the first step lands on the seed, whichever way it points.
        stepper.Stepped += delta => box.Text = (int.TryParse(box.Text.Trim(), out int now) && now > 0
            ? Math.Clamp(now + delta, 1, NumberMaximum) : seed).ToString();
        var field = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        field.Children.Add(MacKit.Watermark(box, "—", _settings, Ground));
        field.Children.Add(stepper);
        return field;
    }

    // ---- Loops -------------------------------------------------------

    FrameworkElement LoopsSection()
    {
        var stack = new StackPanel();
        var add = MacKit.SheetButton("Add Loop");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 0, 0, 3);
        add.Click += (_, _) => { _draft.Loops.Add(NextLoop()); Rebuild(); };
        stack.Children.Add(add);
        _loopBars.Clear();
        var rows = new StackPanel();
        for (int i = 0; i < _draft.Loops.Count; i++) rows.Children.Add(LoopRow(i));
        // Past five Loops the list scrolls inside a fixed height, so the notes stay in view.
        stack.Children.Add(_draft.Loops.Count > 5
            ? new ScrollViewer { Height = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rows }
            : rows);
        _loopWarnings = new StackPanel();
        stack.Children.Add(_loopWarnings);
        return stack;
    }

    /// <summary>
    /// A new Loop follows the last one with its kind and length; the first spans the two Markers
    /// after the Song's start, or the Song's own Region.
    /// </summary>
    SongLoop NextLoop()
    {
        if (_draft.Loops.Count > 0 && _draft.Loops[^1] is { IsSet: true } last)
            return last.Bounds == LoopBounds.Region
                ? new SongLoop(last.Region + 1)
                : SongLoop.Markers(last.EndMarker, last.EndMarker + Math.Max(1, last.EndMarker - last.StartMarker));
        return _draft.Kind == SongKind.Region
            ? new SongLoop(_draft.Marker)
            : SongLoop.Markers(_draft.Marker + 1, _draft.Marker + 2);
    }

    FrameworkElement LoopRow(int index)
    {
        var loop = _draft.Loops[index];
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var item = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        item.Children.Add(RemoveLoop(index));
        item.Children.Add(row);
        row.Children.Add(new TextBlock { Text = $"Loop {index + 1}", Width = 54, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(_settings.TextColor) });
        var bounds = new MacKit.Segmented(_settings, new[] { ("marker", "Markers"), ("region", "Region") }, ground: Ground);
        bounds.Select(loop.Bounds == LoopBounds.Region ? "region" : "marker");
        bounds.Margin = new Thickness(0, 0, 8, 0);
        bounds.Picked += value =>
        {
            var next = value == "region" ? LoopBounds.Region : LoopBounds.Marker;
            if (_draft.Loops[index].Bounds == next) return;
            _draft.Loops[index] = next == LoopBounds.Region ? new SongLoop(SongLoop.Unset, loop.Id)
                : SongLoop.Markers(_draft.Marker + 1, _draft.Marker + 2, loop.Id);
            Rebuild();
        };
        row.Children.Add(bounds);
        if (loop.Bounds == LoopBounds.Region)
        {
            row.Children.Add(Caption("Region"));
            row.Children.Add(NumberField(loop.Region, _draft.Marker, n => SetLoop(index, l => l with { Region = n ?? SongLoop.Unset }), true));
        }
        else
        {
            row.Children.Add(Caption("Start"));
            row.Children.Add(NumberField(loop.StartMarker, _draft.Marker + 1, n => SetLoop(index, l => l with { StartMarker = n ?? SongLoop.Unset }), true));
            row.Children.Add(Caption("End"));
            row.Children.Add(NumberField(loop.EndMarker, Math.Max(loop.StartMarker, _draft.Marker) + 1, n => SetLoop(index, l => l with { EndMarker = n ?? SongLoop.Unset }), true));
        }
        var bars = Readout();
        _loopBars.Add(bars);
        row.Children.Add(bars);
        return item;
    }

    void SetLoop(int index, Func<SongLoop, SongLoop> edit)
    {
        if (index < _draft.Loops.Count) _draft.Loops[index] = edit(_draft.Loops[index]);
    }

    FrameworkElement RemoveLoop(int index)
    {
        var mark = Icons.AtSize<System.Windows.Shapes.Path>(Icons.ClearCircle(), 11);
        IconTint.Tint(mark, new SolidColorBrush(_settings.TextColor.WithOpacity(0.55)));
        var host = new Border
        {
            Padding = new Thickness(4, 3, 4, 3), Background = Brushes.Transparent, Cursor = Cursors.Hand,
            ToolTip = "Remove Loop.", VerticalAlignment = VerticalAlignment.Center, Child = mark,
        };
        PressRelease.OnClick(host, (_, _) => { _draft.Loops.RemoveAt(index); Rebuild(); });
        DockPanel.SetDock(host, Dock.Right);
        return host;
    }

    // ---- Readouts ----------------------------------------------------

    /// <summary>
    /// The names and positions read from REAPER: the start's and end's names, the duration, the
    /// notes under it, each Loop's length in bars and the Loops that lie outside the Song.
    /// </summary>
    void RefreshReadouts()
    {
        if (_draft.IsNoteRow) return;
        var region = _draft.Kind == SongKind.Region;
        if (_startName is not null) _startName.Text = CueName(region, _draft.Marker);
        if (_endName is not null)
            _endName.Text = region
                ? (_store.RegionSpanSeconds(_draft.Marker) is { } span ? $"the Region’s end, {Song.FormatLength((int)Math.Round(span.End))}" : "the Region’s end")
                : _draft.LengthEndMarker is int end ? CueName(false, end) : "";
        var length = _store.SongLengthSeconds(_draft);
        if (_duration is { IsReadOnly: true }) _duration.Text = length is int seconds ? Song.FormatLength(seconds) : "–:––";
        if (_stopAtEnd is not null)
        {
            _stopAtEnd.IsEnabled = _store.CanStopAtEnd(_draft);
            _stopAtEnd.IsChecked = _draft.StopAtEnd;
        }
        if (_durationNotes is not null)
        {
            _durationNotes.Children.Clear();
            if (Derived && length is null && !_draft.NoPlayback)
                _durationNotes.Children.Add(MacKit.Note(region
                    ? $"Region {_draft.Marker} isn’t in REAPER’s project, so the duration is unknown."
                    : "Duration unknown — REAPER hasn’t reported both Markers. Check the link, or run Scan.", _settings, ground: Ground));
        }
        for (int i = 0; i < _loopBars.Count && i < _draft.Loops.Count; i++)
            _loopBars[i].Text = _store.LoopBars(_draft.Loops[i]) is double bars
                ? $"= {Math.Round(bars, 2):0.##} Bar{(Math.Round(bars, 2) == 1 ? "" : "s")}" : "= –";
        if (_loopWarnings is null) return;
        _loopWarnings.Children.Clear();
        var stray = _draft.Loops.Select((loop, i) => (loop, i)).Where(p => !_store.LoopFitsSong(p.loop, _draft)).Select(p => p.i + 1).ToList();
        if (stray.Count == 0) return;
        var warning = MacKit.Note(stray.Count == 1
            ? $"Loop {stray[0]} is outside the Song and won’t be played."
            : "Loops " + string.Join(", ", stray) + " are outside the Song and won’t be played.",
            _settings, AppTheme.Red(_settings.IsLightBackground), Ground);
        warning.Margin = new Thickness(0, 6, 0, 0);
        _loopWarnings.Children.Add(warning);
    }

    /// <summary>A Marker's or Region's name in REAPER, or that REAPER doesn't have it.</summary>
    string CueName(bool region, int number)
    {
        var names = region ? _store.RegionNames : _store.MarkerNames;
        var known = region ? _store.RegionPositions.ContainsKey(number) : _store.MarkerPositions.ContainsKey(number);
        return names.TryGetValue(number, out var name) && name.Length > 0 ? $"“{name}”"
            : known ? "(unnamed)" : "(not in the project)";
    }

    TextBlock Readout() => new()
    {
        FontFamily = RowMetrics.DigitFont, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 12, 0),
        Foreground = new SolidColorBrush(RowMetrics.Solid(_settings.TextColor.WithOpacity(0.6), Ground)),
    };

    TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        Foreground = new SolidColorBrush(RowMetrics.Solid(_settings.TextColor.WithOpacity(0.6), Ground)),
    };

    CheckBox Toggle(string label, bool on, Action<bool> set, string tip)
    {
        var box = new CheckBox
        {
            Content = label, IsChecked = on, ToolTip = tip, FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(_settings.TextColor), Margin = new Thickness(0, 0, 12, 0),
        };
        box.Click += (_, _) => set(box.IsChecked == true);
        return box;
    }

    static FrameworkElement Section(FrameworkElement content)
    {
        content.Margin = new Thickness(0, 0, 0, SectionGap);
        return content;
    }

    // ---- Buttons and committing --------------------------------------

    FrameworkElement Buttons()
    {
        var bar = new DockPanel { LastChildFill = false };
        var delete = MacKit.SheetButton(_draft.IsNoteRow ? "Delete Note Row" : "Delete Song");
        delete.Foreground = new SolidColorBrush(AppTheme.Red(_settings.IsLightBackground));
        delete.Click += (_, _) =>
        {
            if (_leaving) return;
            _leaving = true;
            _committed = true;
            // A row added for this sheet goes as if it was never added.
            if (_addNew) { _store.DiscardAdded(_songId); Close(); return; }
            // Deleting records its own undo step; the preview is taken back first so that step
            // holds the saved Song.
            Restore();
            if (_store.IndexOf(_songId) is int index) _store.Delete([index]);
            Close();
        };
        DockPanel.SetDock(delete, Dock.Left);
        bar.Children.Add(delete);
        var done = MacKit.SheetButton("Done");
        done.IsDefault = true;
        done.Tag = true; // the sheet style paints the default button's accent from its Tag
        done.Click += (_, _) => Finish();
        DockPanel.SetDock(done, Dock.Right);
        bar.Children.Add(done);
        var cancel = MacKit.SheetButton("Cancel");
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.IsCancel = true;
        // The Closed handler puts the saved Song back, or takes an added row out.
        cancel.Click += (_, _) => { if (!_leaving) { _leaving = true; Close(); } };
        DockPanel.SetDock(cancel, Dock.Right);
        bar.Children.Add(cancel);
        return bar;
    }

    void Finish()
    {
        if (_leaving) return;
        _leaving = true;
        _committed = true;
        TakeNotes();
        _previewTimer?.Stop();
        if (_draft.Equals(_original)) _store.RevertPreview(_songId, _original, wasEdited: _wasEdited);
        else _store.CommitEditedSong(_songId, _original, _draft);
        Close();
    }

    void TakeNotes()
    {
        if (_rowNote is { Changed: true }) _draft.Note1 = _rowNote.Value;
        if (_cue is { Changed: true }) _draft.Note1 = _cue.Value;
        if (_note is { Changed: true }) _draft.Note2 = _note.Value;
    }

    /// <summary>Previews the typed text 250 ms after typing stops, so not every keystroke redraws the Setlist.</summary>
    void QueueWriteThrough()
    {
        if (_leaving || _closed) return;
        _previewTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => { _previewTimer!.Stop(); WriteThrough(); }, Dispatcher);
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    /// <summary>
    /// The saved Song with the draft's name, tag, notes and row size; where it plays stays as
    /// saved until Done.
    /// </summary>
    void WriteThrough()
    {
        if (_leaving || _closed) return;
        TakeNotes();
        var preview = _original;
        preview.Name = _draft.Name;
        preview.Tag = _draft.Tag;
        preview.Note1 = _draft.Note1;
        preview.Note2 = _draft.Note2;
        preview.NoteRowScale = _draft.NoteRowScale;
        _store.PreviewSong(_songId, preview);
    }

    void Restore()
    {
        _previewTimer?.Stop();
        _store.RevertPreview(_songId, _original, wasEdited: _wasEdited);
    }
}
