using System.IO;
using System.Text;
using PdfSharp.Pdf.IO;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Tests;

public class JalmetecShowFileTests
{
    /// <summary>A Show stamped as SongStore.MakeShowFile stamps it.</summary>
    private static ShowFile SavedShow()
    {
        // Every optional song field gets a value that is not its default, so the Songs comparison
        // below fails if Write or Read drops any of them.
        var song = new Song("Opener", 1) { LengthMarker = 3, StopAtEnd = true, Tag = "A", Note1 = Encoding.UTF8.GetBytes("{\\rtf1 cue}") };
        song.Loops.Add(new SongLoop(2, 3, LoopBounds.Locator));
        var note = new Song("Talk to the crowd", 1) { IsNoteRow = true, NoteRowScale = 1.5 };
        return new ShowFile
        {
            Daw = "jalmetec", Format = "veltevo.show", FormatVersion = 12, MinimumReader = 1,
            Songs = [song, note, new Song("Closer", 4) { Autoplay = true, LengthSeconds = 200 }],
            Appearance = new AppearanceSnapshot { RowScale = 1.6, Background = "light", NotesColor = "teal" },
            MarkerPositions = new() { [1] = 0, [3] = 900 },
            MarkerBeats = new() { [1] = 0, [2] = 16, [3] = 64, [4] = 64 },
            MarkerNames = new() { [1] = "Opener", [4] = "Closer" },
            SectionNames = new() { [2] = "Chorus" },
            SectionColors = new() { [2] = "red" },
            Lyrics = new() { [SongStore.LyricsKey(song.Id, 2)] = new SectionLyrics(Encoding.UTF8.GetBytes("{\\rtf1 la}"), "left", 1.2) },
            SetlistSubtitle = "Friday",
            Queuing = true,
        };
    }

    [Fact]
    public void AShowWrittenAndReadBackKeepsItsContent()
    {
        var saved = SavedShow();
        var read = ShowJson.Read<ShowFile>(ShowJson.Write(saved))!;

        Assert.Equal(ShowFile.Readability.Fine, read.Reads);
        Assert.False(read.IsLegacy);
        Assert.Equal(ShowFile.DawIdentifier, read.Daw);
        // Compares the two song lists element by element, which depends on Song's own equality.
        Assert.Equal(saved.Songs, read.Songs);
        Assert.Equal(LoopBounds.Locator, read.Songs[0].Loops[0].Bounds);
        Assert.Equal(saved.MarkerPositions, read.MarkerPositions);
        Assert.Equal(saved.MarkerBeats, read.MarkerBeats);
        Assert.Equal(saved.MarkerNames, read.MarkerNames);
        Assert.Equal(saved.SectionNames, read.SectionNames);
        Assert.Equal(saved.SectionColors, read.SectionColors);
        // Lyrics go through SectionLyrics.Same rather than Assert.Equal, since each entry carries
        // RTF bytes.
        Assert.True(SectionLyrics.Same(saved.Lyrics!, read.Lyrics!));
        Assert.Equal(1.6, read.Appearance!.RowScale);
        Assert.Equal("light", read.Appearance.Background);
        Assert.Equal("teal", read.Appearance.NotesColor);
        Assert.Equal("Friday", read.SetlistSubtitle);
        Assert.True(read.Queuing);
    }

    [Fact]
    public void ReadsTellsAnotherDawsShowAndNewerFormatsApart()
    {
        static ShowFile Read(string json) => ShowJson.Read<ShowFile>(Encoding.UTF8.GetBytes(json))!;

        // A show from another DAW in the current format still reads Fine; only the name differs,
        // and DawName turns "reaper" into "REAPER".
        var reaper = Read("""{"daw":"reaper","format":"veltevo.show","formatVersion":12,"songs":[]}""");
        Assert.Equal(ShowFile.Readability.Fine, reaper.Reads);
        Assert.NotEqual(ShowFile.DawIdentifier, reaper.Daw);
        Assert.Equal("REAPER", ShowFile.DawName(reaper.Daw));

        // Format 14 with minimumReader 5 is newer than this reader but still within its reach, so
        // it is Incomplete. With minimumReader 13 it is Unreadable, so this reader's own level
        // lies below 13.
        Assert.Equal(ShowFile.Readability.Incomplete,
            Read("""{"daw":"jalmetec","format":"veltevo.show","formatVersion":14,"minimumReader":5,"songs":[]}""").Reads);
        Assert.Equal(ShowFile.Readability.Unreadable,
            Read("""{"daw":"jalmetec","format":"veltevo.show","formatVersion":14,"minimumReader":13,"songs":[]}""").Reads);
        // A file with no "format" at all counts as legacy; one naming a foreign format does not.
        Assert.True(Read("""{"daw":"jalmetec","songs":[]}""").IsLegacy);
        Assert.False(Read("""{"daw":"jalmetec","format":"xdaw.show","songs":[]}""").IsLegacy);
    }

