using System.Globalization;
using Miravex.PcCare.Core.Diagnostics;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Reminders.Notifications;

namespace Miravex.PcCare.Reminders.Maintenance;

/// <summary>per-drive memory of whether the space was already low, and when we last nagged about it.</summary>
public sealed class DriveAlertState
{
    public bool WasBelow { get; set; }
    public DateTimeOffset? LastAlertAt { get; set; }
}

public sealed class LowStorageAlertState
{
    /// <summary>keyed by drive letter, e.g. "C:".</summary>
    public Dictionary<string, DriveAlertState> Drives { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Tells a subscriber their disk is filling up. One message per drive per dip, at most weekly while it stays full,
/// and only while the condition is real: "drive gone" never counts as "drive fine", and a message the user can't act
/// on (notifications blocked) isn't sent at all.
/// </summary>
public sealed class LowStorageAlertService
{
    public static readonly TimeSpan RepeatInterval = TimeSpan.FromDays(7);

    private readonly ISettingsStore _settings;
    private readonly ISystemMetrics _metrics;
    private readonly IEntitlementService _entitlements;
    private readonly LockedJsonFile<LowStorageAlertState> _state;
    private readonly IAppLog _log;
    private readonly TimeProvider _time;

    public LowStorageAlertService(ISettingsStore settings, ISystemMetrics metrics, IEntitlementService entitlements,
        LockedJsonFile<LowStorageAlertState> state, IAppLog log, TimeProvider? time = null)
    {
        _settings = settings;
        _metrics = metrics;
        _entitlements = entitlements;
        _state = state;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>returns how many drives produced a message.</summary>
    public int CheckAndNotify(INotificationSender sender, string? systemDrive = null)
    {
        var options = _settings.Current.LowStorageAlerts;
        if (!options.Enabled || !_entitlements.Current.IsSubscriber)
        {
            return 0;
        }

        // the drive name is the path root with its backslash trimmed, e.g. "C:\" becomes "C:", to
        // match drive names like "C:"; "C:" is used when the root can't be found.
        systemDrive ??= (Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\');

        // drives reporting zero total bytes are dropped here, so the percentage below never
        // divides by zero.
        var drives = _metrics.GetFixedDrives()
            .Where(d => options.AllDrives || d.Name.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
            .Where(d => d.TotalBytes > 0)
            .ToList();

        // check what we're able to do *before* deciding to stay quiet about a drive, so a blocked notification setup doesn't swallow the alert
        var canNotify = sender.GetAvailability() == NotificationAvailability.Allowed;
        // the threshold is clamped to 1–90, so a setting of 0 still alerts below 1% free and 95
        // alerts below 90%.
        var threshold = Math.Clamp(options.ThresholdPercent, 1, 90);

        var toSend = _state.WithLock(current =>
        {
            var now = _time.GetUtcNow();
            var due = new List<DriveSpace>();
            foreach (var drive in drives)
            {
                // a drive with no saved state starts as not below and never alerted, so its first
                // dip always counts as new.
                var slot = current.Drives.TryGetValue(drive.Name, out var existing) ? existing : new DriveAlertState();
                var freePercent = 100.0 * drive.FreeBytes / drive.TotalBytes;

                // a dip is sent when it is new, has no recorded alert, or the last alert is at
                // least seven days old. While notifications are blocked nothing is recorded, so
                // the alert stays due until it can be shown. A drive that is not reported is never
                // visited, so its saved state is left alone.
                if (freePercent >= threshold)
                {
                    // back above the line: forget it, so the next dip is a fresh message rather than a repeat
                    slot.WasBelow = false;
                }
                else if (canNotify && (!slot.WasBelow || slot.LastAlertAt is null || now - slot.LastAlertAt.Value >= RepeatInterval))
                {
                    slot.WasBelow = true;
                    slot.LastAlertAt = now;
                    due.Add(drive);
                }
                // written back even when unchanged, so a new drive gets an entry.
                current.Drives[drive.Name] = slot;
            }
            return (current, due);
        });

        // messages are shown after the state is saved and the lock is released; a failure in Show
        // leaves the drive marked as already alerted.
        foreach (var drive in toSend)
        {
            sender.Show(Create(drive, _time.GetUtcNow()));
            _log.Info($"Low-storage alert sent for {drive.Name}.");
        }
        return toSend.Count;
    }

    public static NotificationRequest Create(DriveSpace drive, DateTimeOffset now)
    {
        // rounded to a whole percent in the user's culture, e.g. 12 GB free of 250 GB gives "5".
        var percentFree = (100.0 * drive.FreeBytes / drive.TotalBytes).ToString("0", CultureInfo.CurrentCulture);
        return new NotificationRequest(
            Tag: "low-storage-" + drive.Name.TrimEnd(':'),
            Group: "maintenance",
            Title: $"Drive {drive.Name} is getting full",
            Body: $"{Format.Bytes(drive.FreeBytes)} free ({percentFree}% of {Format.Bytes(drive.TotalBytes)}). Open PC Care to see what's using space.",
            Detail: null,
            LaunchUri: "miravex-pccare://open",
            Actions: [new NotificationAction("Open PC Care", "miravex-pccare://open")],
            Silent: false,
            ExpiresAt: now.AddDays(2));
    }
}
