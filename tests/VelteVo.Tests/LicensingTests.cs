using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using App.Strings;
using Licensing;

namespace VelteVo.Tests;

/// <summary>
/// The trial and the licence record, in the tests' scratch support folder. Each test starts with
/// neither the record nor the second store of trial starts, as on a computer that never ran the app.
/// </summary>
[Collection("support folder")]
public sealed class LicensingTests
{
    public LicensingTests()
    {
        Directory.CreateDirectory(Scratch.Support);
        File.Delete(RecordPath);
        File.Delete(Path.Combine(Scratch.Support, LayoutStorage.FileName));
    }

    /// <summary>
    /// The app makes one manager when it starts; a new one here is the app starting again on the
    /// same support folder.
    /// </summary>
    private static LicenseManager Start() =>
        (LicenseManager)Activator.CreateInstance(typeof(LicenseManager), nonPublic: true)!;

    private static string RecordPath => Path.Combine(Scratch.Support, StringTable.StringEntry74());

    private static void WriteRecord(LicenseManager.LicenseRecord record) =>
        File.WriteAllBytes(RecordPath, PayloadProtector.Seal(record)!);

    [Fact]
    public async Task StartingTheTrialWithNoTrialServerGivesThirtyDaysOfPlayback()
    {
        var licence = Start();
        Assert.Equal(LicenseManager.LicenseStatus.NotStarted, licence.GetStatus());
        Assert.False(RuntimeFlags.StopRequested);

        // What the window's Start Trial does.
        await licence.SyncTrialAsync();

        Assert.Equal(LicenseManager.LicenseStatus.Trial, licence.GetStatus());
        Assert.Equal(30, licence.GetDaysLeft());
        Assert.True(licence.IsBusy());
        Assert.True(RuntimeFlags.StopRequested);

        // The start is also kept apart from the record, so deleting the record doesn't reset it.
        File.Delete(RecordPath);
        Assert.Equal(LicenseManager.LicenseStatus.Trial, Start().GetStatus());
    }

    [Fact]
    public async Task AnActivationGetsNoUsableAnswerAndLeavesTheStatus()
    {
        var licence = Start();
        await licence.SyncTrialAsync();

        await licence.ActivateKeyAsync("ABCD-1234-EFGH-5678");

        Assert.IsType<LicenseClient.LicenseResult.FailedResult>(licence.LastResponse);
        Assert.Equal(LicenseManager.LicenseStatus.Trial, licence.GetStatus());
        Assert.Null(licence.LicenseKey);
        Assert.Null(Start().LicenseKey);
    }

    [Fact]
    public void ARecordWithABrokenSealLoadsAsEmpty()
    {
        WriteRecord(new LicenseManager.LicenseRecord { TrialStartedOn = DateTime.UtcNow.AddDays(-25) });
        Assert.Equal(5, Start().GetDaysLeft());

        // Move the trial start to today inside the sealed data, leaving the seal as it was.
        var envelope = JsonNode.Parse(File.ReadAllBytes(RecordPath))!;
        var record = JsonNode.Parse(Convert.FromBase64String((string)envelope["d"]!))!;
        record["ts"] = DateTime.UtcNow;
        envelope["d"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(record.ToJsonString()));
        File.WriteAllText(RecordPath, envelope.ToJsonString());

        var licence = Start();
        Assert.Equal(LicenseManager.LicenseStatus.NotStarted, licence.GetStatus());
        Assert.False(licence.IsBusy());
    }

    [Fact]
    public void TheDayCountFollowsLocalCalendarDates()
    {
        // Late on the local day 30 days back: 30 calendar days ago, though (but in the day's last
        // minute) fewer than 30 × 24 hours.
        WriteRecord(new LicenseManager.LicenseRecord
        {
            TrialStartedOn = DateTime.Today.AddDays(-30).AddHours(23).AddMinutes(59).ToUniversalTime()
        });

        var licence = Start();

        Assert.Equal(LicenseManager.LicenseStatus.TrialExpired, licence.GetStatus());
        Assert.Null(licence.GetDaysLeft());
        Assert.False(licence.IsBusy());
        Assert.False(RuntimeFlags.StopRequested);
    }
}
