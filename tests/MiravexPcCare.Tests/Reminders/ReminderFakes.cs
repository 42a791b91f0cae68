using Miravex.PcCare.Core.Concurrency;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Diagnostics;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Reminders.Background;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Startup;
using Miravex.PcCare.Scheduling;

namespace Miravex.PcCare.Tests.Reminders;

internal sealed class FakeClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Tests set Now to move time, and every reader of the provider sees the change at once.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
    /// <summary>
    /// Local time is UTC, so the hours of day in schedules match the UTC instants the tests build.
    /// </summary>
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}

internal sealed class FakeLog : IAppLog
{
    public List<string> Lines { get; } = [];
    /// <summary>
    /// All three levels go to one list as bare messages, and any exception passed to Error is
    /// dropped.
    /// </summary>
    public void Info(string message) => Lines.Add(message);
    public void Warn(string message) => Lines.Add(message);
    public void Error(string message, Exception? exception = null) => Lines.Add(message);
}

internal sealed class FakeStatus(SubscriptionStatus status) : ISubscriptionStatusChecker
{
    public SubscriptionStatus Current { get; set; } = status;
    /// <summary>
    /// Returns whatever Current holds at call time as an already completed task, so tests can
    /// change the status between calls.
    /// </summary>
    public Task<SubscriptionStatus> CheckAsync(CancellationToken cancellationToken) => Task.FromResult(Current);
}

internal sealed class FakeSecurity : ISecurityActivity
{
    public bool IsSecurityOperationActive { get; set; }
    /// <summary>
    /// No threat is ever reported, so only IsSecurityOperationActive steers callers.
    /// </summary>
    public DateTimeOffset? LastThreatReportedAt => null;
}

internal sealed class FakeSender : INotificationSender
{
    public NotificationAvailability Availability { get; set; } = NotificationAvailability.Allowed;
    public List<NotificationRequest> Shown { get; } = [];
    public List<string> Removed { get; } = [];
    public NotificationAvailability GetAvailability() => Availability;
    public void Show(NotificationRequest request) => Shown.Add(request);
    public void RemoveGroup(string group) => Removed.Add(group);
    /// <summary>
    /// Clearing everything is recorded as "*" next to any group names.
    /// </summary>
    public void RemoveAll() => Removed.Add("*");
}

internal sealed class FakeStartupRegistry : IStartupRegistry
{
    public Dictionary<string, string> Run { get; } = [];
    /// <summary>
    /// Null until a test sets it.
    /// </summary>
    public bool? Approved { get; set; }
    public Exception? Refuse { get; set; }
    public string? GetRunValue(string name) => Run.GetValueOrDefault(name);
    /// <summary>
    /// With Refuse set, writing and deleting throw before the Run list changes. Reads keep working.
    /// </summary>
    public void SetRunValue(string name, string command) => Run[name] = Refuse is null ? command : throw Refuse;
    public void DeleteRunValue(string name) { if (Refuse is not null) throw Refuse; Run.Remove(name); }
    public bool? IsApprovedByWindows(string name) => Approved;
}

internal sealed class FakeTask(string name, bool exists = true, Exception? fail = null) : IScheduledTaskService
{
    public bool Exists { get; private set; } = exists;
    public string? Registered { get; private set; }
    public string TaskName => name;
    /// <summary>
    /// A fail exception makes Register and Unregister throw before any state changes.
    /// </summary>
    public void Register(string taskXml) { if (fail is not null) throw fail; Registered = taskXml; Exists = true; }
    public void Unregister() { if (fail is not null) throw fail; Exists = false; }
    public ScheduledTaskStatus GetStatus() =>
        new(Exists ? ScheduledTaskState.Ready : ScheduledTaskState.NotRegistered, null, null, null);
    public void RunNow() { }
    public void Validate(string taskXml) { }
}

internal sealed class FakeRegistration : IAppRegistration
{
    /// <summary>
    /// Starts registered so that Remove can be observed.
    /// </summary>
    public bool Registered { get; private set; } = true;
    public void EnsureRegistered() => Registered = true;
    public void Remove() => Registered = false;
}

internal sealed class FakeSettings : ISettingsStore
{
    public AppSettings Current { get; } = new();
    public event EventHandler? Saved;
    /// <summary>
    /// Saving only raises Saved. Current is the same object the tests edit directly.
    /// </summary>
    public void Save() => Saved?.Invoke(this, EventArgs.Empty);
}

internal sealed class FakeEntitlements(bool subscriber) : IEntitlementService
{
    /// <summary>
    /// A subscriber gets an active Subscriber entitlement and anyone else gets Locked.
    /// </summary>
    public Entitlement Current { get; } = subscriber ? new(EntitlementLevel.Subscriber, null, "active") : Entitlement.Locked;
    /// <summary>
    /// Handlers are accepted and dropped, so Changed is never raised.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }
}

internal sealed class FakeMetrics : ISystemMetrics
{
    public List<DriveSpace> Drives { get; } = [];
    /// <summary>
    /// Returns the live list, so replacements made by tests show on the next call. CPU, memory and
    /// path queries report nothing.
    /// </summary>
    public IReadOnlyList<DriveSpace> GetFixedDrives() => Drives;
    public double? SampleCpuPercent() => null;
    public MemorySnapshot? GetMemory() => null;
    public long? GetFreeBytesForPath(string path) => null;
}

internal static class TestProduct
{
    /// <summary>
    /// PriceSummary is the text the upgrade tests expect at the start of a price disclosure.
    /// </summary>
    public static ProductConfiguration Config { get; } = new()
    {
        ProductName = "Miravex PC Care", PublisherName = "Miravex", SubscriptionPlanName = "Premium",
        PriceSummary = "$5/month", TrialDays = 7, Plans = [], ApiBaseUrl = "https://api.test/", WebsiteUrl = "https://web.test/",
        PrivacyPolicyUrl = "https://web.test/privacy", TermsUrl = "https://web.test/terms", SupportEmail = "help@web.test",
        SupportPhone = new SupportPhoneConfiguration(), LicensePublicKeyPem = "",
        UpdateManifestUrl = "https://updates.test/manifest.json", AllowedUpdateHosts = ["updates.test"],
        RequireSignedUpdates = true,
    };
}