    [Fact]
    public void OldSongFieldsUpgradeOnRead()
    {
        // The first song's lengthMode "none" clears its length marker and StopAtEnd. The second
        // song's "manual" keeps a duration from lengthSeconds but drops the marker, and its
        // unparseable id gets a fresh, non-empty Guid.
        var songs = ShowJson.Read<List<Song>>(Encoding.UTF8.GetBytes(
            """[{"name":"Old","marker":2,"lengthMode":"none","lengthMarker":5,"stopAtEnd":true},{"id":"not a guid","lengthMode":"manual","lengthMarker":5,"lengthSeconds":90}]"""))!;

        Assert.Null(songs[0].LengthMarker);
        Assert.False(songs[0].StopAtEnd);
        Assert.False(songs[0].HasDuration);
        Assert.Null(songs[1].LengthMarker);
        Assert.True(songs[1].HasDuration);
        Assert.NotEqual(Guid.Empty, songs[1].Id);
    }
}

public class LocatorReconcilerTests
{
    /// <summary>
    /// Tests count locators from 1; the cue's first argument takes the same number less one.
    /// </summary>
    private static LiveCuePoint Cue(int number, double beats, string name = "") => new(number - 1, beats, name);

    /// <summary>
    /// What was read before the change: locator number to beat, and locator number to name.
    /// </summary>
    private static readonly Dictionary<int, double> Beats = new() { [1] = 0, [2] = 64, [3] = 128, [4] = 192 };
    private static readonly Dictionary<int, string> Names = new() { [1] = "Intro", [2] = "Song B", [3] = "Song C", [4] = "END" };

    private static List<LocatorReconciler.SongRef> Refs() =>
    [
        new("Intro", 1, false, [2]),
        new("a note", 0, true, []),
        new("Song B", 2, false, [3]),
        new("Song C", 3, false, [4]),
    ];

    [Fact]
    public void AnInsertedLocatorRenumbersTheSongsAfterItAndComesInAsNew()
    {
        // "Bridge" is inserted at beat 32, between the old locators 1 and 2, and every later
        // locator moves up by one.
        var locators = new[] { Cue(1, 0, "Intro"), Cue(2, 32, "Bridge"), Cue(3, 64, "Song B"), Cue(4, 128, "Song C"), Cue(5, 192, "END") };

        var plan = LocatorReconciler.BuildPlan(Refs(), locators, Beats, Names);

        Assert.Equal(new Dictionary<int, int> { [2] = 3, [3] = 4, [4] = 5 }, plan.LocatorRenumbering);
        Assert.Empty(plan.Orphaned);
        // Read as (IsNew, Marker, Index). The new Bridge gets Index -1 because no song refers to
        // it. The note row keeps marker 0 and index 1, and Song B and Song C move to markers 3 and
        // 4.
        Assert.Equal(
            new[] { (false, 1, 0), (true, 2, -1), (false, 0, 1), (false, 3, 2), (false, 4, 3) },
            plan.Entries.Select(e => (e.IsNew, e.Marker, e.Index)));
        // Every old beat (0, 64, 128, 192) is still present, so the set is recognised, and
        // Renumbering alone reaches the same map as the plan.
        Assert.True(LocatorReconciler.RecognisesSet(Beats, locators));
        Assert.Equal(plan.LocatorRenumbering, LocatorReconciler.Renumbering(Beats, locators));
    }

