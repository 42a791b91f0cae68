namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// What one pass of <see cref="ReminderPolicy.Decide"/> came to: the reminder to deliver, if any,
/// on which channel, the cleanup reminders held back and why, and the ledger to store.
/// </summary>
public sealed record ReminderDecision(
    ReminderCategory? Delivered,
    ReminderChannel Channel,
    IReadOnlyList<(ReminderCategory Category, string Reason)> Suppressed,
    ReminderLedger Ledger);
