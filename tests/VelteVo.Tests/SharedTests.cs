using System.IO;
using System.Text;

namespace VelteVo.Tests;

/// <summary>
/// Points the support folder at a scratch folder for the whole run: on Linux the application data
/// folder follows XDG_CONFIG_HOME, so preferences and the log land there, not in the user's home.
/// </summary>
internal static class Scratch
{
    private static readonly Lazy<string> Folder = new(() =>
    {
        var root = Path.Combine(Path.GetTempPath(), "veltevo-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
        return Path.Combine(root, "VelteVo");
    });

    public static string Support => Folder.Value;
}

/// <summary>The tests that write to the support folder share it, so they don't run side by side.</summary>
[CollectionDefinition("support folder", DisableParallelization = true)]
public class SupportFolderCollection { }

[Collection("support folder")]
public class DefaultsTests
{
    [Fact]
    public void PreferencesSurviveFlushAndLoad()
    {
        _ = Scratch.Support;
        Defaults.Set("t.text", "Encore");
        Defaults.Set("t.on", true);
        Defaults.Set("t.width", 312.5);
        Defaults.Set("t.bars", 2);
        Defaults.Set("t.recent", new List<string> { "a.xdal", "b.xdrp" });
        Defaults.SetData("t.data", new byte[] { 0, 1, 254, 255 });
        Defaults.Set("t.gone", "x");
        Defaults.Remove("t.gone");
        Defaults.Flush();

        Defaults.Set("t.text", "changed after the flush");
        Defaults.Load();

        Assert.Equal("Encore", Defaults.String("t.text"));
        Assert.True(Defaults.Bool("t.on"));
        Assert.Equal(312.5, Defaults.Double("t.width"));
        Assert.Equal(2, Defaults.Int("t.bars", 1));
        Assert.Equal(new[] { "a.xdal", "b.xdrp" }, Defaults.StringArray("t.recent"));
        Assert.Equal(new byte[] { 0, 1, 254, 255 }, Defaults.Data("t.data"));
        Assert.False(Defaults.Has("t.gone"));
    }

    [Fact]
    public void MissingMismatchedAndNullValuesReadAsTheFallback()
    {
        _ = Scratch.Support;
        Defaults.Set("t.flag", true);
        Defaults.Set("t.name", "x");
        Defaults.Set("t.name", (string?)null);

        Assert.Equal(46, Defaults.Double("t.never", 46));
        Assert.Equal("fallback", Defaults.String("t.flag", "fallback"));
        Assert.Equal(7, Defaults.Int("t.flag", 7));
        Assert.Empty(Defaults.StringArray("t.flag"));
        Assert.Empty(Defaults.StringArray("t.never"));
        Assert.False(Defaults.Has("t.name"));
        // A whole number stored reads back as a double too, as the width keys are read.
        Defaults.Set("t.whole", 280);
        Assert.Equal(280.0, Defaults.Double("t.whole"));
    }

    [Fact]
    public void EachEditionsStoreStartsOnAFreshProfile()
    {
        // A fresh profile: no preferences file, so no recent Shows are stored either.
        Directory.CreateDirectory(Scratch.Support);
        File.Delete(Path.Combine(Scratch.Support, "preferences.json"));
        Defaults.Load();
        // The constructor's last step joins the pairing, which needs WPF and so fails on Linux;
        // reaching it means every preference read at launch went through.
        foreach (var make in new Func<object>[] { () => new VelteVo.Jalmetec.Core.SongStore(), () => new VelteVo.Reaper.Core.SongStore() })
            if (Record.Exception(make) is { } e)
                Assert.Equal(typeof(Pairing).FullName, Assert.IsType<TypeInitializationException>(e).TypeName);
    }

