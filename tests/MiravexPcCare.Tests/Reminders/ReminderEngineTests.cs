/*
 * Drives ReminderStore and ReminderPolicy through simulated days and checks which reminder, if
 * any, each delivery pass yields. The store keeps settings and a delivery ledger in two JSON files
 * in a temp folder. At moves the shared FakeClock, builds a ReminderContext from its flags and
 * asks the store to decide with the policy. The ledger persists between calls, so earlier
 * deliveries, snoozes and suppressions shape later answers, and each test's steps must stay in
 * order. Hours count from midnight on 5 March UTC, so 34.1 is 10:06 the next day.
 */
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Reminders.Scheduling;

namespace Miravex.PcCare.Tests.Reminders;

public sealed class ReminderEngineTests : IDisposable
{
    // Wednesday 5 March 2025, midnight UTC; the default cleanup reminder is once a day at 10:00.
    private static readonly DateTimeOffset Day = new(2025, 3, 5, 0, 0, 0, TimeSpan.Zero);

    private readonly TempFolder _temp = new();
    private readonly FakeClock _clock = new(Day);
    private readonly ReminderStore _store;

    /// <summary>
    /// Settings and ledger live in separate files, both stamped by the clock the tests move.
    /// </summary>
    public ReminderEngineTests() => _store = new ReminderStore(
        new LockedJsonFile<ReminderSettings>(_temp.File("reminders.json")),
        new LockedJsonFile<ReminderLedger>(_temp.File("reminder-ledger.json")), _clock);

    public void Dispose() => _temp.Dispose();

    /// <summary>One pass of the delivery agent at <paramref name="hours"/> after midnight on the first day.</summary>
    private ReminderDecision At(double hours, ReminderAccess access = ReminderAccess.Subscribed, bool inApp = false,
        DateTimeOffset? trialEndsAt = null, bool support = false, bool busy = false, bool windowsOff = false)
    {
        // The clock moves before settings are read, so the store and the context see the same
        // instant.
        _clock.Now = Day.AddHours(hours);
        ReminderSettings settings = _store.Settings;
        var context = new ReminderContext
        {
            Now = _clock.Now, Zone = TimeZoneInfo.Utc, Access = access, TrialEndsAt = trialEndsAt, AppInForeground = inApp,
            Busy = busy, WindowsAllowsNotifications = !windowsOff, SupportOffersAllowed = support,
        };
        // The first lambda returns the ledger it is given unchanged. The second gets the policy's
        // decision from the settings, that ledger and the context.
        return _store.Decide(l => l, l => ReminderPolicy.Decide(settings, l, context));
    }

    /// <summary>
    /// Pairs category and channel so that one tuple assert checks both.
    /// </summary>
    private static (ReminderCategory?, ReminderChannel) Shown(ReminderDecision d) => (d.Delivered, d.Channel);

    [Fact]
    public void A_due_cleanup_reminder_is_delivered_once_a_day_on_the_channel_in_use()
    {
        // 10.1 is 10:06, just past the 10:00 slot. With the app not in front, the reminder goes
        // out through Windows.
        Assert.Equal((ReminderCategory.Cleanup, ReminderChannel.Windows), Shown(At(10.1)));
        // Later passes on the same day find the slot already delivered.
        Assert.Null(At(10.5).Delivered);
        Assert.Null(At(14.1).Delivered);
        // The next day's slot is delivered in the app because the app is in the foreground.
        Assert.Equal((ReminderCategory.Cleanup, ReminderChannel.InApp), Shown(At(34.1, inApp: true)));
        // With an expired plan, the third day's slot yields nothing.
        Assert.Null(At(58.1, ReminderAccess.Expired).Delivered);
    }

    [Fact]
    public void A_cleanup_done_today_silences_that_day_only()
    {
        // The cleanup is marked done at 09:00, before that day's 10:00 slot.
        _clock.Now = Day.AddHours(9);
        _store.MarkCleanupDone();
        Assert.Null(At(10.1).Delivered);
        Assert.Equal(ReminderCategory.Cleanup, At(34.1).Delivered);
    }

