namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// What one log yielded for the requested period.
///
/// A result — not a throw. Events are counted per severity separately from
/// the retained list, so the tally survives the list limit.
///
/// When the log could not be read, <see cref="Status" /> says why and
/// <see cref="Problem" /> carries the sentence to show.
/// </summary>
public sealed record LogReadResult
{
    /// <summary>
    /// IsRetained defaults to false, because only a merge marks a result as retained. Nothing is
    /// validated. Unavailable passes an empty list and empty counts, so that result has HasData
    /// false.
    /// </summary>
    public LogReadResult(
        EventLogKind Log,
        LogReadStatus Status,
        string Problem,
        IReadOnlyList<WindowsEventEntry> Entries,
        IReadOnlyDictionary<EventSeverity, int> Counts,
        bool ListLimitReached,
        bool CountLimitReached,
        bool StoppedEarly,
        DateTimeOffset CollectedAt,
        bool IsRetained = false)
    {
        this.Log = Log;
        this.Status = Status;
        this.Problem = Problem;
        this.Entries = Entries;
        this.Counts = Counts;
        this.ListLimitReached = ListLimitReached;
        this.CountLimitReached = CountLimitReached;
        this.StoppedEarly = StoppedEarly;
        this.CollectedAt = CollectedAt;
        this.IsRetained = IsRetained;
    }

    /// <summary>Which log this describes. Always set.</summary>
    public EventLogKind Log { get; init; }

    /// <summary>Whether the log was readable.</summary>
    public LogReadStatus Status { get; init; }

    /// <summary>The sentence shown when the log could not be read.</summary>
    public string Problem { get; init; }

    /// <summary>The retained events. Empty when the log could not be read
    /// or nothing matched.</summary>
    public IReadOnlyList<WindowsEventEntry> Entries { get; init; }

    /// <summary>How many events matched, per severity. Empty when the log
    /// could not be read.</summary>
    public IReadOnlyDictionary<EventSeverity, int> Counts { get; init; }

    /// <summary>True when <see cref="Entries" /> reached its limit and
    /// further matches existed.</summary>
    public bool ListLimitReached { get; init; }

    /// <summary>True when a severity count reached its limit before the log
    /// ran out of matching events, so <see cref="Counts" /> holds a ceiling
    /// rather than a total.</summary>
    public bool CountLimitReached { get; init; }

    /// <summary>True when the pass stopped before the end of the log. The
    /// log still yielded what it found.</summary>
    public bool StoppedEarly { get; init; }

    /// <summary>When this was read.</summary>
    public DateTimeOffset CollectedAt { get; init; }

    /// <summary>True when retained from an earlier read rather than read
    /// by the current pass.</summary>
    public bool IsRetained { get; init; }

    /// <summary>True when the log was read, or when it yielded entries or
    /// non-zero counts regardless of status.</summary>
    public bool HasData =>
        Status == LogReadStatus.Read || Entries.Count > 0
            || Counts.Values.Any(static c => c > 0);

    /// <summary>The tally for one severity, or zero when none were read.</summary>
    public int CountFor(EventSeverity severity) =>
        Counts.TryGetValue(severity, out var count) ? count : 0;

    /// <summary>A log that could not be read, carrying no data.</summary>
    public static LogReadResult Unavailable(
        EventLogKind log, LogReadStatus status, string problem, DateTimeOffset at) =>
        new(log, status, problem, [], new Dictionary<EventSeverity, int>(), false, false, false, at);

    /// <summary>
    /// The out parameters mirror the constructor order, IsRetained included, so deconstructing and
    /// rebuilding a result keeps the retained flag.
    /// </summary>
    public void Deconstruct(
        out EventLogKind Log,
        out LogReadStatus Status,
        out string Problem,
        out IReadOnlyList<WindowsEventEntry> Entries,
        out IReadOnlyDictionary<EventSeverity, int> Counts,
        out bool ListLimitReached,
        out bool CountLimitReached,
        out bool StoppedEarly,
        out DateTimeOffset CollectedAt,
        out bool IsRetained)
    {
        Log = this.Log;
        Status = this.Status;
        Problem = this.Problem;
        Entries = this.Entries;
        Counts = this.Counts;
        ListLimitReached = this.ListLimitReached;
        CountLimitReached = this.CountLimitReached;
        StoppedEarly = this.StoppedEarly;
        CollectedAt = this.CollectedAt;
        IsRetained = this.IsRetained;
    }
}
