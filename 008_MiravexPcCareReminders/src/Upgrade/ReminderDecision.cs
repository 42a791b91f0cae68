namespace Miravex.PcCare.Reminders.Upgrade;

/// <summary>
/// Whether an upgrade reminder may appear, and if not, why.
/// </summary>
public enum ReminderDecision
{
    /// <summary>
    /// Every value except Show says why the reminder was held back.
    /// </summary>
    Show,
    Disabled,
    TooSoon,
    OtherChannelRecently,
}
