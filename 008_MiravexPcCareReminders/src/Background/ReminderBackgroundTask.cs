using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Reminders.Upgrade;
using Miravex.PcCare.Scheduling;

namespace Miravex.PcCare.Reminders.Background;

/// <summary>
/// Owns the single scheduled task that keeps reminders running: if reminders and maintenance alerts both need
/// the app running, they both just use this one.
/// </summary>
public sealed class ReminderBackgroundTask(
    IScheduledTaskService task,
    IAppRegistration registration,
    Func<string> buildTaskXml,
    IAppLog log)
{
    /// <summary>whether the task should exist at all: any reason to keep the app reachable on its own.</summary>
    public static bool IsNeeded(bool windowsRemindersEnabled, bool lowStorageAlertsActive) =>
        windowsRemindersEnabled || lowStorageAlertsActive;

    /// <summary>returns false when Task Scheduler refused, so the caller can say "still off" instead of lying.</summary>
    public bool Sync(bool needed)
    {
        // only scheduler, permission, state and IO failures are turned into false; any other
        // exception reaches the caller.
        try
        {
            if (needed)
            {
                // the app registration is ensured before the task is registered.
                registration.EnsureRegistered();
                // the task is registered from freshly built XML on every sync where it is needed,
                // not only when it is missing.
                task.Register(buildTaskXml());
                return true;
            }
            // removal is attempted only when the task exists, so syncing with nothing needed and
            // no task present changes nothing and logs nothing.
            if (task.GetStatus().Exists)
            {
                task.Unregister();
                log.Info("Notifications task removed: no reminders or alerts are turned on.");
            }
            return true;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or UnauthorizedAccessException or InvalidOperationException or IOException)
        {
            log.Error("Couldn't update the notifications task", ex);
            return false;
        }
    }
}

/// <summary>
/// The single place where upgrade reminders and low-storage alerts meet when deciding about the background task.
/// <see cref="WouldHaveBeenNeeded"/> reports whether either of them would keep the task; <see cref="Sync"/> removes it.
/// </summary>
public sealed class ReminderBackgroundSync
{
    private readonly ReminderBackgroundTask _task;
    private readonly UpgradeReminderService _reminders;
    private readonly ISettingsStore _settings;
    private readonly IEntitlementService _entitlements;

    public ReminderBackgroundSync(ReminderBackgroundTask task, UpgradeReminderService reminders, ISettingsStore settings, IEntitlementService entitlements)
    {
        _task = task;
        _reminders = reminders;
        _settings = settings;
        _entitlements = entitlements;
    }

    /// <summary>
    /// low-storage alerts count only while they are enabled and the user is a subscriber, the same
    /// gate CheckAndNotify applies before sending.
    /// </summary>
    public bool WouldHaveBeenNeeded => ReminderBackgroundTask.IsNeeded(
        _reminders.State.WindowsRemindersEnabled,
        _settings.Current.LowStorageAlerts.Enabled && _entitlements.Current.IsSubscriber);

    /// <summary>always false: the task is not kept. See <see cref="ReminderBackgroundTask"/>.</summary>
    public bool IsNeeded => false;

    public bool Sync() => _task.Sync(false);
}
