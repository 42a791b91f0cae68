/*
 * Checks start-with-Windows handling, the stored startup preference, uninstall cleanup and the
 * background reminder task sync, using fake registry, task and notification services.
 * StartWithWindows owns one Run entry named MiravexPcCare and takes its state from that entry plus
 * Windows approval. Uninstall cleanup must carry on past a failing step and report it. The
 * background sync is expected to remove the notifications task rather than register it.
 */
using System.Runtime.InteropServices;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Reminders.Background;
using Miravex.PcCare.Reminders.Startup;
using Miravex.PcCare.Reminders.Upgrade;
using Miravex.PcCare.Scheduling;

namespace Miravex.PcCare.Tests.Reminders;

public sealed class StartupAndUninstallTests : IDisposable
{
    private const string Exe = @"C:\Program Files\Miravex\PcCare.exe";

    private readonly TempFolder _temp = new();
    private readonly FakeStartupRegistry _registry = new();
    private readonly FakeLog _log = new();
    private readonly StartWithWindows _startup;

    /// <summary>
    /// The helper is bound to a fixed install path, which decides what counts as its own Run entry.
    /// </summary>
    public StartupAndUninstallTests() => _startup = new StartWithWindows(_registry, Exe);

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void Start_with_Windows_writes_the_tray_command_and_reads_Windows_approval()
    {
        Assert.Equal(StartupState.Off, _startup.State);
        _startup.Enable();
        // The command is the quoted exe path followed by --tray.
        Assert.Equal($"\"{Exe}\" --tray", _registry.Run["MiravexPcCare"]);
        Assert.Equal(StartupState.On, _startup.State);
        // An entry that Windows has not approved reads as OffInWindows even though the value is
        // present.
        _registry.Approved = false;
        Assert.Equal(StartupState.OffInWindows, _startup.State);

        // An entry pointing at another copy of the exe reads as Off, yet Disable still removes it.
        _registry.Run["MiravexPcCare"] = @"""D:\Old\PcCare.exe"" --tray";
        Assert.Equal(StartupState.Off, _startup.State);
        _startup.Disable();
        Assert.Empty(_registry.Run);
    }

    [Fact]
    public void The_startup_choice_is_recorded_only_once_Windows_took_it()
    {
        var clock = new FakeClock(new DateTimeOffset(2025, 3, 5, 12, 0, 0, TimeSpan.Zero));
        var preference = new StartupPreference(_startup, new LockedJsonFile<StartupChoice>(_temp.File("startup.json")), clock);
        Assert.Null(preference.Choice);

        _registry.Approved = false;
        // Set still returns OffInWindows when Windows disapproves, but the choice is stored with
        // its source and the clock's time.
        Assert.Equal(StartupState.OffInWindows, preference.Set(true));
        Assert.Equal(new StartupChoice { Enabled = true, Source = "settings", ChangedAt = clock.Now }, preference.Choice);

        // When the registry refuses, Set throws and the stored choice keeps Enabled true, so a
        // choice is saved only after the write succeeds.
        _registry.Refuse = new UnauthorizedAccessException();
        Assert.Throws<UnauthorizedAccessException>(() => preference.Set(false));
        Assert.True(preference.Choice?.Enabled);
    }

    [Fact]
    public void Uninstall_removes_tasks_registration_toasts_files_and_the_startup_entry_past_a_failure()
    {
        var registration = new FakeRegistration();
        var sender = new FakeSender();
        string kept = _temp.File("messages.json");
        File.WriteAllText(kept, "{}");
        _startup.Enable();
        // Removing the cleanup task throws, while the notifications task comes off normally.
        IScheduledTaskService[] tasks = [new FakeTask("cleanup", fail: new COMException("denied")), new FakeTask("notifications")];

        UninstallReport report = new UninstallCleaner(tasks, registration, sender, _log,
            [kept, _temp.File("missing.json")], _startup).Run();

        // Only the task that came off is listed. The failure appears as name and message and is
        // logged with the uninstall prefix.
        Assert.Equal(new[] { "notifications" }, report.TasksRemoved);
        Assert.Equal(new[] { "cleanup: denied" }, report.Problems);
        // The run still clears all toasts and removes the registration. It deletes the existing
        // file, skips the missing one without a problem entry, and removes the startup entry.
        Assert.Equal((true, true, false, false), (report.NotificationsCleared, report.RegistrationRemoved, registration.Registered, File.Exists(kept)));
        Assert.Equal(new[] { "*" }, sender.Removed);
        Assert.Empty(_registry.Run);
        Assert.Contains("Uninstall cleanup: cleanup: denied", _log.Lines);
    }

    [Fact]
    public void The_background_sync_only_ever_removes_the_notifications_task()
    {
        var task = new FakeTask("notifications");
        var registration = new FakeRegistration();
        var reminders = new UpgradeReminderService(new LockedJsonFile<UpgradeReminderState>(_temp.File("upgrade-reminders.json")),
            new FakeStatus(SubscriptionStatus.Locked), TestProduct.Config, _log);
        reminders.SetWindowsReminders(true);
        var sync = new ReminderBackgroundSync(new ReminderBackgroundTask(task, registration, () => "<Task/>", _log),
            reminders, new FakeSettings(), new FakeEntitlements(subscriber: true));

        // The sync reports that the task would have been needed, yet after Sync the task is gone
        // and was never registered.
        Assert.True(sync.WouldHaveBeenNeeded);
        Assert.True(sync.Sync());
        Assert.Equal((false, null), (task.Exists, task.Registered));

        // A task service that throws makes Sync return false instead of throwing.
        var refused = new ReminderBackgroundTask(new FakeTask("n", fail: new COMException()), registration, () => "<Task/>", _log);
        Assert.False(refused.Sync(true));
    }
}
