using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VelteVo.Jalmetec.Live;

namespace VelteVo.Tests;

/// <summary>
/// Runs the bundled Control Script in the Jalmetec Live stand-in (stubs/jalmetec-live/host.py) on
/// 127.0.0.1:11010 and speaks the app's protocol to it over loopback UDP.
/// </summary>
public sealed class LiveScriptHost : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("veltevo-live-").FullName;
    private readonly Process _host;

    public LiveScriptHost()
    {
        // Laid out as Live reads it: Remote Scripts/VelteVo/__init__.py.
        string script = Path.Combine(Folder, LiveScriptInstaller.ScriptName);
        Directory.CreateDirectory(script);
        File.WriteAllBytes(Path.Combine(script, "__init__.py"), LiveScriptInstaller.BundledScript()!);

        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "jalmetec-live", "host.py")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/ not found");
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        // --seconds bounds the stand-in even if this process dies before Dispose.
        foreach (string arg in new[] { Path.Combine(root, "stubs", "jalmetec-live", "host.py"), script, "--seconds", "60" })
            start.ArgumentList.Add(arg);
        _host = Process.Start(start)!;
        _host.ErrorDataReceived += (_, _) => { };
        _host.BeginErrorReadLine();
        // The stand-in says it is running once the script has opened its socket.
        Task<string?> ready = _host.StandardOutput.ReadLineAsync();
        if (!ready.Wait(TimeSpan.FromSeconds(10)) || ready.Result is null)
            throw new InvalidOperationException("The Jalmetec Live stand-in didn't start");
    }

    public void Dispose()
    {
        try { _host.Kill(); _host.WaitForExit(5000); } catch { }
        _host.Dispose();
        try { Directory.Delete(Folder, true); } catch { }
    }
}

// The install test keeps its choice in the preferences, which other tests of the collection reload.
[Collection("support folder")]
public class LiveScriptTests : IClassFixture<LiveScriptHost>, IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

    public LiveScriptTests(LiveScriptHost host)
    {
        _udp.Connect(IPAddress.Loopback, LiveLink.ScriptPort);
        _udp.Client.ReceiveTimeout = 200;
    }

    public void Dispose()
    {
        Send("stop");
        Send("bye");
        _udp.Dispose();
    }

    private void Send(string command)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(command);
        _udp.Send(bytes, bytes.Length);
    }

    /// <summary>Sends the commands, then gathers the script's messages until one
    /// matches <paramref name="until"/> (returned last) or 3 s pass.</summary>
    private List<string> Exchange(Func<string, bool> until, params string[] commands)
    {
        foreach (string command in commands) Send(command);
        var heard = new List<string>();
        var end = DateTime.UtcNow.AddSeconds(3);
        while (DateTime.UtcNow < end)
        {
            IPEndPoint? from = null;
            string text;
            try { text = Encoding.UTF8.GetString(_udp.Receive(ref from)); }
            catch (SocketException) { continue; }
            heard.Add(text);
            if (until(text)) return heard;
        }
        throw new TimeoutException("No match in: " + string.Join(" | ", heard));
    }

    [Fact]
    public void HelloIsAnsweredAndCuesListTheSongsCuePoints()
    {
        string hello = Exchange(m => m.StartsWith("hello "), "hello 1").Last();
        Assert.StartsWith($"hello {LiveLink.ExpectedScriptVersion} {LiveLink.ProtocolVersion} ", hello);

        List<string> heard = Exchange(m => m.StartsWith("cue 3 "), "cues");
        List<string> list = heard.Skip(heard.LastIndexOf("cues 4")).ToList();
        Assert.Equal(new[] { "cues 4", "cue 0 0.000000 Intro", "cue 1 16.000000 Verse One",
            "cue 2 48.000000 Big Chorus", "cue 3 80.000000 Outro" }, list);
    }

    [Fact]
    public void TransportCommandsChangeTheHostAndComeBackAsReports()
    {
        Exchange(m => m.StartsWith("hello "), "hello 1");

        Assert.Contains("metronome 1", Exchange(m => m == "metronome 1", "metronome 1"));
        // Cue 2 sits at beat 48; at 120 BPM that is 24 s, 720 clocks at 30 a second.
        Assert.Equal("pos 720 48.000000", Exchange(m => m.StartsWith("pos 720 "), "stop", "jump 2").Last());

        // The stop point stops the transport exactly there.
        List<string> stopped = Exchange(m => m == "pos 735 49.000000", "stopat 49", "play");
        Assert.Contains("playing 0", stopped);

        Assert.Contains("playing 1", Exchange(m => m == "playing 1", "play"));
        Assert.Contains("playing 0", Exchange(m => m == "playing 0", "stop"));
        Assert.Contains("metronome 0", Exchange(m => m == "metronome 0", "metronome 0"));
    }

    [Fact]
    public void InstallPutsTheScriptIntoTheChosenLibrary()
    {
        _ = Scratch.Support;
        string? chosenBefore = LiveScriptInstaller.ChosenUserLibrary;
        string picked = Directory.CreateTempSubdirectory("veltevo-library-").FullName;
        try
        {
            // Picked as the folder holding the User Library, as the setup window allows.
            Directory.CreateDirectory(Path.Combine(picked, LiveScriptInstaller.UserLibraryFolderName));
            LiveScriptInstaller.RememberChoice(LiveScriptInstaller.Resolved(picked));
            string scripts = Path.Combine(picked, LiveScriptInstaller.UserLibraryFolderName, LiveScriptInstaller.ScriptsFolderName);
            string installed = Path.Combine(scripts, LiveScriptInstaller.ScriptName, "__init__.py");
            Assert.Equal(installed, LiveScriptInstaller.DestinationFile);

            // A stale copy and a previous release's folder are both there before the install.
            Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
            File.WriteAllText(installed, "# an older script\n");
            string legacy = Path.Combine(scripts, LiveScriptInstaller.LegacyFolderName);
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "__init__.py"), "");
            Assert.False(LiveScriptInstaller.IsUpToDate);
            Assert.Equal(LiveScriptInstaller.Staleness.NeedsInstall, LiveScriptInstaller.GetStaleness(true));

            Assert.True(LiveScriptInstaller.Install());
            Assert.Equal(LiveScriptInstaller.BundledScript(), File.ReadAllBytes(installed));
            Assert.True(LiveScriptInstaller.IsUpToDate);
            Assert.False(Directory.Exists(legacy));
            Assert.Equal(LiveScriptInstaller.Staleness.Fine, LiveScriptInstaller.GetStaleness(true));
        }
        finally
        {
            LiveScriptInstaller.ChosenUserLibrary = chosenBefore;
            Directory.Delete(picked, true);
        }
    }
}
