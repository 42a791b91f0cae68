/*
 * Checks that TaskXmlBuilder turns ScheduleSettings into Task Scheduler XML, and that
 * ScheduleOccurrence finds the matching due times and wording. Each test parses the built string
 * and reads single elements under the task namespace. The task's Description must equal Summary
 * for the same settings, so the XML and the on-screen text share one wording.
 */
using System.Globalization;
using System.Xml.Linq;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Scheduling;

namespace Miravex.PcCare.Tests.Scheduling;

public sealed class TaskXmlAndOccurrenceTests
{
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    /// <summary>
    /// The path holds an ampersand and angle brackets, so reading it back unchanged from the parsed
    /// Command shows that the builder escapes XML text.
    /// </summary>
    private const string Program = @"C:\Apps\R&D <x>\PcCare.exe";
    private const string Sid = "S-1-5-21-1-2-3-1001";
    private static readonly DateTime Now = new(2025, 3, 5, 8, 15, 0);

    /// <summary>
    /// Single() throws on zero or several matches, so each use also asserts that the element occurs
    /// exactly once.
    /// </summary>
    private static string Text(XDocument doc, string name) => doc.Descendants(Ns + name).Single().Value;

    [Fact]
    public void Build_writes_a_calendar_task_that_starts_the_program_with_the_scheduled_switch()
    {
        var settings = new ScheduleSettings
        {
            Frequency = ScheduleFrequency.TwiceWeekly, DayOfWeek = DayOfWeek.Thursday, SecondDayOfWeek = DayOfWeek.Monday,
            TimeOfDay = new TimeOnly(22, 30), RunAtSignIn = false, OnlyWhenPluggedIn = true,
        };

        var doc = XDocument.Parse(TaskXmlBuilder.Build(settings, Program, Sid, Now, "Miravex PC Care"));

        Assert.Equal(Program, Text(doc, "Command"));
        Assert.Equal(LaunchSwitches.ScheduledCleanup, Text(doc, "Arguments"));
        // StartBoundary joins the date of Now with the chosen TimeOfDay. That gives 22:30 on the
        // same day, even though Now is 08:15.
        Assert.Equal("2025-03-05T22:30:00", Text(doc, "StartBoundary"));
        // Thursday was set first but Monday is written first, so days come out in week order, not
        // in the order they were set.
        Assert.Equal(["Monday", "Thursday"], doc.Descendants(Ns + "DaysOfWeek").Single().Elements().Select(e => e.Name.LocalName));
        Assert.Equal(Sid, Text(doc, "UserId"));
        Assert.Equal("true", Text(doc, "DisallowStartIfOnBatteries"));
        Assert.Equal("Miravex PC Care", Text(doc, "Author"));
        Assert.Equal(ScheduleOccurrence.Summary(settings), Text(doc, "Description"));

        // The same settings object is reused. DayOfMonth 31 is written as Day 28 so the trigger
        // fires in every month, February included, and all twelve months are listed.
        settings.Frequency = ScheduleFrequency.Monthly;
        settings.DayOfMonth = 31;
        settings.OnlyWhenPluggedIn = false;
        doc = XDocument.Parse(TaskXmlBuilder.Build(settings, Program, Sid, Now, "Miravex PC Care"));
        Assert.Equal("28", Text(doc, "Day"));
        Assert.Equal(12, doc.Descendants(Ns + "Months").Single().Elements().Count());
        Assert.Equal("false", Text(doc, "StopIfGoingOnBatteries"));
    }

    [Fact]
    public void Sign_in_and_notification_tasks_use_a_logon_trigger_and_bad_input_is_refused()
    {
        var signIn = XDocument.Parse(TaskXmlBuilder.Build(new ScheduleSettings { RunAtSignIn = true }, Program, Sid, Now, "P"));
        Assert.Equal(Sid, signIn.Descendants(Ns + "LogonTrigger").Single().Element(Ns + "UserId")!.Value);
        Assert.Empty(signIn.Descendants(Ns + "CalendarTrigger"));

        var notify = XDocument.Parse(TaskXmlBuilder.BuildNotificationTask(Program, Sid, Now, "P"));
        Assert.Equal(LaunchSwitches.Notifications, Text(notify, "Arguments"));
        Assert.Equal(Program, Text(notify, "Command"));
        Assert.Single(notify.Descendants(Ns + "LogonTrigger"));
        // PT0S is a zero ISO 8601 duration, which Task Scheduler reads as no time limit.
        Assert.Equal("PT0S", Text(notify, "ExecutionTimeLimit"));

        // ThrowsAny also accepts ArgumentException subclasses. An empty SID, a blank program path
        // and an undefined frequency are all refused.
        Assert.ThrowsAny<ArgumentException>(() => TaskXmlBuilder.Build(new ScheduleSettings(), Program, "", Now, "P"));
        Assert.ThrowsAny<ArgumentException>(() => TaskXmlBuilder.BuildNotificationTask(" ", Sid, Now, "P"));
        Assert.ThrowsAny<ArgumentException>(() =>
            TaskXmlBuilder.Build(new ScheduleSettings { Frequency = (ScheduleFrequency)99 }, Program, Sid, Now, "P"));
    }

