namespace Miravex.PcCare.Scheduling;

/// <summary>
/// The command-line switches Windows starts the program with. The tasks, the startup entry and the
/// App's command-line handling all read these constants, so they cannot drift apart.
/// </summary>
public static class LaunchSwitches
{
    /// <summary>The overnight cleanup task (TaskXmlBuilder.Build): a headless scheduled run.</summary>
    public const string ScheduledCleanup = "--scheduled-cleanup";

    /// <summary>The notifications task (TaskXmlBuilder.BuildNotificationTask).</summary>
    public const string Notifications = "--notifications";

    /// <summary>The start at sign-in (StartWithWindows' Run value): into the notification area, no window.</summary>
    public const string Tray = "--tray";

    /// <summary>The installer's clean-up when the program is removed.</summary>
    public const string Uninstall = "--uninstall";
}
