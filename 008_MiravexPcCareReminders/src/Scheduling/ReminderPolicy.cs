/*
 * Decides, at each check, which single reminder notification to deliver, if any, and on which
 * channel. It returns the updated ledger for the caller to persist. Decide prunes old deliveries
 * and collects due categories through the private Due helpers, in the fixed priority order trial
 * ended, trial countdown, cleanup, support, subscription. It then applies Do Not Disturb and a
 * chain of blocking checks before recording the first candidate as delivered. The ledger is never
 * mutated: each step builds a new copy with a with-expression. LocalDate and ToInstant map between
 * instants and the user's local calendar, which the daily caps and cleanup slots depend on.
 */
namespace Miravex.PcCare.Reminders.Scheduling;

public static class ReminderPolicy
{
    /// <summary>Second reminder only when this much later in the day than the first.</summary>
    public static readonly TimeSpan MinimumGap = TimeSpan.FromHours(2);
    /// <summary>
    /// How long after its scheduled instant a cleanup slot or snooze expiry still counts as due.
    /// </summary>
    public static readonly TimeSpan SlotWindow = TimeSpan.FromHours(1);
    public static readonly TimeSpan SnoozeLength = TimeSpan.FromHours(2);
    /// <summary>
    /// Countdown notices start only once the trial end is at most this far away.
    /// </summary>
    public static readonly TimeSpan TrialCountdownWindow = TimeSpan.FromDays(3);
    /// <summary>
    /// Minimum spacing between two countdown notices on the same local day.
    /// </summary>
    public static readonly TimeSpan SecondTrialNoticeGap = TimeSpan.FromHours(6);
    public static readonly TimeSpan TrialEndedNoticeWindow = TimeSpan.FromDays(3);
    public static readonly TimeOnly SupportEarliest = new(10, 0);
    /// <summary>
    /// Together with OvernightEnd this window wraps midnight, covering 21:00 up to but not
    /// including 08:00 local time.
    /// </summary>
    public static readonly TimeOnly OvernightStart = new(21, 0);
    public static readonly TimeOnly OvernightEnd = new(8, 0);
    /// <summary>
    /// Deliveries older than this are dropped at the start of every Decide, which also bounds the
    /// per-day counts below.
    /// </summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(8);
    /// <summary>
    /// Counted per local calendar day, and only for Windows-channel deliveries; in-app deliveries
    /// do not count.
    /// </summary>
    public const int MaxWindowsNotificationsPerDay = 3;
    /// <summary>
    /// Outbox cap; WithEvent drops the oldest events beyond it.
    /// </summary>
    public const int MaxOutbox = 200;