    [Fact]
    public void ARemovedLocatorOrphansItsSongAndIsNoRenumbering()
    {
        // Song B's locator at beat 64 is gone.
        var locators = new[] { Cue(1, 0, "Intro"), Cue(2, 128, "Song C"), Cue(3, 192, "END") };

        var plan = LocatorReconciler.BuildPlan(Refs(), locators, Beats, Names);

        Assert.Equal(new[] { 2 }, plan.Orphaned);
        Assert.Equal(new Dictionary<int, int> { [3] = 2, [4] = 3 }, plan.LocatorRenumbering);
        // The orphaned Song B keeps its old number 2, which Song C also takes after the shift from
        // 3 to 2.
        Assert.Equal(new[] { 1, 0, 2, 2 }, plan.Entries.Select(e => e.Marker));
        Assert.DoesNotContain(plan.Entries, e => e.IsNew);
        // Live's own change notice leaves a removal to the Scan, which reports the orphan.
        Assert.False(LocatorReconciler.RecognisesSet(Beats, locators));
        // Once the set is not recognised, Renumbering returns nothing.
        Assert.Empty(LocatorReconciler.Renumbering(Beats, locators));
    }

    [Fact]
    public void AMovedLocatorIsFollowedByItsNameAndUnknownNumbersStay()
    {
        // Song B's locator moved from 64 to 96; Song C's locator was never read.
        var beats = new Dictionary<int, double> { [1] = 0, [2] = 64, [4] = 192 };
        var names = new Dictionary<int, string> { [1] = "Intro", [2] = "Song B", [4] = "END" };
        var locators = new[] { Cue(1, 0, "Intro"), Cue(2, 96, "Song B"), Cue(3, 128, "Song C"), Cue(4, 192, "END") };

        var plan = LocatorReconciler.BuildPlan(Refs(), locators, beats, names);

        Assert.Empty(plan.Orphaned);
        Assert.Empty(plan.LocatorRenumbering);
        // Song B's name is still found at locator 2, so it keeps marker 2. Song C keeps marker 3
        // because locator 3 was never in the read beats.
        Assert.Equal(new[] { 1, 0, 2, 3 }, plan.Entries.Select(e => e.Marker));
        Assert.False(LocatorReconciler.RecognisesSet(beats, locators));
    }

    [Fact]
    public void NothingReadBeforeRecognisesNothing()
    {
        Assert.False(LocatorReconciler.RecognisesSet(new Dictionary<int, double>(), [Cue(1, 0)]));
        Assert.Empty(LocatorReconciler.Renumbering(new Dictionary<int, double>(), [Cue(1, 0)]));
    }
}

/// <summary>
/// Tests in the same xUnit collection run one after another, so they do not share the scratch
/// folder at the same time.
/// </summary>
[Collection("support folder")]
public class JalmetecRecoveryTests
{
    [Fact]
    public void TheRecoveryCopyIsTakenBackOnceAtLaunch()
    {
        // The value is discarded; only evaluating Scratch.Support matters here.
        _ = Scratch.Support;
        var show = new ShowFile { Daw = "jalmetec", Format = "veltevo.show", Songs = [new Song("Unsaved", 7)] };
        ShowRecovery.WriteNow(new ShowRecovery.Envelope { Origin = null, SavedAt = DateTime.UtcNow, Show = show });

        var taken = ShowRecovery.TakeAtLaunch();

        Assert.NotNull(taken);
        // With no Origin, the recovered show is named "Untitled".
        Assert.Equal("Untitled", ShowRecovery.DisplayName(taken!));
        Assert.Equal(show.Songs, taken!.Show!.Songs);
        // A second take at launch finds nothing: the recovery copy is handed back only once.
        Assert.Null(ShowRecovery.TakeAtLaunch());
    }
}

public class JalmetecSetlistPdfTests
{
    [Fact]
    public void TheSetlistIsRenderedOnOnePage()
    {
        // PDFsharp's resolver reads the Windows font folder; Debian's DejaVu stands in for it here.
        DejaVuFonts.StandIn();

        // 41 rows: 40 numbered songs, every third with "capo 2", then one row numbered 0 with the
        // flag set.
        var items = Enumerable.Range(1, 40)
            .Select(i => new SetlistPdf.Item(i, $"Song number {i}", i % 3 == 0 ? "capo 2" : null!, false))
            .Append(new SetlistPdf.Item(0, "Encore break", null!, true)).ToList();

        var bytes = SetlistPdf.Render(items, "Friday", "Club stage", PageFormat.A4, false, new SetlistPdf.Style());

        using var document = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
        // All 41 rows must fit on a single A4 page.
        Assert.Equal(1, document.PageCount);
    }
}
