using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Tests;

/// <summary>
/// A REAPER resource folder with VelteVo installed into it by ReaperInstaller, and the REAPER stand-in
/// (stubs/reaper/host.lua) started on it, so the installed Publisher Script runs from REAPER's startup hook
/// with an app folder of its own. Commands go in as ReaperLink writes them; OSC comes back to a loopback
/// port of this test's own.
/// </summary>
internal sealed class ReaperStandIn : IDisposable
{
    /// <summary>
    /// Lets numeric properties still deserialize when the script writes them as JSON strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { NumberHandling = JsonNumberHandling.AllowReadingFromString };
    private readonly string _root = Directory.CreateTempSubdirectory("veltevo-reaper-").FullName;
    private readonly Process _host;
    /// <summary>
    /// Incremented before use, so the first batch is cmd-00000001.txt; D8 padding keeps name order
    /// equal to number order.
    /// </summary>
    private int _seq;

    /// <summary>
    /// Port 0 makes the OS pick a free loopback port, which is handed to the host as --osc.
    /// </summary>
    public UdpClient Osc { get; } = new(new IPEndPoint(IPAddress.Loopback, 0));
    public string Resource => Path.Combine(_root, "REAPER");
    /// <summary>
    /// Matches the XDG_CONFIG_HOME set below, so this is where the script reads commands and writes
    /// state.
    /// </summary>
    public string Folder => Path.Combine(_root, "config", "VelteVo", "reaper");

    public ReaperStandIn()
    {
        Directory.CreateDirectory(Resource);
        // Must run before the host starts, or there is no startup hook to load the Publisher
        // Script.
        Install(Resource);
        var start = new ProcessStartInfo("lua5.4") { WorkingDirectory = RepositoryRoot(), RedirectStandardError = true };
        var port = ((IPEndPoint)Osc.Client.LocalEndPoint!).Port.ToString();
        foreach (var a in new[] { "stubs/reaper/host.lua", "--resource", Resource, "--osc", port, "--seconds", "60" })
            start.ArgumentList.Add(a);
        // Keeps the script's app folder inside _root instead of the real user config.
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(_root, "config");
        _host = Process.Start(start)!;
        // Blocks until any state.json parses, meaning the script is up; otherwise throws after
        // five seconds.
        State(_ => true);
    }

    /// <summary>ReaperInstaller works on the chosen resource folder, which is a preference of the whole run.</summary>
    public static void Install(string resource)
    {
        _ = Scratch.Support;
        // Reset in finally so other tests in the collection see no chosen folder even if Install
        // throws.
        ReaperInstaller.ChosenResourceFolder = resource;
        try { ReaperInstaller.Install(); }
        finally { ReaperInstaller.ChosenResourceFolder = null; }
    }

    private static string RepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "reaper", "host.lua"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>One batch, as ReaperLink.WriteCommand writes it: numbered, UTF-8, written under .tmp and renamed.</summary>
    public int Send(string commands)
    {
        var path = Path.Combine(Folder, $"cmd-{++_seq:D8}.txt");
        // Written under .tmp and then renamed, so the script never reads a half-written batch; no
        // BOM, and the newline ends the last command.
        File.WriteAllText(path + ".tmp", commands + "\n", new UTF8Encoding(false));
        File.Move(path + ".tmp", path);
        return _seq;
    }

    /// <summary>The first state.json that passes, within five seconds.</summary>
    public ReaperLink.ScriptState State(Func<ReaperLink.ScriptState, bool> wanted) =>
        Read<ReaperLink.ScriptState>("state.json", wanted);

    public ReaperLink.Catalogue Catalogue(Func<ReaperLink.Catalogue, bool> wanted) =>
        Read<ReaperLink.Catalogue>("catalogue.json", wanted);

    /// <summary>The state once the script has handled the batch.</summary>
    public ReaperLink.ScriptState Answer(string commands)
    {
        int seq = Send(commands);
        // For example, Send returning 3 waits until the state reports Seq 3 or more.
        return State(s => s.Seq >= seq);
    }

    private T Read<T>(string name, Func<T, bool> wanted) where T : class
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            try
            {
                // The { } pattern rejects a file that deserializes to null.
                if (JsonSerializer.Deserialize<T>(File.ReadAllBytes(Path.Combine(Folder, name)), Json) is { } read && wanted(read))
                    return read;
            }
            catch (Exception e) when (e is IOException or JsonException) { }
            // Catches a file being replaced or still partly written, and retries every 20 ms until
            // the deadline.
            if (DateTime.UtcNow > until) throw new TimeoutException(name + " never came as wanted. " + Errors());
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Only read after exit, because ReadToEnd on a live process would block until it ends.
    /// </summary>
    private string Errors() => _host.HasExited ? _host.StandardError.ReadToEnd() : "";