    /// <summary>The one decision all reminder notifications pass through.</summary>
    public static ReminderDecision Decide(ReminderSettings settings, ReminderLedger ledger, ReminderContext c)
    {
        // The local wall clock drives "today", the overnight check and the support start time, so
        // a UTC evening can fall on the next local day.
        DateTimeOffset localNow = TimeZoneInfo.ConvertTime(c.Now, c.Zone);
        DateOnly today = DateOnly.FromDateTime(localNow.DateTime);
        // Prune old delivery records.
        ledger = ledger with { Deliveries = ledger.Deliveries.Where(d => c.Now - d.At < Retention).ToList() };

        // Records cleanup reminders that were due but not delivered, with a reason; no other
        // category is ever added here.
        var suppressed = new List<(ReminderCategory, string)>();

        // Everything optional is switched off.
        if (settings.OptionalOff)
        {
            // Returns the pruned ledger without touching cleanup slot bookkeeping.
            return new ReminderDecision(null, ReminderChannel.InApp, suppressed, ledger);
        }

        (DateTimeOffset Slot, bool Snooze)? dueSlot = DueCleanupSlot(settings, ledger, c, today);
        // The order of the adds below is the priority order, and candidates[0] is the one
        // delivered.
        var candidates = new List<ReminderCategory>();

        if (TrialEndedDue(ledger, c))
        {
            candidates.Add(ReminderCategory.TrialEnded);
        }
        if (TrialCountdownDue(settings, ledger, c, today))
        {
            candidates.Add(ReminderCategory.TrialCountdown);
        }
        if (dueSlot is not null)
        {
            candidates.Add(ReminderCategory.Cleanup);
            // The slot is consumed here, before any blocking check, so a cleanup blocked later in
            // this call is still not offered again. A snooze replay clears the snooze, and a
            // regular slot becomes LastCleanupSlot.
            if (dueSlot.Value.Snooze)
            {
                ledger = ledger with { CleanupSnoozedUntil = null };
            }
            else
            {
                ledger = ledger with { LastCleanupSlot = dueSlot.Value.Slot };
            }
        }
        if (SupportDue(settings, ledger, c, localNow, today))
        {
            candidates.Add(ReminderCategory.Support);
        }
        // Only added while the app is in the background, so this offer can only be a
        // Windows-channel candidate.
        if (c.Access == ReminderAccess.Expired && c.SubscriptionOfferDue && !c.AppInForeground)
        {
            candidates.Add(ReminderCategory.Subscription);
        }

        if (settings.DoNotDisturbOn)
        {
            if (candidates.Contains(ReminderCategory.Cleanup))
            {
                suppressed.Add((ReminderCategory.Cleanup, "do_not_disturb"));
            }
            // Under Do Not Disturb only the trial-ended notice survives; any other dropped
            // category leaves no record.
            candidates = candidates.Where(d => d is ReminderCategory.TrialEnded).ToList();
        }

        if (candidates.Count == 0)
        {
            return new ReminderDecision(null, c.AppInForeground ? ReminderChannel.InApp : ReminderChannel.Windows, suppressed, ledger);
        }

        ReminderChannel channel = c.AppInForeground ? ReminderChannel.InApp : ReminderChannel.Windows;
        // Windows notifications other than cleanup stay quiet during overnight hours; in-app
        // surfaces still appear.
        TimeOnly localTime = TimeOnly.FromDateTime(localNow.DateTime);
        // Only the top candidate is checked. If cleanup ranks first, it can toast at 23:00. If the
        // trial countdown ranks first at 23:00, the whole decision is blocked with quiet_hours.
        bool quietWindows = channel == ReminderChannel.Windows && candidates.Count > 0
                            && candidates[0] != ReminderCategory.Cleanup && IsOvernight(localTime);
        // The first matching reason wins. too_soon spans every category and channel: a delivery at
        // 13:30 blocks everything until 15:30. windows_off and daily_limit apply only to the
        // Windows channel.
        string? blockReason =
            quietWindows ? "quiet_hours"
            : c.Busy ? "busy"
            : ledger.Deliveries.Any(d => d.At > c.Now - MinimumGap) ? "too_soon"
            : channel == ReminderChannel.Windows && !c.WindowsAllowsNotifications ? "windows_off"
            : channel == ReminderChannel.Windows && WindowsToday(ledger, c, today) >= MaxWindowsNotificationsPerDay
                ? "daily_limit"
            : null;
        if (blockReason is not null)
        {
            if (candidates.Contains(ReminderCategory.Cleanup))
            {
                suppressed.Add((ReminderCategory.Cleanup, blockReason));
            }
            return new ReminderDecision(null, channel, suppressed, ledger);
        }

        // Lower-priority candidates are simply dropped; only a displaced cleanup gets a record.
        ReminderCategory delivered = candidates[0];
        if (delivered != ReminderCategory.Cleanup && candidates.Contains(ReminderCategory.Cleanup))
        {
            suppressed.Add((ReminderCategory.Cleanup, "higher_priority"));
        }
        ledger = ledger with
        {
            Deliveries = [.. ledger.Deliveries, new ReminderDelivery(delivered, channel, c.Now)],
        };
        // Stamping the trial end makes TrialEndedDue false for this same trial end from now on.
        if (delivered == ReminderCategory.TrialEnded)
        {
            ledger = ledger with { TrialEndedNoticeFor = c.TrialEndsAt };
        }
        return new ReminderDecision(delivered, channel, suppressed, ledger);
    }

    /// <summary>
    /// Because the window wraps midnight, 23:00 and 07:59 are overnight while 08:00 and 20:59 are
    /// not.
    /// </summary>
    public static bool IsOvernight(TimeOnly now) => now >= OvernightStart || now < OvernightEnd;

