namespace Miravex.PcCare.Scheduling;

/// <summary>
/// Remembers which scheduled occurrences have run. The anchor is the last cleanup occurrence the
/// runner claimed rather than "who last pressed Start", so cancelling and restarting can't make one
/// day run twice.
/// </summary>
public sealed record ScheduleRunLedger
{
    /// <summary>The most recent occurrence the runner claimed for a scan and cleanup.</summary>
    public DateTime? LastOccurrence { get; init; }

    /// <summary>
    /// Written together with LastOccurrence when an occurrence is claimed. It is not rolled back
    /// when the cleanup is refused.
    /// </summary>
    public DateTimeOffset? LastRunAt { get; init; }

    /// <summary>
    /// The occurrence already skipped because an entitlement check failed. Kept apart from
    /// <see cref="LastOccurrence"/>, which is only written on the path to running the scan — so a
    /// single skip per elapsed occurrence is recorded.
    /// </summary>
    public DateTime? LastSkippedOccurrence { get; init; }
}
