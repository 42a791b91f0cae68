namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// What kind of reminder something is, which decides which channels it may use
/// and how many a day are allowed.
/// </summary>
public enum ReminderCategory
{
    /// <summary>
    /// Each category has its own channels and daily allowance.
    /// </summary>
    TrialEnded,
    TrialCountdown,
    Cleanup,
    Support,
    Subscription,
}
