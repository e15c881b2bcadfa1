using System.IO;
using System.Text;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Tests;

/// <summary>The REAPER show file as the store saves and opens it.</summary>
public class ReaperShowFileTests
{
    internal static ShowFile SampleShow()
    {
        var verse = new Song("Verse", 3) { LengthMarker = 4, StopAtEnd = true, Tag = "opener", Note1 = Encoding.ASCII.GetBytes("{\\rtf1 cue}") };
        verse.Loops.Add(SongLoop.Markers(5, 6));
        var finale = new Song("Finale", 2, SongKind.Region) { Autoplay = true, LengthSeconds = 200 };
        finale.Loops.Add(new SongLoop(2));
        var note = new Song("", 0) { IsNoteRow = true, NoteRowScale = 1.5, Note1 = Encoding.ASCII.GetBytes("{\\rtf1 break}") };
        return new ShowFile
        {
            Daw = ShowFile.DawIdentifier,
            Format = ShowFile.FormatMarker,
            FormatVersion = ShowFile.CurrentVersion,
            MinimumReader = ShowFile.CurrentMinimumReader,
            Songs = [verse, note, finale],
            MarkerPositions = new() { [3] = 300, [4] = 900, [5] = 450, [6] = 600 },
            MarkerNames = new() { [3] = "Verse", [4] = "End", [5] = "A", [6] = "B" },
            RegionPositions = new() { [2] = new RegionSpan(1000, 7000) },
            RegionNames = new() { [2] = "Finale" },
            SectionNames = new() { [5] = "Chorus" },
            SectionColors = new() { [5] = "#FF8800" },
            Lyrics = new() { ["3:5"] = new SectionLyrics(Encoding.ASCII.GetBytes("{\\rtf1 la}"), "left", 1.2) },
            Appearance = new AppearanceSnapshot { Background = "light", RowScale = 1.3, ColumnOrder = ["title", "note1"], CountInBars = 2 },
            Queuing = true,
        };
    }

    [Fact]
    public void AShowWrittenAndReadBackKeepsEverything()
    {
        var show = SampleShow();

        var back = ShowJson.Read<ShowFile>(ShowJson.Write(show))!;

        Assert.False(back.IsLegacy);
        Assert.Equal(ShowFile.Readability.Fine, back.Reads);
        Assert.Equal(show.Songs, back.Songs);
        Assert.Equal(SongKind.Region, back.Songs[2].Kind);
        Assert.Equal(LoopBounds.Marker, back.Songs[0].Loops[0].Bounds);
        Assert.Equal(show.MarkerPositions, back.MarkerPositions);
        Assert.Equal(show.MarkerNames, back.MarkerNames);
        Assert.Equal(show.RegionPositions, back.RegionPositions);
        Assert.Equal(show.RegionNames, back.RegionNames);
        Assert.Equal(show.SectionNames, back.SectionNames);
        Assert.Equal(show.SectionColors, back.SectionColors);
        Assert.True(SectionLyrics.Same(show.Lyrics!, back.Lyrics!));
        Assert.Equal("light", back.Appearance!.Background);
        Assert.Equal(1.3, back.Appearance.RowScale);
        Assert.Equal(["title", "note1"], back.Appearance.ColumnOrder!);
        Assert.Equal(2, back.Appearance.CountInBars);
        Assert.Null(back.Appearance.NotesScale);
        Assert.True(back.Queuing);
    }

    [Fact]
    public void AFileFromANewerBuildSaysHowFarItCanBeRead()
    {
        Assert.Equal(ShowFile.Readability.Incomplete, new ShowFile { Format = ShowFile.FormatMarker, FormatVersion = ShowFile.CurrentVersion + 1 }.Reads);
        Assert.Equal(ShowFile.Readability.Unreadable, new ShowFile { Format = ShowFile.FormatMarker, MinimumReader = ShowFile.CurrentVersion + 1 }.Reads);
        Assert.True(new ShowFile { Format = "other.show" }.IsLegacy);
    }

