namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// How often cleanup reminders may appear. The app works out when in the day
/// they may, so that choice is not offered.
/// </summary>
public enum CleanupReminderMode
{
    /// <summary>
    /// Off stops cleanup reminders entirely, whatever the schedule would allow.
    /// </summary>
    Off,
    OnceDaily,
    UpToThreeDaily,
}
