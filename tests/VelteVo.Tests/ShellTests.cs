using System.IO;

namespace VelteVo.Tests;

[Collection("support folder")]
public class ShellTests
{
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