    [Fact]
    public void LegacySongKeysAreTranslatedOnTheWayIn()
    {
        var songs = ShowJson.Read<List<Song>>(Encoding.UTF8.GetBytes(
            "[{\"name\":\"Old\",\"marker\":4,\"lengthMarker\":5,\"lengthSeconds\":90,\"stopAtEnd\":true,\"lengthMode\":\"manual\"}," +
            "{\"name\":\"None\",\"marker\":6,\"lengthSeconds\":90,\"stopAtEnd\":true,\"lengthMode\":\"none\"}]"))!;

        Assert.Null(songs[0].LengthMarker);
        Assert.Equal(90, songs[0].LengthSeconds);
        Assert.True(songs[0].StopAtEnd);
        Assert.Null(songs[1].LengthSeconds);
        Assert.False(songs[1].StopAtEnd);
        Assert.NotEqual(Guid.Empty, songs[0].Id);
        Assert.NotEqual(songs[0].Id, songs[1].Id);
    }
}

/// <summary>The OSC that REAPER's control surface sends the app.</summary>
public class OscTests
{
    /// <summary>An OSC message as REAPER writes one: padded address, type tags, big-endian values.</summary>
    private static byte[] Message(string address, string tags, params byte[][] values)
    {
        static byte[] Padded(string s)
        {
            var b = new List<byte>(Encoding.ASCII.GetBytes(s)) { 0 };
            while (b.Count % 4 != 0) b.Add(0);
            return b.ToArray();
        }
        return [.. Padded(address), .. Padded("," + tags), .. values.SelectMany(v => v)];
    }

    private static byte[] Float(float f) { var b = BitConverter.GetBytes(f); Array.Reverse(b); return b; }
    private static byte[] Int(int i) { var b = BitConverter.GetBytes(i); Array.Reverse(b); return b; }

    [Fact]
    public void TransportMessagesDecode()
    {
        var time = Assert.Single(Osc.Decode(Message("/time", "f", Float(12.5f))));
        Assert.Equal("/time", time.address);
        Assert.Equal(12.5, Assert.Single(time.args).Double);

        var play = Assert.Single(Osc.Decode(Message("/play", "i", Int(1))));
        Assert.Equal(1, Assert.Single(play.args).Int);

        var stop = Assert.Single(Osc.Decode(Message("/stop", "T")));
        Assert.Equal(OscArgument.Kinds.True, Assert.Single(stop.args).Kind);
    }

    [Fact]
    public void ABundleGivesEachOfItsMessagesInOrder()
    {
        var inner = Message("/play", "i", Int(0));
        var nested = new List<byte>(Encoding.ASCII.GetBytes("#bundle\0")) { 0, 0, 0, 0, 0, 0, 0, 1 };
        nested.AddRange(Int(inner.Length)); nested.AddRange(inner);
        var time = Message("/time", "f", Float(3f));
        var bundle = new List<byte>(Encoding.ASCII.GetBytes("#bundle\0")) { 0, 0, 0, 0, 0, 0, 0, 1 };
        bundle.AddRange(Int(time.Length)); bundle.AddRange(time);
        bundle.AddRange(Int(nested.Count)); bundle.AddRange(nested);

        var messages = Osc.Decode(bundle.ToArray());

        Assert.Equal(["/time", "/play"], messages.Select(m => m.address));
        Assert.Equal(0, messages[1].args[0].Int);
    }

    [Fact]
    public void AMalformedPacketGivesNothingAndATruncatedOneStopsAtTheLastWholeValue()
    {
        // No terminating zero on the address: not a message.
        Assert.Empty(Osc.Decode(Encoding.ASCII.GetBytes("/time")));
        // A bundle element claiming more bytes than the packet holds is dropped.
        var bundle = new List<byte>(Encoding.ASCII.GetBytes("#bundle\0")) { 0, 0, 0, 0, 0, 0, 0, 1 };
        bundle.AddRange(Int(400)); bundle.AddRange(Message("/stop", ""));
        Assert.Empty(Osc.Decode(bundle.ToArray()));
        // The float is cut short, so the message keeps only the int before it.
        var cut = Message("/x", "if", Int(7), [0x41, 0x48]);
        Assert.Equal(7, Assert.Single(Assert.Single(Osc.Decode(cut)).args).Int);
    }

