namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// Why a reminder was skipped, as recorded in <c>skipped:&lt;reason&gt;</c>.
/// One place, so the strings cannot drift between the places that write and
/// the places that count them.
/// </summary>
public static class ReminderSkipReasons
{
    /// <summary>
    /// Written after "skipped:", so each must stay free of colons and stable once recorded.
    /// </summary>
    public const string QuietHours = "quiet_hours";
    public const string DoNotDisturb = "do_not_disturb";
    public const string Busy = "busy";
    public const string TooSoon = "too_soon";
    public const string DailyLimit = "daily_limit";
    public const string WindowsOff = "windows_off";
    public const string HigherPriority = "higher_priority";
    public const string MissedSlot = "missed_slot";
}