    [Fact]
    public void AnUnreadableFileLoadsAsAnEmptyStore()
    {
        Directory.CreateDirectory(Scratch.Support);
        var path = Path.Combine(Scratch.Support, "preferences.json");
        Defaults.Set("t.kept", "x");
        Defaults.Flush();
        File.WriteAllText(path, "{ not json");
        try
        {
            Defaults.Load();
            Assert.False(Defaults.Has("t.kept"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ASecondLaunchThatChangesNothingLeavesThePreferencesFileAlone()
    {
        Directory.CreateDirectory(Scratch.Support);
        var path = Path.Combine(Scratch.Support, "preferences.json");
        Defaults.Set("t.launch", "first");
        Defaults.Flush();
        // The running copy has written its own preferences since.
        File.WriteAllText(path, "{ \"t.running\": \"kept\" }");

        // A second launch's exit flushes without having loaded or set anything.
        Defaults.Flush();

        Assert.Equal("{ \"t.running\": \"kept\" }", File.ReadAllText(path));
    }
}

[Collection("support folder")]
public class ShowLogTests
{
    private static string LogPath() => Path.Combine(Scratch.Support, "VelteVo.log");

    [Fact]
    public void LinesAreWrittenWithRepeatsFolded()
    {
        _ = Scratch.Support;
        ShowLog.Flush();
        File.Delete(LogPath());
        ShowLog.Line("·  Play");
        ShowLog.Line("·  Tick");
        ShowLog.Line("·  Tick");
        ShowLog.Line("·  Tick");
        ShowLog.Line("·  Stop");
        ShowLog.Flush();

        var lines = File.ReadAllLines(LogPath());
        Assert.Equal(4, lines.Length);
        Assert.EndsWith("  ·  Play", lines[0]);
        Assert.EndsWith("  ·  Tick", lines[1]);
        Assert.EndsWith("  ·  Tick   ×2 more", lines[2]);
        Assert.EndsWith("  ·  Stop", lines[3]);
    }

    [Fact]
    public void ALogPastItsCapIsCutBackToWholeNewestLines()
    {
        Directory.CreateDirectory(Scratch.Support);
        ShowLog.Flush();
        // 30,000 numbered lines of 80 bytes: 2.4 MB, past the 2 MiB cap.
        var old = new StringBuilder();
        for (int i = 0; i < 30_000; i++) old.Append($"{i:D8} ").Append('x', 70).Append('\n');
        File.WriteAllText(LogPath(), old.ToString());

        ShowLog.Line("·  the newest line");
        ShowLog.Flush();

        var bytes = File.ReadAllBytes(LogPath());
        Assert.InRange(bytes.Length, 1, 3 * 1024 * 1024 / 2);
        var lines = Encoding.UTF8.GetString(bytes).TrimEnd('\n').Split('\n');
        // The cut falls on a line boundary, so the first kept line is whole.
        Assert.Matches(@"^\d{8} x{70}$", lines[0]);
        Assert.Equal("00029999 " + new string('x', 70), lines[^2]);
        Assert.EndsWith("·  the newest line", lines[^1]);
        File.Delete(LogPath());
    }
}

public class SingleInstanceTests
{
    [Fact]
    public void ASecondLaunchHandsItsShowToTheFirst()
    {
        // Another test run on the same machine may hold the session's copy for a moment.
        var until = DateTime.UtcNow.AddSeconds(20);
        bool first;
        while (!(first = SingleInstance.Claim()) && DateTime.UtcNow < until) Thread.Sleep(200);
        Assert.True(first);
        try
        {
            // The later copy finds itself second and hands its Show over.
            Assert.False(SingleInstance.Claim());
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            SingleInstance.OnShowHandedOver(path => received.TrySetResult(path));
            Assert.True(SingleInstance.HandOver("  /shows/Friday.xdal  "));
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("/shows/Friday.xdal", received.Task.Result);
        }
        finally { SingleInstance.Release(); }
    }
}

public class SongBuilderTests
{
    private static SongBuilder.Mark M(int number, long at, string name) => new(number, at, name);

    [Fact]
    public void SongsAreBuiltFromMarkersAndNamedByTheirStart()
    {
        var built = SongBuilder.Build(new[]
        {
            M(3, 300, "Verse 1"), M(1, 0, "Intro Song"), M(2, 200, "Chorus"), M(4, 500, "End"),
            M(5, 600, "  "), M(6, 900, ""),
        });

        Assert.Equal(2, built.Count);
        Assert.Equal(1, built[0].Start.Number);
        Assert.Equal(4, built[0].End!.Number);
        Assert.Equal("Intro Song", SongBuilder.Name(built[0], "Song 1"));
        // With no end marker left, the remaining marks pair in twos; a blank name takes the fallback.
        Assert.Equal((5, 6), (built[1].Start.Number, built[1].End!.Number));
        Assert.Equal("Song 5", SongBuilder.Name(built[1], "Song 5"));
    }

    [Fact]
    public void EndMarkersCloseOnlyWhatCameBeforeThem()
    {
        var built = SongBuilder.Build(new[]
        {
            M(1, 0, "End"), M(2, 100, "Opener"), M(3, 200, "stop-2"), M(4, 300, "Weekend"), M(5, 400, "Closer"),
        });

        // The first End closes nothing; "stop-2" closes Opener; the rest pair in twos.
        Assert.Equal(new[] { (2, (int?)3), (4, 5) }, built.Select(b => (b.Start.Number, b.End?.Number)));
    }

    [Fact]
    public void AdditionsBuildEachGroupOnItsOwn()
    {
        var added = SongBuilder.Additions(
            new[] { (2, M(7, 100, "Alpha")), (0, M(8, 10, "Beta")), (2, M(9, 200, "Gamma")), (0, M(10, 20, "Delta")) },
            b => b.Start.Number);

        Assert.Equal(new[] { (2, 7), (0, 8) }, added);
    }

    [Fact]
    public void TypedNamesAreNotAutomatic()
    {
        Assert.True(SongBuilder.IsAutomaticName(" intro ", "Intro", "Song 3"));
        Assert.True(SongBuilder.IsAutomaticName("Song 3", null, "Song 3"));
        Assert.False(SongBuilder.IsAutomaticName("Encore", "Intro", "Song 3"));
        Assert.True(SongSectionName.Matches("Ch2"));
        Assert.False(SongSectionName.Matches("V intro"));
    }
}

public class EditionsTests
{
    [Theory]
    [InlineData("/shows/Friday.xdal", Edition.Jalmetec)]
    [InlineData(@"C:\Shows\Friday.XDRP", Edition.Reaper)]
    [InlineData("/shows/Friday.xdlp", null)]
    public void AShowIsRoutedByItsFileExtension(string path, Edition? expected) =>
        Assert.Equal(expected, Editions.ForFile(path));

    [Fact]
    public void AShowIsRoutedByItsWireIdentifier()
    {
        foreach (var edition in Editions.All)
            Assert.Equal(edition, Editions.ForShowIdentifier(edition.ShowIdentifier()));
        Assert.Null(Editions.ForShowIdentifier("Jalmetec"));
        Assert.Null(Editions.ForShowIdentifier(null));
    }
}