    [Fact]
    public void EncodeWritesWhatDecodeReads()
    {
        var packet = Osc.Encode("/a", [OscArgument.OfInt(-3), OscArgument.OfFloat(0.5f), OscArgument.OfString("hi")]);
        var (address, args) = Assert.Single(Osc.Decode(packet));
        Assert.Equal("/a", address);
        Assert.Equal([-3.0, 0.5], args.Take(2).Select(a => a.Double!.Value));
        Assert.Equal("hi", args[2].String);
    }
}

/// <summary>Matching the set list onto REAPER's markers and regions after the project changed.</summary>
public class MarkerReconcilerTests
{
    private static MarkerReconciler.SongRef Ref(string name, int marker, SongKind kind = SongKind.Marker,
        bool noteRow = false, int[]? heldMarkers = null)
        => new(name, kind, marker, noteRow, heldMarkers ?? [], []);

    private static readonly Dictionary<int, int> OldMarkers = new() { [1] = 0, [2] = 300, [3] = 600, [4] = 900 };
    private static readonly Dictionary<int, string> OldMarkerNames = new() { [1] = "Intro", [2] = "Song A", [3] = "Song A end", [4] = "Song B" };
    private static readonly Dictionary<int, RegionSpan> OldRegions = new() { [1] = new RegionSpan(1200, 2400) };
    private static readonly Dictionary<int, string> OldRegionNames = new() { [1] = "Encore" };

    [Fact]
    public void ASongsStartAndEndMarkerStayTogetherWhenReaperRenumbers()
    {
        // A marker was added before the Song and REAPER renumbered in timeline order, so its
        // markers 1 and 2 stand as 2 and 3. Both numbers are still in the project, so the store
        // moves neither the start nor the end; the reconciler must keep the start on 1 too.
        var old = new Dictionary<int, int> { [1] = 100, [2] = 400 };
        var cues = new List<MarkerReconciler.Cue>
        {
            new(SongKind.Marker, 1, 0, null, "Count-in"),
            new(SongKind.Marker, 2, 100, null, "Song A"),
            new(SongKind.Marker, 3, 400, null, "Song A end"),
        };

        var plan = MarkerReconciler.BuildPlan([Ref("Song A", 1, heldMarkers: [2])], cues, old,
            OldMarkerNames, OldRegions, OldRegionNames);

        Assert.Equal(1, Assert.Single(plan.Entries, e => !e.IsNew).Number);
        // The held end is still part of the Song; only marker 3 is new.
        Assert.Equal([3], plan.Entries.Where(e => e.IsNew).Select(e => e.Number));
    }

