namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// The logs and levels the user picked. The view and the report show only what this lets through.
/// </summary>
public sealed record EventFilter(
    IReadOnlySet<EventLogKind> Logs,
    IReadOnlySet<EventSeverity> Severities)
{
    /// <summary>
    /// The filter in words, logs then levels in their fixed order, e.g. "Application and System
    /// logs; Critical, Error, Warning".
    /// </summary>
    public string Describe()
    {
        var logs = Enum.GetValues<EventLogKind>().Where(Logs.Contains).ToList();
        var levels = Enum.GetValues<EventSeverity>().Where(Severities.Contains).ToList();

        var logText = logs.Count switch
        {
            0 => "no logs",
            1 => $"{logs[0]} log",
            _ => string.Join(" and ", logs) + " logs",
        };
        var levelText = levels.Count == 0 ? "no levels" : string.Join(", ", levels);
        return $"{logText}; {levelText}";
    }
}
