namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// What the reminders have done, kept in <c>reminder-ledger.json</c>: the deliveries of the last
/// eight days, the events waiting to be sent, and the marks that stop a reminder repeating.
/// </summary>
public sealed record ReminderLedger
{
    public IReadOnlyList<ReminderDelivery> Deliveries { get; init; } = [];

    /// <summary>Outcome events not yet sent; capped at <see cref="ReminderPolicy.MaxOutbox"/>.</summary>
    public IReadOnlyList<ReminderEvent> Outbox { get; init; } = [];

    public DateTimeOffset? CleanupSnoozedUntil { get; init; }

    /// <summary>The last cleanup slot used up, delivered or not.</summary>
    public DateTimeOffset? LastCleanupSlot { get; init; }

    /// <summary>The trial end instant the trial-ended notice was shown for.</summary>
    public DateTimeOffset? TrialEndedNoticeFor { get; init; }

    /// <summary>The trial end instant the in-app subscription message was shown for.</summary>
    public DateTimeOffset? LockMessageShownFor { get; init; }

    /// <summary>The local day a cleanup was done, which silences that day's cleanup reminders.</summary>
    public DateOnly? CleanupDoneOn { get; init; }
}

/// <summary>One reminder that was delivered.</summary>
public sealed record ReminderDelivery(ReminderCategory Category, ReminderChannel Channel, DateTimeOffset At);

/// <summary>One outcome waiting in the outbox; <see cref="Outcome"/> is one of <see cref="ReminderOutcomes"/>.</summary>
public sealed record ReminderEvent(
    string EventId,
    ReminderCategory Category,
    ReminderChannel Channel,
    string Outcome,
    string? Reason,
    DateTimeOffset At);