    /// <summary>Folds the legacy quiet-hours window into the general DND toggle.
    /// A non-default legacy window turns DND on (with a notice) and is cleared; the default
    /// 21:00–08:00 — which matched overnight quiet hours anyway — is cleared silently. Returns
    /// the settings unchanged once migrated.</summary>
    public static ReminderSettings MigrateQuietHours(ReminderSettings settings, DateTimeOffset now)
    {
        // Nothing to migrate, so returns the same instance; the store uses that equality to detect
        // no change.
        if (settings.QuietHoursStart is null && settings.QuietHoursEnd is null)
        {
            return settings;
        }
        // A missing bound falls back to the overnight default.
        TimeOnly start = settings.QuietHoursStart ?? OvernightStart;
        TimeOnly end = settings.QuietHoursEnd ?? OvernightEnd;
        // DND turns on only when the window is non-empty, differs from the default 21:00–08:00,
        // and DND was never set. For example, 22:00–07:00 turns it on, while 09:00–09:00 does not.
        // Both legacy fields are cleared either way.
        bool dndOn = start != end && (start != OvernightStart || end != OvernightEnd)
                     && settings.DoNotDisturb is null;
        return settings with
        {
            QuietHoursStart = null,
            QuietHoursEnd = null,
            DoNotDisturb = dndOn
                ? new DoNotDisturbSetting(true, "quiet_hours_migration", now)
                : settings.DoNotDisturb,
            QuietHoursNotice = dndOn ? "dnd_on" : settings.QuietHoursNotice,
        };
    }

    /// <summary>"Your trial ends in 3 days" copy: days while 24h or more remain, hours otherwise.</summary>
    public static string TrialCountdownTitle(DateTimeOffset trialEndsAt, DateTimeOffset now)
    {
        TimeSpan remaining = trialEndsAt - now;
        // Days round half away from zero: 2 days 11 hours becomes 2 days, and exactly 2.5 days
        // becomes 3 days.
        if (remaining.TotalHours >= 24)
        {
            int days = Math.Max(1, (int)Math.Round(remaining.TotalDays, MidpointRounding.AwayFromZero));
            return $"Your trial ends in {days} {(days == 1 ? "day" : "days")}.";
        }
        if (remaining.TotalHours >= 1)
        {
            // Hours round up: 3 hours 10 minutes shows 4 hours, and exactly 1 hour shows "1 hour".
            int hours = (int)Math.Ceiling(remaining.TotalHours);
            return $"Your trial ends in {hours} {(hours == 1 ? "hour" : "hours")}.";
        }
        return "Your trial ends in less than an hour.";
    }

    public static ReminderLedger WithEvent(ReminderLedger ledger, ReminderCategory category,
        ReminderChannel channel, string outcome, string? reason, DateTimeOffset at)
    {
        // Each event gets a fresh GUID string id, which RemoveSent later matches against.
        var outbox = ledger.Outbox.Append(
            new ReminderEvent(Guid.NewGuid().ToString(), category, channel, outcome, reason, at)).ToList();
        if (outbox.Count > MaxOutbox)
        {
            // Keeps the newest MaxOutbox events; with 201 events, the first one is skipped.
            outbox = [.. outbox.Skip(outbox.Count - MaxOutbox)];
        }
        return ledger with { Outbox = outbox };
    }

    /// <summary>
    /// Due from the trial end until three days after it, and only while no trial-ended notice or
    /// in-app lock message has been recorded for that same end instant.
    /// </summary>
    private static bool TrialEndedDue(ReminderLedger ledger, ReminderContext c) =>
        c.Access == ReminderAccess.Expired
        && c.TrialEndsAt is { } end && c.Now >= end && c.Now - end < TrialEndedNoticeWindow
        && ledger.TrialEndedNoticeFor != end && ledger.LockMessageShownFor != end;

