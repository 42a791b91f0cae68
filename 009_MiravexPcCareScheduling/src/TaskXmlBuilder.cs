using System.Globalization;
using System.Xml.Linq;
using Miravex.PcCare.Core.Settings;

namespace Miravex.PcCare.Scheduling;

/// <summary>
/// Writes the Task Scheduler 1.2 XML for PC Care's two tasks. Every value goes in through the XML
/// writer, so it is escaped. Both tasks run as the signed-in user with a limited token.
/// </summary>
public static class TaskXmlBuilder
{
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    // Local time without an offset: the task follows the PC's clock, across time-zone and DST changes.
    private const string LocalTimeFormat = "yyyy-MM-dd'T'HH:mm:ss";

    private static readonly string[] MonthNames =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    ];

    /// <summary>
    /// The overnight cleanup task: at sign-in or on the chosen days and time, starting
    /// <paramref name="programPath"/> with <see cref="LaunchSwitches.ScheduledCleanup"/>. A missed run
    /// starts as soon as the PC is available.
    /// </summary>
    /// <exception cref="ArgumentException">An empty path or SID, or a frequency with no days.</exception>
    public static string Build(ScheduleSettings settings, string programPath, string userSid, DateTime now,
        string productName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(userSid);

        XElement trigger;
        if (ScheduleOccurrence.RunsAtSignIn(settings))
        {
            trigger = LogonTrigger(userSid);
        }
        else
        {
            XElement schedule = settings.Frequency switch
            {
                ScheduleFrequency.Daily => new XElement(Ns + "ScheduleByDay", new XElement(Ns + "DaysInterval", 1)),
                ScheduleFrequency.Weekly or ScheduleFrequency.TwiceWeekly => new XElement(Ns + "ScheduleByWeek",
                    new XElement(Ns + "DaysOfWeek", ScheduleOccurrence.Days(settings).Select(d => new XElement(Ns + d.ToString()))),
                    new XElement(Ns + "WeeksInterval", 1)),
                // Clamped as ScheduleOccurrence.IsScheduledDay does, so the task and the runner agree on the day.
                ScheduleFrequency.Monthly => new XElement(Ns + "ScheduleByMonth",
                    new XElement(Ns + "DaysOfMonth", new XElement(Ns + "Day", Math.Clamp(settings.DayOfMonth, 1, 28))),
                    new XElement(Ns + "Months", MonthNames.Select(m => new XElement(Ns + m)))),
                _ => throw new ArgumentException($"Unknown schedule frequency '{settings.Frequency}'.", nameof(settings)),
            };

            trigger = new XElement(Ns + "CalendarTrigger",
                new XElement(Ns + "StartBoundary", Local(now.Date + settings.TimeOfDay.ToTimeSpan())),
                new XElement(Ns + "Enabled", true),
                schedule);
        }

        return Write(
            productName,
            now,
            ScheduleOccurrence.Summary(settings),
            trigger,
            userSid,
            onlyWhenPluggedIn: settings.OnlyWhenPluggedIn,
            timeLimit: "PT2H",
            programPath,
            LaunchSwitches.ScheduledCleanup);
    }

    /// <summary>
    /// The notifications task: at the user's sign-in, starting <paramref name="programPath"/> with
    /// <see cref="LaunchSwitches.Notifications"/>, on battery too and with no time limit.
    /// </summary>
    /// <exception cref="ArgumentException">An empty path or SID.</exception>
    public static string BuildNotificationTask(string programPath, string userSid, DateTime now, string productName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(userSid);

        return Write(
            productName,
            now,
            $"Shows {productName} reminders and notifications after you sign in.",
            LogonTrigger(userSid),
            userSid,
            onlyWhenPluggedIn: false,
            // PT0S is Task Scheduler's "no limit".
            timeLimit: "PT0S",
            programPath,
            LaunchSwitches.Notifications);
    }

    private static XElement LogonTrigger(string userSid) =>
        new(Ns + "LogonTrigger",
            new XElement(Ns + "Enabled", true),
            new XElement(Ns + "UserId", userSid));

    private static string Write(string productName, DateTime now, string description, XElement trigger,
        string userSid, bool onlyWhenPluggedIn, string timeLimit, string programPath, string arguments)
    {
        var task = new XElement(Ns + "Task",
            new XAttribute("version", "1.2"),
            new XElement(Ns + "RegistrationInfo",
                new XElement(Ns + "Date", Local(now)),
                new XElement(Ns + "Author", productName),
                new XElement(Ns + "Description", description)),
            new XElement(Ns + "Triggers", trigger),
            new XElement(Ns + "Principals",
                new XElement(Ns + "Principal",
                    new XAttribute("id", "Author"),
                    new XElement(Ns + "UserId", userSid),
                    new XElement(Ns + "LogonType", "InteractiveToken"),
                    new XElement(Ns + "RunLevel", "LeastPrivilege"))),
            new XElement(Ns + "Settings",
                new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                // Written out both ways: Task Scheduler's default for both is true.
                new XElement(Ns + "DisallowStartIfOnBatteries", onlyWhenPluggedIn),
                new XElement(Ns + "StopIfGoingOnBatteries", onlyWhenPluggedIn),
                new XElement(Ns + "StartWhenAvailable", true),
                new XElement(Ns + "Enabled", true),
                new XElement(Ns + "ExecutionTimeLimit", timeLimit)),
            new XElement(Ns + "Actions",
                new XAttribute("Context", "Author"),
                new XElement(Ns + "Exec",
                    new XElement(Ns + "Command", programPath),
                    new XElement(Ns + "Arguments", arguments))));

        // A StringWriter declares UTF-16, the encoding Task Scheduler expects for XML passed as a string.
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        new XDocument(new XDeclaration("1.0", "UTF-16", null), task).Save(writer);
        return writer.ToString();
    }

    private static string Local(DateTime value) => value.ToString(LocalTimeFormat, CultureInfo.InvariantCulture);
}