    [Fact]
    public void A_snoozed_cleanup_comes_back_after_the_snooze_and_never_after_turn_off()
    {
        Assert.Equal(ReminderCategory.Cleanup, At(10.1).Delivered);
        _store.SnoozeCleanup(ReminderChannel.Windows);
        // At 11:00 the snooze still holds. By 12:12 the reminder is replayed.
        Assert.Null(At(11).Delivered);
        Assert.Equal(ReminderCategory.Cleanup, At(12.2).Delivered);

        // A replay missed by more than its hour leaves the next day's slot to come as usual.
        Assert.Equal(ReminderCategory.Cleanup, At(34.1).Delivered);
        _store.SnoozeCleanup(ReminderChannel.Windows);
        Assert.Equal(ReminderCategory.Cleanup, At(58.1).Delivered);

        // Turning cleanup reminders off stops them for good, as day four's slot shows.
        _store.TurnOffCleanupReminders(ReminderChannel.Windows);
        Assert.Null(At(82.1).Delivered);
        // Each snooze and the turn-off are queued in the ledger outbox in the order they happened,
        // and deliveries add nothing there.
        Assert.Equal(new[] { "snoozed", "snoozed", "turned_off" }, _store.Ledger.Outbox.Select(e => e.Outcome));
    }

    [Fact]
    public void Do_Not_Disturb_needs_a_paid_plan_and_holds_all_but_the_trial_ended_notice()
    {
        // Do Not Disturb is refused without a verified paid plan. Turning it off at the end needs
        // no such proof.
        Assert.False(_store.SetDoNotDisturb(true, paidVerified: false));
        Assert.True(_store.SetDoNotDisturb(true, paidVerified: true));

        ReminderDecision held = At(10.1);
        Assert.Null(held.Delivered);
        // The held cleanup is listed as suppressed with its reason rather than dropped without
        // trace.
        Assert.Equal(new[] { (ReminderCategory.Cleanup, "do_not_disturb") }, held.Suppressed);
        // The trial-ended notice still gets through Do Not Disturb at noon.
        Assert.Equal(ReminderCategory.TrialEnded, At(12, ReminderAccess.Expired, trialEndsAt: Day).Delivered);
        Assert.True(_store.SetDoNotDisturb(false, paidVerified: false));
    }

    [Fact]
    public void Overnight_hours_hold_other_Windows_reminders_but_not_cleanup_or_the_app()
    {
        // A 22:00 cleanup slot falls in overnight hours, yet at 22:06 it is still delivered
        // through Windows.
        _store.ChangeSettings(s => s with { CleanupTimes = [new TimeOnly(22, 0)] });
        Assert.Equal((ReminderCategory.Cleanup, ReminderChannel.Windows), Shown(At(22.1)));
        // At 23:00 the next night, a support reminder for an expired plan is held on Windows. Half
        // an hour later, with the app in front, it shows in the app.
        Assert.Null(At(47, ReminderAccess.Expired, support: true).Delivered);
        Assert.Equal((ReminderCategory.Support, ReminderChannel.InApp), Shown(At(47.5, ReminderAccess.Expired, inApp: true, support: true)));
    }

    [Fact]
    public void A_held_cleanup_slot_is_used_up_and_the_reason_recorded()
    {
        _store.ChangeSettings(s => s with
        {
            CleanupMode = CleanupReminderMode.UpToThreeDaily, CleanupTimes = [new(10, 0), new(11, 0), new(14, 0)],
        });
        // Being busy or having Windows notifications off each uses up its slot and records why, so
        // the 11:12 pass yields nothing.
        Assert.Equal(new[] { (ReminderCategory.Cleanup, "busy") }, At(10.1, busy: true).Suppressed);
        Assert.Equal(new[] { (ReminderCategory.Cleanup, "windows_off") }, At(11.1, windowsOff: true).Suppressed);
        Assert.Null(At(11.2).Delivered);
        Assert.Equal(ReminderCategory.Cleanup, At(14.1).Delivered);
        // On day two 10:06 delivers, but 11:06, one hour later, is suppressed as too soon.
        Assert.Equal(ReminderCategory.Cleanup, At(34.1).Delivered);
        Assert.Equal(new[] { (ReminderCategory.Cleanup, "too_soon") }, At(35.1).Suppressed);
    }