    private static bool TrialCountdownDue(ReminderSettings settings, ReminderLedger ledger,
        ReminderContext c, DateOnly today)
    {
        if (c.Access != ReminderAccess.Trial
            || c.TrialEndsAt is not { } end || settings.TrialNoticesPerDay <= 0)
        {
            return false;
        }
        TimeSpan remaining = end - c.Now;
        if (remaining <= TimeSpan.Zero || remaining > TrialCountdownWindow)
        {
            return false;
        }
        // TrialNoticesPerDay is the user's daily cap (0–2) for trial countdown notices.
        List<ReminderDelivery> todaysNotices = [.. ledger.Deliveries.Where(d =>
            d.Category == ReminderCategory.TrialCountdown && LocalDate(d.At, c.Zone) == today)];
        // The user setting is capped at 2. With a setting of 2 and one notice at 09:00, a second
        // is allowed from 15:00, after SecondTrialNoticeGap.
        if (todaysNotices.Count >= Math.Min(2, settings.TrialNoticesPerDay))
        {
            return false;
        }
        return todaysNotices.Count == 0 || c.Now - todaysNotices.Max(d => d.At) >= SecondTrialNoticeGap;
    }

    /// <summary>The most recent uncovered cleanup slot inside its delivery window, as
    /// (instant, isSnoozeReplay).</summary>
    private static (DateTimeOffset Slot, bool Snooze)? DueCleanupSlot(ReminderSettings settings,
        ReminderLedger ledger, ReminderContext c, DateOnly today)
    {
        // Cleanup reminders are only for trial or subscribed users, and stay silent for the rest
        // of a local day once the cleanup is marked done.
        if (c.Access is not (ReminderAccess.Trial or ReminderAccess.Subscribed)
            || settings.CleanupMode == CleanupReminderMode.Off
            || ledger.CleanupDoneOn == today)
        {
            return null;
        }
        // A due snooze replay is returned before the scheduled slots are examined.
        if (ledger.CleanupSnoozedUntil is { } snooze && c.Now >= snooze && c.Now - snooze < SlotWindow)
        {
            return (snooze, true);
        }
        (DateTimeOffset Slot, bool Snooze)? due = null;
        // Later entries overwrite earlier ones, so the last qualifying time in
        // EffectiveCleanupTimes order wins. A slot at or before LastCleanupSlot counts as already
        // covered.
        foreach (TimeOnly cleanupTime in settings.EffectiveCleanupTimes)
        {
            DateTimeOffset slot = ToInstant(today, cleanupTime, c.Zone);
            if (slot <= c.Now && c.Now - slot < SlotWindow
                && !(ledger.LastCleanupSlot is { } last && last >= slot))
            {
                due = (slot, false);
            }
        }
        return due;
    }

    private static bool SupportDue(ReminderSettings settings, ReminderLedger ledger, ReminderContext c,
        DateTimeOffset local, DateOnly today)
    {
        if (!c.SupportOffersAllowed || c.Access is ReminderAccess.SignedOut or ReminderAccess.Offline)
        {
            return false;
        }
        // When the user never chose, support reminders default to on only for Trial or Expired
        // access.
        bool enabled = settings.SupportReminders ?? c.Access is ReminderAccess.Trial or ReminderAccess.Expired;
        // At most one support delivery per local day, and never before 10:00 local time.
        return enabled
            && TimeOnly.FromDateTime(local.DateTime) >= SupportEarliest
            && !ledger.Deliveries.Any(d => d.Category == ReminderCategory.Support && LocalDate(d.At, c.Zone) == today);
    }

    /// <summary>
    /// Compares each delivery's local date with today, so the daily limit resets at local midnight.
    /// </summary>
    private static int WindowsToday(ReminderLedger ledger, ReminderContext c, DateOnly today) =>
        ledger.Deliveries.Count(d => d.Channel == ReminderChannel.Windows && LocalDate(d.At, c.Zone) == today);

    private static DateOnly LocalDate(DateTimeOffset at, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, zone).DateTime);

    public static DateTimeOffset ToInstant(DateOnly date, TimeOnly time, TimeZoneInfo zone)
    {
        DateTime wall = date.ToDateTime(time, DateTimeKind.Unspecified);
        // A wall time skipped by a daylight-saving jump, such as 02:30 on the spring-forward day,
        // is moved one hour later so the offset lookup gets an existing time.
        if (zone.IsInvalidTime(wall))
        {
            wall = wall.AddHours(1);
        }
        TimeSpan offset = zone.GetUtcOffset(wall);
        return new DateTimeOffset(wall, offset);
    }
}
