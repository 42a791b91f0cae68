namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// What became of a reminder, as recorded.
/// </summary>
public static class ReminderOutcomes
{
    /// <summary>
    /// These strings are stored as records, so changing one would stop older entries from being
    /// counted.
    /// </summary>
    public const string Delivered = "delivered";
    public const string Skipped = "skipped";
    public const string Opened = "opened";
    public const string Snoozed = "snoozed";
    public const string Dismissed = "dismissed";
    public const string TurnedOff = "turned_off";
}