    public void Dispose()
    {
        // Kill(true) takes the whole process tree; an InvalidOperationException is ignored so the
        // socket and folder are still cleaned up.
        try { _host.Kill(true); _host.WaitForExit(2000); } catch (InvalidOperationException) { }
        Osc.Dispose();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

[Collection("support folder")]
public class ReaperScriptTests
{
    [Fact]
    public void InstallerPutsTheScriptAndItsHookIntoTheChosenResourceFolder()
    {
        _ = Scratch.Support;
        var resource = Directory.CreateTempSubdirectory("veltevo-resource-").FullName;
        var startup = Path.Combine(resource, "Scripts", "__startup.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(startup)!);
        // The commented-out dofile line starts with "--", so after install exactly one line should
        // start with "dofile(".
        File.WriteAllText(startup, "-- dofile(\"VelteVo/VelteVoPublisher.lua\")\nreaper.ShowConsoleMsg(\"mine\")");
        try
        {
            ReaperInstaller.ChosenResourceFolder = resource;
            Assert.False(ReaperInstaller.IsInstalled);
            Assert.False(ReaperInstaller.IsHooked);

            ReaperInstaller.Install();
            // A second install must not add a second hook line.
            ReaperInstaller.Install();

            Assert.True(ReaperInstaller.IsInstalled);
            Assert.True(ReaperInstaller.IsUpToDate);
            Assert.True(ReaperInstaller.IsHooked);
            var lines = File.ReadAllLines(startup);
            Assert.Contains("reaper.ShowConsoleMsg(\"mine\")", lines);
            Assert.Single(lines, l => l.StartsWith("dofile(", StringComparison.Ordinal));
            // Install also registers the OSC surface in reaper.ini with the default ports.
            Assert.Equal(new ReaperLink.Surface(ReaperLink.DefaultReaperPort, ReaperLink.DefaultAppPort), ReaperLink.ConfiguredSurface());

            // Any change to the installed script's content makes it count as out of date.
            File.AppendAllText(ReaperInstaller.ScriptFile, "-- changed");
            Assert.False(ReaperInstaller.IsUpToDate);
        }
        finally
        {
            ReaperInstaller.ChosenResourceFolder = null;
            Directory.Delete(resource, true);
        }
    }

    [Fact]
    public void HelloGetsTheProjectsMarkersAndRegionsAndTheState()
    {
        using var reaper = new ReaperStandIn();
        // The script rewrites an unchanged catalogue only when asked.
        File.Delete(Path.Combine(reaper.Folder, "catalogue.json"));
        var state = reaper.Answer("hello");
        var catalogue = reaper.Catalogue(_ => true);

        Assert.Equal(ReaperLink.ExpectedScriptVersion, state.Script);
        Assert.Equal(ReaperLink.ProtocolVersion, state.ProtocolVersion);
        Assert.Equal("7.0/stand-in", state.Reaper);
        Assert.Equal((120.0, 4.0), (state.Tempo, state.BeatsPerBar));
        Assert.Equal(
            ["1 0 bar 1 Intro", "2 16 bar 9 Verse", "3 40 bar 21 Outro"],
            catalogue.Markers.Select(m => $"{m.Number} {m.Position} bar {m.Bar} {m.Name}"));
        Assert.Equal(
            ["1 0-30 beats 0-60 bars 1-16 Song A", "2 32-64 beats 64-128 bars 17-33 Song B"],
            catalogue.Regions.Select(r => $"{r.Number} {r.Position}-{r.End} beats {r.Beats}-{r.EndBeats} bars {r.Bar}-{r.EndBar} {r.Name}"));
        Assert.Equal(("4/4", "Stand-in Show"), (catalogue.TimeSignature, catalogue.Project));

        var cue = ReaperSync.CreateCue(catalogue.Regions[1], VelteVo.Reaper.Model.SongKind.Region);
        // Region 2 spans 32–64 s; at 30 frames a second that gives 960 and 1920.
        Assert.Equal((960, 1920), (cue.StartFrames, cue.EndFrames));
    }

    [Fact]
    public void MarkerPlayAndStopMoveTheTransport()
    {
        using var reaper = new ReaperStandIn();
        var state = reaper.Answer("marker 2\nplay");
        Assert.True(state.IsPlaying);

        state = reaper.Answer("stop");
        Assert.False(state.IsPlaying);
        // After play from marker 2 and stop, the cursor is back at marker 2's position, 16.
        Assert.Equal(16, state.Cursor);

        Assert.Equal(12, reaper.Answer("seekbars 16.000000 2").Cursor);
    }

    [Fact]
    public void StopAtEndStopsThere()
    {
        using var reaper = new ReaperStandIn();
        reaper.Answer("stopat 16.000000 16.500000\nmarker 2\nplay");
        // The second stopat value, 16.5, is where the transport must halt.
        var stopped = reaper.State(s => !s.IsPlaying);
        Assert.Equal(16.5, stopped.Cursor);
    }

    [Fact]
    public void SmoothSeekWaitsForTheBarLine()
    {
        using var reaper = new ReaperStandIn();
        reaper.Answer("smooth on\nmarker 2\nplay");
        var asked = reaper.Answer("seek 40.000000");
        Assert.Equal("on", asked.SmoothSeek);
        // At 120 BPM in 4/4 a bar lasts 2 s, so while waiting for the bar line the position stays
        // between 16 and 18.
        Assert.InRange(asked.PlayPosition, 16, 18);
        reaper.State(s => s.PlayPosition >= 40);
    }

    [Fact]
    public void MetronomeAndSyncAreSetAndAWrongCommandIsReported()
    {
        using var reaper = new ReaperStandIn();
        var state = reaper.Answer("metronome 1\nsync on");
        Assert.Equal((1, 1), (state.Metronome, state.Sync));
        Assert.Equal("", state.Error);

        state = reaper.Answer("metronome 0\nmarker 9");
        Assert.Equal(0, state.Metronome);
        // Marker 9 is not in the catalogue (it has 1–3); the valid metronome command in the same
        // batch still applies.
        Assert.Equal("no marker 9", state.Error);

        // A later clean batch clears the previous error.
        Assert.Equal("", reaper.Answer("pos").Error);
    }
}
