using System.Linq;

namespace Miravex.PcCare.Security.Mrt;

/// <summary>
/// What MRT's log produced.
/// </summary>
public sealed record MrtLogResult(MrtLogStatus Status, IReadOnlyList<MrtRun> Runs, string? Problem)
{
    /// <summary>
    /// The most recent run in the log, by <c>StartedAt</c> — runs without a start time are
    /// treated as the oldest.
    /// </summary>
    public MrtRun? Latest =>
        Runs.Count == 0 ? null : Runs.MaxBy(r => r.StartedAt ?? DateTimeOffset.MinValue);
}
