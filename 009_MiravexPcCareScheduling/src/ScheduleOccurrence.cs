using System.Globalization;
using Miravex.PcCare.Core.Settings;

namespace Miravex.PcCare.Scheduling;

/// <summary>
/// The overnight run, as far as the schedule is concerned: when a cleanup was last due, and how
/// the schedule reads in words. Kept separate from anything that talks to a task service so it can
/// be tested against a clock.
/// </summary>
public static class ScheduleOccurrence
{
    /// <summary>
    /// Whether this schedule's occurrence is "when the user signs in" — true when the dedicated
    /// flag is set.
    /// </summary>
    public static bool RunsAtSignIn(ScheduleSettings s) => s.RunAtSignIn == true;

    /// <summary>
    /// The day of week(s) a Weekly schedule runs on, in calendar (Monday-first) order.
    /// <see cref="ScheduleSettings.DayOfWeek"/> is the primary; <see cref="ScheduleSettings.SecondDayOfWeek"/>
    /// adds a second, but only under the Twice weekly option (the two fall back to the primary alone
    /// under Weekly, or when the second pick duplicates it). Other frequencies have no days.
    /// </summary>
    public static IReadOnlyList<DayOfWeek> Days(ScheduleSettings s)
    {
        // Under TwiceWeekly, Distinct means picking the same day twice gives one day, not two.
        var days = new DayOfWeek[] { s.DayOfWeek, s.SecondDayOfWeek }
            .Distinct()
            .OrderBy(d => ((int)d + 6) % 7) // Sunday-first enum values back to Monday-first order
            .ToList();

        // Weekly ignores SecondDayOfWeek completely. The merged list is only used for TwiceWeekly.
        return s.Frequency switch
        {
            ScheduleFrequency.Weekly => [s.DayOfWeek],
            ScheduleFrequency.TwiceWeekly => days,
            _ => [],
        };
    }

    /// <summary>
    /// The most recent moment this schedule says a cleanup was due at or before
    /// <paramref name="nowLocal"/>, or null. Occurrences fall at the chosen clock time (or at
    /// midnight when <see cref="ScheduleSettings.RunAtSignIn"/> is true) on each scheduled day of
    /// the local calendar.
    /// </summary>
    public static DateTime? Latest(ScheduleSettings s, DateTime nowLocal)
    {
        // Walks back one day at a time; 62 days is enough to reach a monthly occurrence.
        //
        // A sign-in schedule has no local clock time — it runs whenever the person signs in — so
        // its occurrence is the start of each day, and a sign-in at any hour finds it due.
        //
        // Signing in several times a day is not the same as several cleanups being due. The
        // first sign-in runs it and the occurrence is claimed; the rest find it claimed.
        var at = RunsAtSignIn(s) ? TimeSpan.Zero : s.TimeOfDay.ToTimeSpan();

        // The check runs up to 63 days, today included. A monthly day that is clamped to at most
        // 28 always falls inside that window.
        for (var day = 0; day <= 62; day++)
        {
            var date = nowLocal.Date.AddDays(-day);
            // For example, 22:00 on a date gives that date + 22h. When nowLocal is 21:00 the same
            // day, this occurrence is skipped and the search moves on to earlier days.
            var occurrence = date + at;

            if (occurrence > nowLocal)
                continue; // an anchor later in the same day hasn't happened yet

            if (IsScheduledDay(s, date))
                return occurrence;
        }

        // Reached when no day in the window matches, such as an unknown Frequency where
        // IsScheduledDay is always false.
        return null;
    }

    public static bool IsScheduledDay(ScheduleSettings s, DateTime day) => s.Frequency switch
    {
        ScheduleFrequency.Daily => true,
        ScheduleFrequency.Weekly or ScheduleFrequency.TwiceWeekly => Days(s).Contains(day.DayOfWeek),
        ScheduleFrequency.Monthly => day.Day == Math.Clamp(s.DayOfMonth, 1, 28),
        _ => false,
    };

    /// <summary>"every day" / "every Friday" / "every Monday and Thursday" / "on day 1 of every month".</summary>
    public static string FrequencyText(ScheduleSettings s, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        string Day(DayOfWeek d) => culture.DateTimeFormat.GetDayName(d);

        return s.Frequency switch
        {
            ScheduleFrequency.Daily => "every day",
            ScheduleFrequency.Weekly => "every " + Day(s.DayOfWeek),
            ScheduleFrequency.TwiceWeekly =>
            Days(s) is { Count: 2 } two ? "every " + Day(two[0]) + " and " + Day(two[1]) : "every " + Day(s.DayOfWeek),
            // Clamped the same way IsScheduledDay() does, so the stated day and the day it runs are
            // never different — a day-31 selection would otherwise say "day 31" and run on the 28th.
            ScheduleFrequency.Monthly => $"on day {Math.Clamp(s.DayOfMonth, 1, 28)} of every month",
            _ => "",
        };
    }

    /// <summary>One careful sentence for the schedule dialog's "is currently …" line.</summary>
    public static string Summary(ScheduleSettings s, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        var at = RunsAtSignIn(s)
            ? "when you sign in"
            : "at " + new DateTime(2000, 1, 1).Add(s.TimeOfDay.ToTimeSpan()).ToString("t", culture);

        return $"Clean approved temporary files {FrequencyText(s, culture)} {at}.";
    }
}
