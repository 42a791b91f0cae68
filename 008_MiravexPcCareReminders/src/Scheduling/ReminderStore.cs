using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>Reminder settings (<c>reminders.json</c>) and the delivery ledger
/// (<c>reminder-ledger.json</c>). The store applies bookkeeping — <c>ChangedAt</c> stamps,
/// ledger lock scoping — and lets Core decide.</summary>
public sealed class ReminderStore(
    LockedJsonFile<ReminderSettings> settings,
    LockedJsonFile<ReminderLedger> ledger,
    TimeProvider? time = null)
{
    private readonly LockedJsonFile<ReminderSettings> _settings = settings;
    private readonly LockedJsonFile<ReminderLedger> _ledger = ledger;
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public ReminderSettings Settings => _settings.Read();
    public ReminderLedger Ledger => _ledger.Read();

    /// <summary>Raised after any settings change lands on disk, so the delivery agent can
    /// re-resolve its schedule.</summary>
    public event EventHandler? SettingsChanged;

    public void ChangeSettings(Func<ReminderSettings, ReminderSettings> change)
    {
        DateTimeOffset now = _time.GetUtcNow();
        // The ChangedAt stamp is applied after the caller's change, so a change cannot set its own
        // stamp.
        _settings.Update(s => change(s) with { ChangedAt = now });
        // Raised on every call, even when the change leaves the values as they were.
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Folds the legacy quiet-hours window into the general DND toggle; one-time.</summary>
    public bool MigrateQuietHours()
    {
        DateTimeOffset now = _time.GetUtcNow();
        bool changed = false;
        _settings.Update(s =>
        {
            ReminderSettings migrated = ReminderPolicy.MigrateQuietHours(s, now);
            // This relies on record value equality: an already migrated file writes no new stamp
            // and raises no event.
            changed = migrated != s;
            return changed ? migrated with { ChangedAt = now } : migrated;
        });
        if (changed)
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        return changed;
    }

    /// <summary>Turns Do Not Disturb on or off. Turning it on without a verified paid
    /// entitlement, while it is off, returns false and leaves the store unchanged; every other
    /// call writes the setting and returns true. Callers must use this result rather than
    /// assuming the toggle succeeded.</summary>
    public bool SetDoNotDisturb(bool on, bool paidVerified)
    {
        // Turning DND off, or turning it on again while it is already on, is always allowed; only
        // switching it from off to on needs a paid entitlement.
        if (on && !paidVerified && !Settings.DoNotDisturbOn)
        {
            return false;
        }
        DateTimeOffset now = _time.GetUtcNow();
        // Any explicit DND choice clears the pending migration notice.
        ChangeSettings(s => s with { DoNotDisturb = new DoNotDisturbSetting(on, "user", now), QuietHoursNotice = null });
        return true;
    }

    public void DismissQuietHoursNotice() => ChangeSettings(s => s with { QuietHoursNotice = null });

    /// <summary>Prune → decide → persist under the ledger lock: the whole decision happens inside
    /// the lock so no other process interleaves a competing delivery read-decide-send
    /// <paramref name="decide"/> must be side-effect free and complete synchronously
    /// — it must NOT re-enter the ledger store or block: the file lock is not reentrant, so any
    /// nested ledger I/O or hold time freezes every other process. Callers that need to deliver a
    /// surface afterwards do it after this returns, then UpdateLedger to mark it Shown.</summary>
    public ReminderDecision Decide(
        Func<ReminderLedger, ReminderLedger> prepare,
        Func<ReminderLedger, ReminderDecision> decide) =>
        _ledger.WithLock(current =>
        {
            // The prepare step runs inside the same lock, so the ledger it reads is the one the
            // decision writes back.
            ReminderDecision decision = decide(prepare(current));
            return (decision.Ledger, decision);
        });

    /// <summary>Ledger updates are locked read-modify-write — two delivery agents can never drop
    /// each other's records. For engine use: record delivery flags, dismissal
    /// counters — never decisions.</summary>
    public void UpdateLedger(Func<ReminderLedger, ReminderLedger> change) => _ledger.Update(change);

    /// <summary>Appends the synced-later outbox event (capped).</summary>
    public void Record(ReminderCategory category, ReminderChannel channel, string outcome, string? reason = null) =>
        _ledger.Update(l => ReminderPolicy.WithEvent(l, category, channel, outcome, reason, _time.GetUtcNow()));

    /// <summary>Snoozes the pending cleanup reminder for <see cref="ReminderPolicy.SnoozeLength"/>.</summary>
    public void SnoozeCleanup(ReminderChannel channel)
    {
        DateTimeOffset now = _time.GetUtcNow();
        // The snooze and its outbox event are written together in a single locked update.
        _ledger.Update(l => ReminderPolicy.WithEvent(
            l with { CleanupSnoozedUntil = now + ReminderPolicy.SnoozeLength },
            ReminderCategory.Cleanup, channel, "snoozed", null, now));
    }

    public void TurnOffCleanupReminders(ReminderChannel channel)
    {
        // The setting change and the outbox event are two separate writes, so a failure between
        // them can leave the setting changed with no event recorded.
        ChangeSettings(s => s with { CleanupMode = CleanupReminderMode.Off });
        Record(ReminderCategory.Cleanup, channel, "turned_off");
    }

    public void TurnOffSupportReminders(ReminderChannel channel)
    {
        ChangeSettings(s => s with { SupportReminders = false });
        Record(ReminderCategory.Support, channel, "turned_off");
    }

    /// <summary>A cleanup was done: the rest of today's cleanup reminders stay quiet.</summary>
    public void MarkCleanupDone() =>
        _ledger.Update(l => l with { CleanupDoneOn = DateOnly.FromDateTime(_time.GetLocalNow().DateTime) });

    /// <summary>The in-app subscription message was shown for this trial end, so the trial-ended
    /// notice does not repeat it.</summary>
    public void MarkLockMessageShown(DateTimeOffset trialEndsAt) =>
        _ledger.Update(l => l with { LockMessageShownFor = trialEndsAt });

    /// <summary>Drops outbox events the delivery agent synced, by id.</summary>
    public void RemoveSent(IReadOnlyCollection<string> eventIds) =>
        _ledger.Update(l => l with { Outbox = [.. l.Outbox.Where(e => !eventIds.Contains(e.EventId))] });
}
