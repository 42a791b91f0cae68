namespace Miravex.PcCare.Core.Configuration;

/// <summary>When the support line answers: days (0 = Sunday) and opening hours ("HH:mm") in a time zone.</summary>
public sealed record SupportSchedule
{
    public string? TimeZone { get; init; }
    public int[] Days { get; init; } = [];
    public string? Opens { get; init; }
    public string? Closes { get; init; }

    /// <summary>True when the line is closed at that moment; false when the schedule is incomplete.</summary>
    public bool IsOutsideHours(DateTimeOffset utcNow)
    {
        if (string.IsNullOrWhiteSpace(TimeZone) || Days.Length == 0
            || !TimeOnly.TryParseExact(Opens, "HH:mm", out TimeOnly opens)
            || !TimeOnly.TryParseExact(Closes, "HH:mm", out TimeOnly closes))
        {
            return false;
        }

        TimeZoneInfo zone;
        try
        {
            zone = TimeZoneInfo.FindSystemTimeZoneById(TimeZone);
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return false;
        }

        DateTime local = TimeZoneInfo.ConvertTime(utcNow, zone).DateTime;
        TimeOnly time = TimeOnly.FromDateTime(local);
        return !Days.Contains((int)local.DayOfWeek) || time < opens || time >= closes;
    }
}
