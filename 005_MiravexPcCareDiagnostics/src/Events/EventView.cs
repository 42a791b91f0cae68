namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// The state the Event viewer renders from: a state, the shown rows, honest per-severity
/// counts, and every reason the result may not be the whole story.
/// </summary>
/// <remarks>
/// A capped count means "at least this many", and every place that shows one says so.
/// </remarks>
public sealed record EventView(
    EventViewState State,
    IReadOnlyList<WindowsEventEntry> Rows,
    int? CriticalCount,
    int? ErrorCount,
    int? WarningCount,
    bool CountsAreMinimums,
    bool IsPartial,
    IReadOnlyList<string> Limitations,
    DateTimeOffset? CollectedAt)
{
    /// <summary>
    /// Total is null if any one count is unavailable, never a partial sum.
    /// </summary>
    public int? Total => CriticalCount is { } c && ErrorCount is { } e && WarningCount is { } w ? c + e + w : null;

    /// <summary>A count for display, marked with <c>+</c> when it's only a minimum.</summary>
    public string CountText(int? count) => count is not { } value
        ? "Unavailable"
        : CountsAreMinimums
            ? $"{value:N0}+"
            : value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>
/// Builds an <see cref="EventView"/> from the <b>per-log</b> shape of the collection, so an
/// unavailable or partial read is attributed to its own log while the other selected logs
/// are still rendered.
/// </summary>
public static class EventViewBuilder
{
    public static EventView Build(EventCollection collection, EventFilter filter)
    {
        var logs = collection.Logs.Where(l => filter.Logs.Contains(l.Log)).ToList();
        var readable = logs.Where(l => l.HasData).ToList();
        var unreadable = logs.Where(l => !l.HasData).ToList();

        var limitations = new List<string>();
        foreach (var log in unreadable)
        {
            // An unreadable log without its own problem text still gets a generic line, so no
            // selected log disappears silently.
            limitations.Add(log.Problem ?? $"The {log.Log} log couldn't be read.");
        }

        foreach (var log in readable)
        {
            // A retained log already explains its staleness, so it isn't also reported as stopped
            // early.
            if (log.IsRetained)
            {
                limitations.Add(
                    $"The {log.Log} log couldn't be refreshed ({log.Problem}). Showing what was collected at " +
                    $"{log.CollectedAt.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture)}.");
            }
            else if (log.StoppedEarly)
            {
                limitations.Add(log.Problem ?? $"Reading the {log.Log} log stopped early; results are incomplete.");
            }

            if (log.CountLimitReached)
            {
                limitations.Add($"The {log.Log} log has more matching events than PC Care counts; counts show a minimum.");
            }

            if (log.ListLimitReached)
            {
                var shown = log.Entries.Count(e => filter.Severities.Contains(e.Severity));
                var total = filter.Severities.Sum(log.CountFor);
                // The note is skipped when the list cap cut nothing that matches the current
                // severities. For example, 200 shown of 200 counted adds no line.
                if (total > shown)
                {
                    limitations.Add($"The table lists the newest {shown:N0} of {total:N0} matching {log.Log} events.");
                }
            }
        }

        // When every selected log is unreadable, counts are null so they show as "Unavailable"
        // rather than zero. The per-log reasons are still returned.
        if (readable.Count == 0)
        {
            return new EventView(
                EventViewState.Unavailable,
                System.Array.Empty<WindowsEventEntry>(),
                CriticalCount: null,
                ErrorCount: null,
                WarningCount: null,
                CountsAreMinimums: false,
                IsPartial: false,
                Limitations: limitations,
                CollectedAt: null);
        }

        // Entries with no time sort last, and record id breaks ties between equal times.
        var rows = readable
            .SelectMany(l => l.Entries)
            .Where(e => filter.Severities.Contains(e.Severity))
            .OrderByDescending(e => e.TimeCreated ?? System.DateTimeOffset.MinValue)
            .ThenByDescending(e => e.RecordId ?? 0L)
            .ToList();

        // A severity outside the filter counts as zero rather than null, so Total stays defined.
        int CountOf(EventSeverity severity) => filter.Severities.Contains(severity)
            ? readable.Sum(l => l.CountFor(severity))
            : 0;

        var critical = CountOf(EventSeverity.Critical);
        var error = CountOf(EventSeverity.Error);
        var warning = CountOf(EventSeverity.Warning);

        // "Partial" still means something actionable: at least one log couldn't be read at
        // all, couldn't be refreshed and shows an earlier snapshot, or stopped part-way through.
        // A cap hit on its own is reported only when counts are shown as minimums, so a clean,
        // complete, down-capped read of sibling logs isn't dressed up as inconclusive.
        var partial = unreadable.Count > 0 || readable.Any(l => l.StoppedEarly || l.IsRetained);
        // Counts are minimums when any shown log hit the count cap or stopped early, since either
        // leaves events uncounted. A retained snapshot doesn't set this on its own.
        var countsAreMinimums = readable.Any(l => l.CountLimitReached || l.StoppedEarly);

        // The view reads as empty only when no selected severity has a count and no row survives
        // the filter. Partial reads turn "nothing found" into "nothing found so far".
        var state = critical + error + warning == 0 && rows.Count == 0
            ? partial ? EventViewState.NoMatchingEventsInReadableLogs : EventViewState.NoMatchingEvents
            : EventViewState.Events;

        return new EventView(
            state,
            rows,
            critical,
            error,
            warning,
            countsAreMinimums,
            partial,
            limitations,
            readable.Min(l => l.CollectedAt));
    }
}
