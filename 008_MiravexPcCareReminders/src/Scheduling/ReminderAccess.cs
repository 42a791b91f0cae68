namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// What access the person has, as far as reminders are concerned.
/// </summary>
public enum ReminderAccess
{
    /// <summary>
    /// Undecided is kept apart from Expired so unconfirmed access is not treated as lapsed.
    /// </summary>
    Trial,
    Subscribed,
    Expired,
    NotActivated,
    Undecided,
    SignedOut,
    Offline,
}
