namespace Miravex.PcCare.Core.Settings;

/// <summary>
/// The overnight cleanup schedule. Categories are the user's picks; ApprovedCategories and
/// ApprovedAt are set only once Windows has accepted the task, and a run cleans the categories in
/// both lists.
/// </summary>
public sealed class ScheduleSettings
{
    public bool Enabled { get; set; }

    public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.Daily;

    public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Monday;

    public DayOfWeek SecondDayOfWeek { get; set; } = DayOfWeek.Thursday;

    public int DayOfMonth { get; set; } = 1;

    public TimeOnly TimeOfDay { get; set; } = new(10, 0);

    public bool? RunAtSignIn { get; set; }

    public bool OnlyWhenPluggedIn { get; set; }

    public List<string> Categories { get; set; } = [];

    public List<string> ApprovedCategories { get; set; } = [];

    public DateTimeOffset? ApprovedAt { get; set; }

    public int MinimumFileAgeDays { get; set; } = 7;
}