    [Fact]
    public void ScheduleOccurrence_finds_the_latest_due_run_for_each_frequency()
    {
        // Wednesday 5 March 2025, 08:15.
        var daily = new ScheduleSettings { Frequency = ScheduleFrequency.Daily, TimeOfDay = new TimeOnly(10, 0) };
        // Today's 10:00 is still ahead of 08:15, so Latest falls back to the previous day's 10:00.
        // Two hours later, today's run is the due one.
        Assert.Equal(new DateTime(2025, 3, 4, 10, 0, 0), ScheduleOccurrence.Latest(daily, Now));
        Assert.Equal(new DateTime(2025, 3, 5, 10, 0, 0), ScheduleOccurrence.Latest(daily, Now.AddHours(2)));

        daily.RunAtSignIn = true;
        // A sign-in schedule has no set time, so its due point is the start of today.
        Assert.Equal(Now.Date, ScheduleOccurrence.Latest(daily, Now));

        var weekly = new ScheduleSettings
        {
            Frequency = ScheduleFrequency.Weekly, DayOfWeek = DayOfWeek.Monday, SecondDayOfWeek = DayOfWeek.Tuesday,
            TimeOfDay = new TimeOnly(10, 0),
        };
        Assert.Equal([DayOfWeek.Monday], ScheduleOccurrence.Days(weekly));
        // Weekly ignores SecondDayOfWeek, and the latest Monday 10:00 is two days back. Adding
        // Tuesday as a second day moves the due run to the day before.
        Assert.Equal(new DateTime(2025, 3, 3, 10, 0, 0), ScheduleOccurrence.Latest(weekly, Now));
        weekly.Frequency = ScheduleFrequency.TwiceWeekly;
        Assert.Equal(new DateTime(2025, 3, 4, 10, 0, 0), ScheduleOccurrence.Latest(weekly, Now));
        weekly.DayOfWeek = DayOfWeek.Sunday;
        weekly.SecondDayOfWeek = DayOfWeek.Sunday;
        // Equal days collapse to one entry. With Sunday and Monday, Monday is listed first, so
        // weeks start on Monday here.
        Assert.Equal([DayOfWeek.Sunday], ScheduleOccurrence.Days(weekly));
        weekly.SecondDayOfWeek = DayOfWeek.Monday;
        Assert.Equal([DayOfWeek.Monday, DayOfWeek.Sunday], ScheduleOccurrence.Days(weekly));

        var monthly = new ScheduleSettings { Frequency = ScheduleFrequency.Monthly, DayOfMonth = 31, TimeOfDay = new TimeOnly(10, 0) };
        // Day 31 is clamped to 28. Now falls on the 5th, before the 28th, so the latest run is the
        // 28th of the previous month.
        Assert.Equal(new DateTime(2025, 2, 28, 10, 0, 0), ScheduleOccurrence.Latest(monthly, Now));
        Assert.Equal("on day 28 of every month", ScheduleOccurrence.FrequencyText(monthly));
        // An undefined frequency gives null here, while Build throws for the same input.
        Assert.Null(ScheduleOccurrence.Latest(new ScheduleSettings { Frequency = (ScheduleFrequency)99 }, Now));

        // With RunAtSignIn the summary names the days and says "when you sign in" instead of
        // giving a time.
        Assert.Equal("Clean approved temporary files every Monday and Sunday when you sign in.",
            ScheduleOccurrence.Summary(new ScheduleSettings
            {
                Frequency = ScheduleFrequency.TwiceWeekly, DayOfWeek = DayOfWeek.Sunday, SecondDayOfWeek = DayOfWeek.Monday,
                RunAtSignIn = true,
            }, CultureInfo.InvariantCulture));
    }
}