    [Fact]
    public void AVanishedCueFollowsTheLowestNewCueAtItsPlaceOrIsOrphaned()
    {
        // Marker 4 was deleted and markers 6 and 8 added at its place, beside marker 5, which
        // stood there before; marker 1 was deleted with nothing in its place; Region 1 came back
        // as Region 2.
        var old = new Dictionary<int, int>(OldMarkers) { [5] = 900 };
        var cues = new List<MarkerReconciler.Cue>
        {
            new(SongKind.Marker, 2, 300, null, "Song A"),
            new(SongKind.Marker, 3, 600, null, "Song A end"),
            new(SongKind.Marker, 5, 900, null, "Verse"),
            new(SongKind.Marker, 6, 900, null, "Bridge"),
            new(SongKind.Marker, 8, 902, null, "Chorus"),
            new(SongKind.Region, 2, 1200, 2400, "Encore"),
        };
        var refs = new[]
        {
            Ref("Song A", 2, heldMarkers: [3]),
            Ref("Talk", 0, noteRow: true),
            Ref("Song B", 4),
            Ref("Encore", 1, SongKind.Region),
            Ref("Intro", 1),
        };

        var plan = MarkerReconciler.BuildPlan(refs, cues, old, OldMarkerNames, OldRegions, OldRegionNames);

        var kept = plan.Entries.Where(e => !e.IsNew).ToList();
        Assert.Equal([0, 1, 2, 3], kept.Select(e => e.Index));
        Assert.Equal([2, 0, 6, 2], kept.Select(e => e.Number));
        Assert.Equal(SongKind.Region, kept[3].Kind);
        // The note row comes back where it stood, untouched.
        Assert.Equal(("Talk", 0), (kept[1].Name, kept[1].Number));
        // Marker 5 is not new at 900, so Song B doesn't follow it; it and 8 are new Songs.
        Assert.Equal([5, 8], plan.Entries.Where(e => e.IsNew).Select(e => e.Number));
        // The deleted marker's song is reported, not kept.
        Assert.Equal("Intro", Assert.Single(plan.Orphaned).Name);
    }

    [Fact]
    public void NewCuesLandAfterTheKeptSongBeforeThemAndMovedCuesKeepTheirNumber()
    {
        var cues = new List<MarkerReconciler.Cue>
        {
            new(SongKind.Marker, 1, 0, null, "Intro"),
            new(SongKind.Marker, 2, 330, null, "Song A"),   // dragged, same number and name
            new(SongKind.Marker, 4, 900, null, "Song B"),
            new(SongKind.Marker, 5, 1000, null, "New"),
        };
        var refs = new[] { Ref("Song B", 4), Ref("Song A", 2), Ref("Intro", 1) };

        var plan = MarkerReconciler.BuildPlan(refs, cues, OldMarkers, OldMarkerNames, OldRegions, OldRegionNames);

        Assert.Equal(["Song B", "New", "Song A", "Intro"], plan.Entries.Select(e => e.Name));
        Assert.Equal(2, plan.Entries[2].Number);
        Assert.Empty(plan.Orphaned);
    }

    [Fact]
    public void OnlyACatalogueSharingTheMapsPlacesIsTheSameProject()
    {
        var renumbered = new List<MarkerReconciler.Cue>
        {
            new(SongKind.Marker, 7, 1, null, "x"), new(SongKind.Marker, 8, 301, null, "y"),
            new(SongKind.Marker, 9, 900, null, "z"), new(SongKind.Region, 3, 1200, 2400, "r"),
        };
        var other = new List<MarkerReconciler.Cue>
        {
            new(SongKind.Marker, 1, 0, null, "Intro"), new(SongKind.Marker, 2, 5000, null, "b"),
            new(SongKind.Region, 1, 1200, 9000, "longer"),
        };

        Assert.True(MarkerReconciler.RecognisesProject(OldMarkers, OldRegions, renumbered));
        Assert.False(MarkerReconciler.RecognisesProject(OldMarkers, OldRegions, other));
        Assert.True(MarkerReconciler.RecognisesProject(new Dictionary<int, int>(), new Dictionary<int, RegionSpan>(), other));
    }
}

