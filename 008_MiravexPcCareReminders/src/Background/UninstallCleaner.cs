/*
 * Runs an uninstall cleanup that always makes a full pass, even if some steps fail. It unregisters
 * each scheduled task, withdraws notifications, removes the app registration, disables the startup
 * entry and deletes the listed files, in that fixed order. Each step catches only the exception
 * types named beside it and records them as a warning, so a failure in one step never skips the
 * steps after it. Any other exception type escapes and ends the pass. Warnings are written to the
 * log only once every step has run, and the same list goes into the returned report.
 */
using System.IO;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Startup;
using Miravex.PcCare.Reminders.Upgrade;
using Miravex.PcCare.Scheduling;

namespace Miravex.PcCare.Reminders.Background;

/// <summary>
/// Cleans up Miravex PC Care's reminders when the app is uninstalled or reset.
/// </summary>
public sealed class UninstallCleaner
{
    private readonly IReadOnlyList<IScheduledTaskService> _tasks;
    private readonly IAppRegistration _registration;
    private readonly INotificationSender? _sender;
    private readonly Core.Logging.IAppLog _log;
    private readonly IReadOnlyList<string> _files;
    private readonly StartWithWindows? _startup;

    /// <summary>
    /// Creates a cleaner from explicit dependencies.
    /// </summary>
    public UninstallCleaner(
        IReadOnlyList<IScheduledTaskService> tasks,
        IAppRegistration registration,
        INotificationSender? sender,
        Core.Logging.IAppLog log,
        IReadOnlyList<string>? files = null,
        StartWithWindows? startup = null)
    {
        _startup = startup;
        _tasks = tasks;
        _registration = registration;
        _sender = sender;
        _log = log;
        // A null file list becomes an empty one, so the delete loop in Run needs no null check.
        _files = files ?? [];
    }

    /// <summary>
    /// Runs a best-effort cleanup pass over tasks, notifications, and settings.
    /// </summary>
    public UninstallReport Run()
    {
        var unregisteredTasks = new List<string>();
        var cleanupWarnings = new List<string>();

        foreach (var task in _tasks)
        {
            try
            {
                task.Unregister();
                // The name is added only after Unregister returns, so the report lists just the
                // tasks that were removed; a task that failed shows up in the warnings instead.
                unregisteredTasks.Add(task.TaskName);
            }
            catch (Exception ex)
                when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException
                or InvalidOperationException)
            {
                cleanupWarnings.Add(task.TaskName + ": " + ex.Message);
            }
        }

        var removedNotifications = false;
        try
        {
            _sender?.RemoveAll();
            // This stays false when no sender was supplied, so the report never claims that
            // notifications were withdrawn when there was nothing to withdraw them with.
            removedNotifications = _sender is not null;
        }
        catch (Exception ex)
            when (ex is System.Runtime.InteropServices.COMException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            cleanupWarnings.Add("Notifications: " + ex.Message);
        }

        var removedRegistration = false;
        try
        {
            _registration.Remove();
            removedRegistration = true;
        }
        catch (Exception ex)
            when (ex is UnauthorizedAccessException or IOException or
            System.Security.SecurityException)
        {
            cleanupWarnings.Add("Registration: " + ex.Message);
        }

        // Best-effort, same as the rest: a startup entry that cannot be removed
        // must not block the uninstall it is running under.
        try
        {
            _startup?.Disable();
        }
        catch (Exception ex)
            when (ex is UnauthorizedAccessException or IOException or
            System.Security.SecurityException)
        {
            cleanupWarnings.Add("Startup entry: " + ex.Message);
        }

        foreach (var path in _files)
        {
            try
            {
                // A path that is already gone, including one whose folder is missing, is passed
                // over without a warning.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the file name goes into the warning, not the full path.
                cleanupWarnings.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }

        // Each warning is logged in the order its step ran, with a shared prefix.
        foreach (var warning in cleanupWarnings)
        {
            _log.Warn("Uninstall cleanup: " + warning);
        }

        return new UninstallReport(
            unregisteredTasks,
            cleanupWarnings,
            removedNotifications,
            removedRegistration);
    }
}
