/*
 * Checks the low-storage alert service and the toast XML built for reminders and alerts. Every
 * LowStorageAlertService made by Service reads the same alerts.json in a temp folder, so alert
 * history carries over from one instance to the next. Drive C: starts at 5 GB free of 100 GB and
 * D: at 1 GB free. The tests move the clock, free space or notification availability between calls
 * and count the toasts that CheckAndNotify reports.
 */
using System.Xml.Linq;
using Miravex.PcCare.Core.Diagnostics;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Reminders.Maintenance;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Scheduling;

namespace Miravex.PcCare.Tests.Reminders;

public sealed class AlertAndToastTests : IDisposable
{
    /// <summary>
    /// One binary gigabyte is 2^30 = 1,073,741,824 bytes, so 5 * Gb is a byte count as DriveSpace
    /// takes it.
    /// </summary>
    private const long Gb = 1L << 30;
    private static readonly DateTimeOffset Now = new(2025, 3, 5, 12, 0, 0, TimeSpan.Zero);

    private readonly TempFolder _temp = new();
    private readonly FakeClock _clock = new(Now);
    private readonly FakeSettings _settings = new();
    private readonly FakeMetrics _metrics = new();
    private readonly FakeSender _sender = new();

    public AlertAndToastTests()
    {
        // Alerts are switched on in settings, so the tests vary only plan, drive space, clock and
        // availability.
        _settings.Current.LowStorageAlerts.Enabled = true;
        _metrics.Drives.Add(new DriveSpace("C:", "System", "NTFS", 100 * Gb, 5 * Gb));
        _metrics.Drives.Add(new DriveSpace("D:", "Data", "NTFS", 100 * Gb, 1 * Gb));
    }

    public void Dispose() => _temp.Dispose();

    private LowStorageAlertService Service(bool subscriber) => new(_settings, _metrics, new FakeEntitlements(subscriber),
        new LockedJsonFile<LowStorageAlertState>(_temp.File("alerts.json")), new FakeLog(), _clock);

    /// <summary>
    /// Puts a copy of the drive with new free bytes at the same list index, which GetFixedDrives
    /// returns as is. The drive name must already be in the list.
    /// </summary>
    private void SetFree(string drive, long free) =>
        _metrics.Drives[_metrics.Drives.FindIndex(d => d.Name == drive)] = _metrics.Drives.Find(d => d.Name == drive)! with { FreeBytes = free };

    [Fact]
    public void A_subscriber_below_the_threshold_is_alerted_once_a_week_and_a_non_subscriber_never()
    {
        // A non-subscriber gets no toast, and this check leaves the subscriber's first alert still
        // due on the shared state file.
        Assert.Equal(0, Service(subscriber: false).CheckAndNotify(_sender, "C:"));
        Assert.Empty(_sender.Shown);

        LowStorageAlertService service = Service(subscriber: true);
        Assert.Equal(1, service.CheckAndNotify(_sender, "C:"));
        Assert.Equal(("Drive C: is getting full", "miravex-pccare://open"), (_sender.Shown[0].Title, _sender.Shown[0].LaunchUri));
        // A second check at the same instant is held. Exactly seven days later the drive alerts
        // again.
        Assert.Equal(0, service.CheckAndNotify(_sender, "C:"));
        _clock.Now = Now.AddDays(7);
        Assert.Equal(1, service.CheckAndNotify(_sender, "C:"));
    }

    [Fact]
    public void A_blocked_alert_stays_due_and_a_recovered_drive_alerts_afresh()
    {
        LowStorageAlertService service = Service(subscriber: true);
        _sender.Availability = NotificationAvailability.DisabledByUser;
        // While the user has notifications off nothing is sent, and the attempt does not use up
        // the alert: allowing them at the same instant sends it.
        Assert.Equal(0, service.CheckAndNotify(_sender, "C:"));
        _sender.Availability = NotificationAvailability.Allowed;
        Assert.Equal(1, service.CheckAndNotify(_sender, "C:"));

        // Recovering to 50 GB and dropping back to 5 GB clears the hold. AllDrives also brings in
        // D: at 1 GB, so both drives alert and the count is 2.
        SetFree("C:", 50 * Gb);
        Assert.Equal(0, service.CheckAndNotify(_sender, "C:"));
        SetFree("C:", 5 * Gb);
        _settings.Current.LowStorageAlerts.AllDrives = true;
        Assert.Equal(2, service.CheckAndNotify(_sender, "C:"));
    }

    [Fact]
    public void A_reminder_toast_launches_its_links_by_protocol_and_stays_until_acted_on()
    {
        // A trial countdown ending two days after Now is rendered by ToastXml and parsed back so
        // its attributes can be read.
        XElement toast = XElement.Parse(ToastXml.Build(ReminderNotifications.TrialCountdown(Now.AddDays(2), Now, TimeZoneInfo.Utc)));
        Assert.Equal(("miravex-pccare://premium", "protocol", "reminder"),
            ((string?)toast.Attribute("launch"), (string?)toast.Attribute("activationType"), (string?)toast.Attribute("scenario")));
        Assert.Equal(3, toast.Descendants("text").Count());
        // The buttons, in order, are: open premium, a system dismiss, and the trial-notice
        // settings link.
        Assert.Equal(
            new[] { "protocol miravex-pccare://premium", "system dismiss", "protocol miravex-pccare://settings/trial-notices" },
            toast.Descendants("action").Select(a => $"{a.Attribute("activationType")?.Value} {a.Attribute("arguments")?.Value}"));

        XElement alert = XElement.Parse(ToastXml.Build(LowStorageAlertService.Create(_metrics.Drives[0], Now)));
        // Unlike the countdown, the storage alert has no reminder scenario attribute and only two
        // text lines.
        Assert.Null(alert.Attribute("scenario"));
        Assert.Equal(2, alert.Descendants("text").Count());
    }
}