/// <summary>
/// The REAPER-side setup: the OSC surface read back from reaper.ini. The resource folder is a
/// chosen one, as for a portable REAPER, so the test never touches a real REAPER.
/// </summary>
[Collection("support folder")]
public class ReaperSurfaceTests
{
    [Fact]
    public void TheVeltevoSurfacePortsComeFromReaperIniAndOnlyFromALiveSlot()
    {
        _ = Scratch.Support;
        var folder = Directory.CreateTempSubdirectory("veltevo-reaper-").FullName;
        try
        {
            ReaperInstaller.ChosenResourceFolder = folder;
            Assert.Null(ReaperLink.ConfiguredSurface());

            File.WriteAllText(ReaperInstaller.ReaperIni,
                "[REAPER]\r\ncsurf_cnt=2\r\ncsurf_0=MCU 0 0\r\ncsurf_1=OSC \"VelteVo\" 3 8100 \"127.0.0.1\" 9100 1024 10 \"\"\r\n");
            Assert.Equal(new ReaperLink.Surface(8100, 9100), ReaperLink.ConfiguredSurface());

            // The same line past csurf_cnt is a surface REAPER dropped.
            File.WriteAllText(ReaperInstaller.ReaperIni,
                "[REAPER]\r\ncsurf_cnt=1\r\ncsurf_0=MCU 0 0\r\ncsurf_1=OSC \"veltevo\" 3 8100 \"127.0.0.1\" 9100 1024 10 \"\"\r\n");
            Assert.Null(ReaperLink.ConfiguredSurface());
            Assert.Equal(0, ReaperLink.SurfaceCount("[REAPER]\nother=1\n"));
        }
        finally
        {
            ReaperInstaller.ChosenResourceFolder = null;
            Directory.Delete(folder, true);
        }
    }
}

/// <summary>The crash-recovery copy of the open Show.</summary>
[Collection("support folder")]
public class ReaperRecoveryTests
{
    [Fact]
    public void TheRecoveryCopyComesBackOnceAtTheNextLaunch()
    {
        var recovery = Path.Combine(Scratch.Support, "recovery-reaper.json");
        var show = ReaperShowFileTests.SampleShow();

        ShowRecovery.WriteNow(new ShowRecovery.Envelope { Origin = null, SavedAt = DateTime.UtcNow, Show = show });
        Assert.True(File.Exists(recovery));

        var back = ShowRecovery.TakeAtLaunch();

        Assert.NotNull(back);
        Assert.Equal("Untitled", ShowRecovery.DisplayName(back));
        Assert.Equal(show.Songs, back.Show.Songs);
        Assert.Equal(show.RegionPositions, back.Show.RegionPositions);
        // Taken once per run; the discard after it removes the copy.
        Assert.Null(ShowRecovery.TakeAtLaunch());
        ShowRecovery.Discard();
        Assert.False(File.Exists(recovery));
    }
}

/// <summary>
/// PDFsharp's resolvers read Windows' font folder; on Linux that folder's name is empty, so they
/// look in Fonts under the working folder, where DejaVu stands in for Arial.
/// </summary>
internal static class DejaVuFonts
{
    public static void StandIn()
    {
        var fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
        Directory.CreateDirectory(fonts);
        foreach (var (face, dejaVu) in new[] { ("arial.ttf", "DejaVuSans.ttf"), ("arialbd.ttf", "DejaVuSans-Bold.ttf"),
                     ("ariali.ttf", "DejaVuSans-Oblique.ttf"), ("arialbi.ttf", "DejaVuSans-BoldOblique.ttf") })
        {
            // Both editions' tests lay the faces down at the same time, so each lands whole by a rename.
            var temporary = Path.Combine(fonts, Guid.NewGuid() + ".tmp");
            File.Copy(Path.Combine("/usr/share/fonts/truetype/dejavu", dejaVu), temporary);
            File.Move(temporary, Path.Combine(fonts, face), overwrite: true);
        }
    }
}

/// <summary>The setlist PDF, rendered through PDFsharp with no WPF type on its path.</summary>
public class ReaperSetlistPdfTests
{
    [Fact]
    public void TheSetlistRendersAsOnePdfPage()
    {
        DejaVuFonts.StandIn();

        var items = new List<SetlistPdf.Item>
        {
            new(1, "Opening", "[fast]  —  count in", false),
            new(0, "Short break", null, true),
            new(2, "Ballad with a title long enough to wrap across the width of the page, twice over at least", null, false),
        };

        var pdf = SetlistPdf.Render(items, "Friday", "Club", PageFormat.A4, false, new SetlistPdf.Style());

        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-", text);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, @"/Type\s*/Page\b"));
    }
}
