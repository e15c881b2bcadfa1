/*
 * Keeps one process-wide licensing state, built from a sealed record file in the support folder
 * and trial timestamps held by LayoutStorage, and turns it into a LicenseStatus that drives the
 * busy flag, the UI texts and change events. The constructor loads the record and computes the
 * status once. Later calls sync the trial start through ServerSync, or activate and check a key
 * through LicenseClient, then save the record, recompute the status and notify. Record changes are
 * written back through SaveRecord. Setters raise change names taken from StringTable, and the
 * listeners added with AddListener run from ResetAndNotify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using VelteVo;

namespace Licensing;

/// <summary>
/// Trial and licence state: a trial of <see cref="TrialDays"/> days, or an activated licence key.
/// The state is stored on this computer and checked against the licence service.
/// </summary>
internal sealed class LicenseManager : Observable
{
    /// <summary>
    /// RefreshStatus subtracts the local calendar days elapsed since the earliest trial timestamp
    /// from this length.
    /// </summary>
    public const int TrialDays = 30;

    public const string NotConnectedMessage = "VelteVo isn’t connecting to your DAW — start the trial or enter a license key in Options ▸ License.";
    public const string TrialEndedMessage = "The trial has ended — VelteVo isn’t connecting to your DAW. See Options ▸ License.";
    public const string LicenseInvalidMessage = "This license is no longer valid — VelteVo isn’t connecting to your DAW. See Options ▸ License.";

    /// <summary>
    /// Built on first use of the type, so the first access also reads the record file from disk.
    /// </summary>
    public static readonly LicenseManager Instance = new LicenseManager();

    private LicenseStatus status;
    /// <summary>
    /// Meaningful only while the status is Trial, which is why GetDaysLeft returns null otherwise.
    /// </summary>
    private int daysLeft;
    private bool busy;
    private bool loading;
    private LicenseClient.LicenseResult? lastResponse;
    /// <summary>
    /// A multicast delegate that is replaced, never mutated, by the compare-and-swap loops in
    /// AddListener and RemoveListener.
    /// </summary>
    private Action? listeners;
    /// <summary>
    /// The in-memory copy of the persisted record. VerifyStoredLicenseAsync replaces it wholesale,
    /// so do not cache a reference to it across awaits.
    /// </summary>
    private LicenseRecord record;

    /// <summary>
    /// The order matters: RefreshStatus reads the record, and busy is derived from the status it
    /// computes. Because the status field starts as NotStarted (0), an unchanged NotStarted raises
    /// no event here.
    /// </summary>
    private LicenseManager()
    {
        record = LoadRecord();
        RefreshStatus();
        SetBusy(AllowsPlayback(status));
    }

    public LicenseStatus GetStatus() => status;

    private void SetStatus(LicenseStatus value)
    {
        // Raises only on a real change, so repeated RefreshStatus calls that reach the same status
        // stay silent.
        if (status != value)
        {
            status = value;
            Raise(StringTable.StringEntry71());
        }
    }

    public bool IsBusy() => busy;

    private void SetBusy(bool value)
    {
        // The runtime flag is written on every call, before the equality check, so it follows the
        // value even when no change event fires.
        RuntimeFlags.StopRequested = value;
        if (busy != value)
        {
            busy = value;
            Raise(StringTable.StringEntry72());
        }
    }

    public bool IsLoading() => loading;

    private void SetLoading(bool value)
    {
        if (loading != value)
        {
            loading = value;
            Raise(StringTable.StringEntry73());
        }
    }

    public LicenseClient.LicenseResult? LastResponse
    {
        get => lastResponse;
        private set
        {
            lastResponse = value;
            Raise(StringTable.StringEntry28());
        }
    }

    public void AddListener(Action listener)
    {
        // Snapshot, combine, then install only if no other thread replaced the field meanwhile; on
        // a race, retry from the newer value. Adding the same handler twice makes it run twice.
        Action? seen = listeners;
        while (true)
        {
            Action? updated = (Action?)Delegate.Combine(seen, listener);
            Action? previous = Interlocked.CompareExchange(ref listeners, updated, seen);
            if (ReferenceEquals(previous, seen))
                return;
            seen = previous;
        }
    }

    public void RemoveListener(Action listener)
    {
        // Same lock-free loop as AddListener. Delegate.Remove drops the last matching entry, and
        // removing an absent handler leaves the list as it was.
        Action? seen = listeners;
        while (true)
        {
            Action? updated = (Action?)Delegate.Remove(seen, listener);
            Action? previous = Interlocked.CompareExchange(ref listeners, updated, seen);
            if (ReferenceEquals(previous, seen))
                return;
            seen = previous;
        }
    }

    private static string? GetRecordPath(bool create)
    {
        // Returns null when the support folder is unavailable; loading passes false so a read
        // never creates the folder.
        string? folder = AppPaths.SupportFolder(create);
        return folder != null ? Path.Combine(folder, StringTable.StringEntry74()) : null;
    }

    private static LicenseRecord LoadRecord()
    {
        // A missing file, an exception, or Open returning null all yield an empty record, so a
        // damaged file behaves like a first run.
        try
        {
            string? path = GetRecordPath(false);
            if (path == null || !File.Exists(path))
                return new LicenseRecord();
            return PayloadProtector.Open<LicenseRecord>(File.ReadAllBytes(path)) ?? new LicenseRecord();
        }
        catch
        {
            return new LicenseRecord();
        }
    }

    private void SaveRecord()
    {
        try
        {
            string? path = GetRecordPath(true);
            if (path != null)
            {
                byte[]? data = PayloadProtector.Seal(record);
                if (data != null)
                {
                    // The data is written to a side file and then moved over the target with
                    // overwrite, so an interrupted write leaves the previous file in place instead
                    // of a truncated one.
                    string temp = path + StringTable.StringEntry75();
                    File.WriteAllBytes(temp, data);
                    File.Move(temp, path, true);
                }
            }
        }
        catch
        {
        }
        // Runs even if the file step failed, so the trial start also reaches LayoutStorage's
        // separate copy.
        if (record.TrialStartedOn is DateTime started)
            LayoutStorage.SaveTimestamp(started);
    }

    private void RefreshStatus()
    {
        // The licence branch applies only with both key and install id, and only when the stored
        // Customer matches the current InstallLocation or that location is unknown. Otherwise the
        // trial rules decide.
        if (record.LicenseKey != null && record.InstallId != null
            && (record.Customer == MachineInfo.InstallLocation || MachineInfo.InstallLocation == null))
        {
            if (record.IsRevoked)
                SetStatus(LicenseStatus.Revoked);
            else
                SetStatus(record.RetryAfter.HasValue ? LicenseStatus.LicenseLapsed : LicenseStatus.Licensed);
            return;
        }

        // The earliest of all known timestamps wins, so a later copy cannot lengthen the trial;
        // the record is rewritten when it disagrees.
        List<DateTime> dates = LayoutStorage.LoadTimestamps(record.TrialStartedOn);
        if (dates.Count == 0)
        {
            SetStatus(LicenseStatus.NotStarted);
            return;
        }

        DateTime earliest = dates.Min();
        if (record.TrialStartedOn != earliest)
        {
            record.TrialStartedOn = earliest;
            SaveRecord();
        }

        // Example: started today gives elapsed 0 and 30 days left; 29 days later gives 1 left and
        // Trial; 30 days later gives 0, which ends the trial. A start two or more local days in
        // the future gives elapsed below -1 and forces 0, while exactly one day ahead gives 31.
        int elapsed = DaysBetween(earliest, DateTime.UtcNow);
        daysLeft = elapsed < -1 ? 0 : TrialDays - elapsed;
        if (daysLeft > 0)
            SetStatus(LicenseStatus.Trial);
        else
            SetStatus(record.TrialEnded ? LicenseStatus.TrialEndedOnServer : LicenseStatus.TrialExpired);
    }

    private static bool AllowsPlayback(LicenseStatus value) =>
        value is LicenseStatus.Trial or LicenseStatus.Licensed or LicenseStatus.LicenseLapsed;

    /// <summary>
    /// Compares local calendar dates, not 24-hour spans: 23:50 to 00:10 the next day counts as 1.
    /// </summary>
    private static int DaysBetween(DateTime from, DateTime to) =>
        (to.ToLocalTime().Date - from.ToLocalTime().Date).Days;

    /// <summary>
    /// Only ever raises busy to true; clearing it is left to the SetBusy(AllowsPlayback(...))
    /// calls.
    /// </summary>
    private void ApplyStatus(LicenseStatus value)
    {
        SetStatus(value);
        if (AllowsPlayback(value))
            SetBusy(true);
    }

    public int? GetDaysLeft() => status == LicenseStatus.Trial ? daysLeft : null;

    public int GetActivationsUsed() => record.ActivationsUsed;

    public string? LicenseKey => record.LicenseKey;

    public int GetActivationLimit() => record.ActivationLimit;

    public bool HasInstallId() => record.InstallId != null;

    public string GetStatusMessage()
    {
        switch (status)
        {
            case LicenseStatus.Trial:
                // A count of 1 uses its own text; any other count is spliced between two table
                // strings. LicenseLapsed, Revoked and NotStarted share the default text.
                return daysLeft != 1
                    ? $"{StringTable.StringEntry34()}{daysLeft}{StringTable.StringEntry35()}"
                    : StringTable.StringEntry36();
            case LicenseStatus.TrialExpired:
            case LicenseStatus.TrialEndedOnServer:
                return StringTable.StringEntry76();
            case LicenseStatus.Licensed:
                return StringTable.StringEntry77();
            default:
                return StringTable.StringEntry78();
        }
    }

    public string? HelpText
    {
        get
        {
            // Trial, Licensed and LicenseLapsed have no help text and return null.
            switch (status)
            {
                case LicenseStatus.NotStarted:
                    return StringTable.StringEntry79();
                case LicenseStatus.TrialExpired:
                case LicenseStatus.TrialEndedOnServer:
                    return StringTable.StringEntry80();
                case LicenseStatus.Revoked:
                    return StringTable.StringEntry81();
                default:
                    return null;
            }
        }
    }

    public int? SaveDaysLeftSnapshot()
    {
        // Reports only within the last 7 trial days, and only when the count differs from the
        // saved one. Example: 7 left with nothing saved stores and returns 7; a second call the
        // same day returns null; the next day returns 6.
        if (status != LicenseStatus.Trial || daysLeft > 7)
            return null;
        if (record.LastDaysLeft == daysLeft)
            return null;
        record.LastDaysLeft = daysLeft;
        SaveRecord();
        return daysLeft;
    }

    public bool TryBeginOperation()
    {
        // When busy, returns true with no side effects. Otherwise it clears the last response,
        // runs the listeners and returns false.
        if (IsBusy())
            return true;
        NotifyChanged();
        return false;
    }

    public void NotifyChanged()
    {
        ResetAndNotify();
    }

    private void ResetAndNotify()
    {
        // Clearing LastResponse raises its change event before the plain listeners run.
        LastResponse = null;
        listeners?.Invoke();
    }

    public void ClearResponse()
    {
        LastResponse = null;
    }

    public void NotifyIfDaysChanged()
    {
        // Licensed never notifies here. The other non-trial statuses always notify, and Trial
        // notifies only when SaveDaysLeftSnapshot recorded a new count.
        switch (status)
        {
            case LicenseStatus.NotStarted:
            case LicenseStatus.TrialExpired:
            case LicenseStatus.TrialEndedOnServer:
            case LicenseStatus.LicenseLapsed:
            case LicenseStatus.Revoked:
                ResetAndNotify();
                break;
            case LicenseStatus.Trial:
                if (SaveDaysLeftSnapshot().HasValue)
                    ResetAndNotify();
                break;
        }
    }

    public async Task SyncTrialAsync()
    {
        // Runs at most until a start is recorded, and never alongside another operation holding
        // the loading flag.
        if (record.TrialStartedOn.HasValue || IsLoading())
            return;
        SetLoading(true);
        try
        {
            List<DateTime> dates = LayoutStorage.LoadTimestamps(null);
            DateTime? localStart = dates.Count > 0 ? dates.Min() : null;

            ServerSync.Stamp stamp = await ServerSync.FetchSyncResultAsync();
            if (stamp is ServerSync.Stamp.TimestampFlag flag)
            {
                DateTime serverStart = flag.Time;
                // The server start is kept only if it is earlier: for a server start on day 5 and
                // a local earliest on day 3, day 3 is stored.
                record.TrialStartedOn = Earlier(serverStart, localStart ?? serverStart);
                record.TrialVerified = true;
                record.TrialEnded = flag.Flag;
                ShowLog.Line(StringTable.StringEntry139()
                    + (flag.Flag ? StringTable.StringEntry141() : StringTable.StringEntry140())
                    + StringTable.StringEntry142()
                    + (ServerSync.UserIdHash ?? StringTable.StringEntry89()));
            }
            else if (stamp is ServerSync.Stamp.SyncFailure)
            {
                // Without a server answer, the local start is used, or now with the fractional
                // second dropped. TrialVerified stays false so FetchTrialDatesIfMissing can try
                // the server later.
                record.TrialStartedOn = localStart ?? TruncateToSeconds(DateTime.UtcNow);
                record.TrialVerified = false;
                ShowLog.Line(StringTable.StringEntry143());
            }

            // Any other stamp leaves the record fields unchanged, but the record is still saved
            // and the status refreshed.
            SaveRecord();
            RefreshStatus();
            if (AllowsPlayback(status))
                SetBusy(true);
        }
        finally
        {
            SetLoading(false);
        }
    }

    public void FetchTrialDatesIfMissing()
    {
        // Only unlicensed trials whose start was not confirmed by the server are fetched. The task
        // is not awaited, so its exceptions are not observed here.
        if (record.LicenseKey != null || !record.TrialStartedOn.HasValue || record.TrialVerified)
            return;
        _ = FetchTrialDatesAsync();
    }

    private async Task FetchTrialDatesAsync()
    {
        // Any other result leaves everything unchanged. The status is not refreshed here, so a
        // moved start takes effect at the next RefreshStatus.
        if (await ServerSync.FetchSyncResultAsync() is not ServerSync.Stamp.TimestampFlag flag)
            return;
        record.TrialStartedOn = Earlier(flag.Time, record.TrialStartedOn ?? flag.Time);
        record.TrialVerified = true;
        record.TrialEnded = flag.Flag;
        SaveRecord();
    }

    public async Task ActivateKeyAsync(string key)
    {
        // A blank or whitespace key is ignored, as is any call while another operation holds the
        // loading flag.
        string trimmed = key.Trim();
        if (trimmed.Length == 0 || IsLoading())
            return;
        SetLoading(true);
        try
        {
            LicenseClient.LicenseResult result = await LicenseClient.Activate(trimmed, MachineInfo.HostName());
            LastResponse = result;
            // On any non-success result, LastResponse holds that result for the UI and the record
            // stays untouched.
            if (result is not LicenseClient.LicenseResult.ObjectCase success)
            {
                ShowLog.Line(StringTable.StringEntry130());
                return;
            }

            LicenseClient.LicenseInfo info = success.Target;
            // With an empty KnownProductIds, or a null Quantity, this check is skipped. A Quantity
            // outside the set rejects the activation, calls Validate with the returned ProductName
            // when present, and replaces LastResponse with a built error naming the id.
            if (LicenseClient.KnownProductIds.Count > 0)
            {
                int? quantity = info.Quantity;
                if (quantity.HasValue && !LicenseClient.KnownProductIds.Contains(quantity.Value))
                {
                    int productId = quantity.Value;
                    string? instance = info.ProductName;
                    if (instance != null)
                        await LicenseClient.Validate(trimmed, instance);
                    LastResponse = new LicenseClient.LicenseResult.ValueCase(new LicenseClient.LicenseError(
                        LicenseClient.PlanTier.Personal,
                        $"{StringTable.StringEntry131()}{productId}{StringTable.StringEntry132()}"));
                    ShowLog.Line(StringTable.StringEntry133());
                    return;
                }
            }

            // Customer binds the record to the current InstallLocation, which RefreshStatus
            // compares later. Clearing RetryAfter and IsRevoked makes the saved state match the
            // Licensed status applied next.
            record.LicenseKey = trimmed;
            record.InstallId = info.ProductName;
            record.Customer = MachineInfo.InstallLocation;
            record.ActivationLimit = info.ActivationLimit;
            record.ActivationsUsed = info.ActivationUsage;
            record.VersionName = info.InstanceName;
            record.TrialMode = info.Disabled;
            record.ActivatedOn = DateTime.UtcNow;
            record.LastVerifiedOn = DateTime.UtcNow;
            record.RetryAfter = null;
            record.IsRevoked = false;
            SaveRecord();
            ApplyStatus(LicenseStatus.Licensed);
            ShowLog.Line(StringTable.StringEntry134());
        }
        finally
        {
            SetLoading(false);
        }
    }

    public async Task VerifyStoredLicenseAsync()
    {
        string? key = record.LicenseKey;
        if (key == null)
            return;
        string? installId = record.InstallId;
        if (installId == null || IsLoading())
            return;
        SetLoading(true);
        try
        {
            // Whatever the result, the record is then replaced by one keeping only TrialStartedOn
            // and LastDaysLeft. Key, install id and activation data are dropped, so RefreshStatus
            // takes the trial branch and busy follows it.
            LastResponse = await LicenseClient.Validate(key, installId);
            record = new LicenseRecord { TrialStartedOn = record.TrialStartedOn, LastDaysLeft = record.LastDaysLeft };
            SaveRecord();
            RefreshStatus();
            SetBusy(AllowsPlayback(status));
            ShowLog.Line(StringTable.StringEntry135());
        }
        finally
        {
            SetLoading(false);
        }
    }

    public void CheckLicenseIfDue()
    {
        string? key = record.LicenseKey;
        if (key == null)
            return;
        // Skipped only when verified on the current local date with no rejection pending. A
        // never-verified key, or a verification on an earlier local date, triggers a background
        // check.
        if (record.LastVerifiedOn is DateTime verified
            && DaysBetween(verified, DateTime.UtcNow) < 1
            && !record.RetryAfter.HasValue)
            return;
        _ = ValidateKeyAsync(key);
    }

    private async Task ValidateKeyAsync(string key)
    {
        string? installId = record.InstallId;
        LicenseClient.LicenseResult result = await LicenseClient.Deactivate(key, installId);
        // If an activation or VerifyStoredLicenseAsync changed the key or install id during the
        // await, the result no longer applies and is dropped.
        if (record.LicenseKey != key || record.InstallId != installId)
            return;

        // A failed call changes nothing, so it neither lapses nor revokes the licence.
        if (result is LicenseClient.LicenseResult.FailedResult)
            return;

        if (result is LicenseClient.LicenseResult.ObjectCase success)
        {
            record.ActivationLimit = success.Target.ActivationLimit;
            record.ActivationsUsed = success.Target.ActivationUsage;
            record.VersionName = success.Target.InstanceName;
            record.TrialMode = success.Target.Disabled;
            record.LastVerifiedOn = DateTime.UtcNow;
            // A success after an earlier rejection clears both marks and restores Licensed.
            if (record.RetryAfter.HasValue || record.IsRevoked)
            {
                record.RetryAfter = null;
                record.IsRevoked = false;
                ApplyStatus(LicenseStatus.Licensed);
                ShowLog.Line(StringTable.StringEntry136());
            }
            SaveRecord();
            return;
        }

        if (result is LicenseClient.LicenseResult.ValueCase)
        {
            // On the first rejection, only RetryAfter is stamped and Licensed becomes
            // LicenseLapsed, which still allows playback.
            if (!record.RetryAfter.HasValue)
            {
                record.RetryAfter = DateTime.UtcNow;
                SaveRecord();
                if (status == LicenseStatus.Licensed)
                    SetStatus(LicenseStatus.LicenseLapsed);
                ResetAndNotify();
                ShowLog.Line(StringTable.StringEntry137());
                return;
            }

            // From one local day after the first rejection, IsRevoked is set. The status stays
            // LicenseLapsed here; Revoked appears at the next RefreshStatus. Example: rejection on
            // day 0 lapses, and a check on day 1 saves the revoke mark.
            if (DaysBetween(record.RetryAfter.Value, DateTime.UtcNow) >= 1 && !record.IsRevoked)
            {
                record.IsRevoked = true;
                SaveRecord();
                ShowLog.Line(StringTable.StringEntry138());
            }
            if (status == LicenseStatus.Licensed)
                SetStatus(LicenseStatus.LicenseLapsed);
            ResetAndNotify();
        }
    }

    public string BuildRequestUrl(string key)
    {
        // Subject and body are escaped with Uri.EscapeDataString, so a key, host name or install
        // location with reserved characters cannot break the query. A missing location is replaced
        // by a fallback string.
        string subject = Uri.EscapeDataString(StringTable.StringEntry82());
        string body = Uri.EscapeDataString(
            $"{StringTable.StringEntry83()}{StringTable.StringEntry84()}{StringTable.StringEntry85()}{key}{StringTable.StringEntry86()}"
            + $"{StringTable.StringEntry87()}{MachineInfo.HostName()}{StringTable.StringEntry86()}"
            + $"{StringTable.StringEntry88()}{MachineInfo.InstallLocation ?? StringTable.StringEntry89()}{StringTable.StringEntry86()}");
        return $"{StringTable.StringEntry90()}{StringTable.StringEntry91()}{StringTable.StringEntry92()}{subject}{StringTable.StringEntry93()}{body}";
    }

    public string GetStatusTitle()
    {
        switch (status)
        {
            case LicenseStatus.NotStarted:
                return StringTable.StringEntry94();
            case LicenseStatus.Trial:
                // Unlike GetStatusMessage, this has no separate text for a count of 1.
                return $"{StringTable.StringEntry95()}{daysLeft}{StringTable.StringEntry35()}";
            case LicenseStatus.TrialExpired:
                return StringTable.StringEntry96();
            case LicenseStatus.TrialEndedOnServer:
                return StringTable.StringEntry97();
            case LicenseStatus.Licensed:
                return StringTable.StringEntry98();
            case LicenseStatus.LicenseLapsed:
                return StringTable.StringEntry99();
            case LicenseStatus.Revoked:
                return StringTable.StringEntry100();
            default:
                return StringTable.StringEntry89();
        }
    }

    /// <summary>
    /// On equal values the second is returned, which is the same instant.
    /// </summary>
    private static DateTime Earlier(DateTime first, DateTime second) => first < second ? first : second;

    private static DateTime TruncateToSeconds(DateTime value)
    {
        // Treats the input as UTC whatever its Kind and drops the fractional second, so
        // 12:00:05.987 becomes 12:00:05.
        var utc = new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
        return DateTimeOffset.FromUnixTimeSeconds(utc.ToUnixTimeSeconds()).UtcDateTime;
    }

    /// <summary>
    /// The attribute strings are the serialized keys. Changing one means values stored under the
    /// old key are no longer read into that property.
    /// </summary>
    public sealed class LicenseRecord
    {
        [JsonPropertyName("k")] public string? LicenseKey { get; set; }
        [JsonPropertyName("i")] public string? InstallId { get; set; }
        [JsonPropertyName("m")] public string? Customer { get; set; }
        [JsonPropertyName("al")] public int ActivationLimit { get; set; }
        [JsonPropertyName("au")] public int ActivationsUsed { get; set; }
        [JsonPropertyName("vn")] public string? VersionName { get; set; }
        [JsonPropertyName("tm")] public bool TrialMode { get; set; }
        [JsonPropertyName("ao")] public DateTime? ActivatedOn { get; set; }
        [JsonPropertyName("lv")] public DateTime? LastVerifiedOn { get; set; }
        /// <summary>
        /// Set at the first rejection by the licence service; while present, RefreshStatus reports
        /// LicenseLapsed instead of Licensed.
        /// </summary>
        [JsonPropertyName("rs")] public DateTime? RetryAfter { get; set; }
        [JsonPropertyName("lo")] public bool IsRevoked { get; set; }
        [JsonPropertyName("ts")] public DateTime? TrialStartedOn { get; set; }
        [JsonPropertyName("tv")] public bool TrialVerified { get; set; }
        [JsonPropertyName("tk")] public bool TrialEnded { get; set; }
        /// <summary>
        /// The last trial day count reported by SaveDaysLeftSnapshot, kept so each count is
        /// reported once.
        /// </summary>
        [JsonPropertyName("tw")] public int? LastDaysLeft { get; set; }
    }

    public enum LicenseStatus
    {
        /// <summary>
        /// NotStarted is 0, so the status field's default before the first refresh is NotStarted.
        /// </summary>
        NotStarted = 0,
        Trial = 1,
        TrialExpired = 2,
        TrialEndedOnServer = 3,
        Licensed = 4,
        LicenseLapsed = 5,
        Revoked = 6,
    }
}
