namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// What access the person has, as far as reminders are concerned.
/// </summary>
public enum ReminderAccess
{
    /// <summary>
    /// Uncertain is kept apart from Expired so unconfirmed access is not treated as lapsed.
    /// </summary>
    Trial,
    Paid,
    Expired,
    NotActivated,
    Uncertain,
}
