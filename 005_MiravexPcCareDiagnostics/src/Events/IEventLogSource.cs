namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// Walks one Windows event log, newest-first.
///
/// The CancellationToken is the app's shutdown signal.
/// </summary>
public interface IEventLogSource
{
    /// <summary>
    /// Walks <paramref name="logName" /> newest-first, limited to
    /// <paramref name="period" />, yielding <see cref="RawEventRecord" />s.
    ///
    /// The enumerable owns its platform session, so abandoning the walk
    /// before completion must be paired with disposing the enumerator.
    /// </summary>
    IEnumerable<RawEventRecord> ReadNewestFirst(
        string logName, TimeSpan period, CancellationToken cancellationToken);
}
