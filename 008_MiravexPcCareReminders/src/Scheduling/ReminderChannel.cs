namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// Where a reminder is shown: inside the app, or as a Windows notification.
/// </summary>
public enum ReminderChannel
{
    /// <summary>
    /// InApp is only seen while the app is open.
    /// </summary>
    InApp,
    Windows,
}