    [Fact]
    public void Trial_notices_follow_the_plan_the_daily_cap_and_the_lock_message()
    {
        // The trial ends at midnight on 7 March, which is hour 48.
        DateTimeOffset ends = Day.AddDays(2);
        // The 09:00 countdown uses the day's one notice, so 15:00 gets none until the cap is
        // raised to two.
        Assert.Equal(ReminderCategory.TrialCountdown, At(9, ReminderAccess.Trial, trialEndsAt: ends).Delivered);
        Assert.Null(At(15, ReminderAccess.Trial, trialEndsAt: ends).Delivered);
        _store.ChangeSettings(s => s with { TrialNoticesPerDay = 2 });
        Assert.Equal(ReminderCategory.TrialCountdown, At(15.1, ReminderAccess.Trial, trialEndsAt: ends).Delivered);
        // At 09:00 on 6 March access already reads Expired while the end is still ahead, and no
        // notice comes.
        Assert.Null(At(33, ReminderAccess.Expired, trialEndsAt: ends).Delivered);

        // After the end: one trial-ended notice per end instant, none where the lock message was shown.
        Assert.Equal(ReminderCategory.TrialEnded, At(59, ReminderAccess.Expired, trialEndsAt: ends).Delivered);
        // Three hours after the trial-ended notice nothing repeats for the same end instant.
        Assert.Null(At(62, ReminderAccess.Expired, trialEndsAt: ends).Delivered);
        _store.MarkLockMessageShown(ends.AddHours(1));
        // No notice comes for an end instant whose lock message was shown. A later end instant
        // gets its own notice.
        Assert.Null(At(65, ReminderAccess.Expired, trialEndsAt: ends.AddHours(1)).Delivered);
        Assert.Equal(ReminderCategory.TrialEnded, At(65.1, ReminderAccess.Expired, trialEndsAt: ends.AddHours(2)).Delivered);
    }

    [Fact]
    public void Support_reminders_follow_the_plan_unless_chosen_and_stop_when_turned_off()
    {
        // With default settings a subscriber gets no support reminder, while a trial user does.
        Assert.Null(At(12, ReminderAccess.Subscribed, support: true).Delivered);
        Assert.Equal(ReminderCategory.Support, At(12.1, ReminderAccess.Trial, support: true).Delivered);

        // Once chosen in settings, support reminders reach a subscriber but still not signed-out
        // or offline users.
        _store.ChangeSettings(s => s with { SupportReminders = true });
        Assert.Null(At(36, ReminderAccess.SignedOut, support: true).Delivered);
        Assert.Null(At(36.1, ReminderAccess.Offline, support: true).Delivered);
        Assert.Equal(ReminderCategory.Support, At(36.2, ReminderAccess.Subscribed, support: true).Delivered);

        // Turning them off from the app blocks even the trial case that delivered before.
        _store.TurnOffSupportReminders(ReminderChannel.InApp);
        Assert.Null(At(60, ReminderAccess.Trial, support: true).Delivered);
    }

    [Fact]
    public void A_custom_quiet_window_becomes_Do_Not_Disturb_once()
    {
        // Migration turns the custom window into Do Not Disturb, records its source and a notice,
        // and clears the old start. A second call finds nothing left to do and returns false.
        _store.ChangeSettings(s => s with { QuietHoursStart = new(22, 0), QuietHoursEnd = new(7, 0) });
        Assert.True(_store.MigrateQuietHours());
        Assert.False(_store.MigrateQuietHours());
        ReminderSettings settings = _store.Settings;
        Assert.Equal((true, "quiet_hours_migration", "dnd_on", null), (settings.DoNotDisturbOn,
            settings.DoNotDisturb!.Source, settings.QuietHoursNotice, settings.QuietHoursStart));
    }
}
