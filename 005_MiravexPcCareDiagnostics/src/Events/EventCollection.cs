namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// Everything one read pass produced for one period: one result per log.
/// </summary>
public sealed record EventCollection
{
    public EventCollection(
        EventPeriod Period,
        DateTimeOffset CollectedAt,
        IReadOnlyList<LogReadResult> Logs)
    {
        this.Period = Period;
        this.CollectedAt = CollectedAt;
        this.Logs = Logs;
    }

    /// <summary>The period this pass read over.</summary>
    public EventPeriod Period { get; init; }

    /// <summary>When the pass finished.</summary>
    public DateTimeOffset CollectedAt { get; init; }

    /// <summary>One result per log.</summary>
    public IReadOnlyList<LogReadResult> Logs { get; init; }

    /// <summary>The result for one log, or null when there is none.</summary>
    public LogReadResult For(EventLogKind log) =>
        Logs.FirstOrDefault(l => l.Log == log)!;

    /// <summary>
    /// For each log this pass could not read, keeps the earlier pass's
    /// readable result instead, flagged <see cref="LogReadResult.IsRetained"/>
    /// and carrying this pass's problem text, so the display can tell
    /// "nothing wrong here" from "couldn't read, reviewed earlier". Applies
    /// only when both passes cover the same period.
    /// </summary>
    public EventCollection MergeWithPrevious(EventCollection? previous)
    {
        // Counts from another period would misstate this one, so a mismatch or a missing previous
        // pass leaves this pass untouched.
        if (previous is null || previous.Period != Period)
        {
            return this;
        }

        // ToList builds the merged list once, so later reads never re-run the selection against
        // the previous pass.
        var logs = Logs.Select(current =>
        {
            if (current.Status == LogReadStatus.Read)
            {
                return current;  // this pass's own answer stands
            }

            // For can return null despite its signature, hence the null check below.
            var earlier = previous.For(current.Log);

            // The earlier result keeps its own entries, counts and CollectedAt, so the display can
            // show when it was really read. A result that was already retained still has status
            // Read, so it can carry forward again.
            return earlier is not null && earlier.Status == LogReadStatus.Read
                ? earlier with { IsRetained = true, Problem = current.Problem }
                : current;
        }).ToList();

        // Period and CollectedAt stay this pass's own; only the per-log results change.
        return this with { Logs = logs };
    }

    public void Deconstruct(
        out EventPeriod Period,
        out DateTimeOffset CollectedAt,
        out IReadOnlyList<LogReadResult> Logs)
    {
        Period = this.Period;
        CollectedAt = this.CollectedAt;
        Logs = this.Logs;
    }
}
