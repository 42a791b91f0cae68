namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// Notices recorded about quiet hours.
/// </summary>
public static class QuietHoursNotices
{
    /// <summary>
    /// Stored as a recorded string, so changing it would stop older records from matching.
    /// </summary>
    public const string TurnedOnDoNotDisturb = "dnd_on";
}
