using System.Diagnostics.Eventing.Reader;

namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// Walks a Windows event log through the event log reader, newest-first, asking Windows only for
/// Critical, Error and Warning events inside the period.
/// </summary>
public sealed class WindowsEventLogSource : IEventLogSource
{
    public IEnumerable<RawEventRecord> ReadNewestFirst(string logName, TimeSpan period, CancellationToken cancellationToken)
    {
        var milliseconds = (long)period.TotalMilliseconds;
        var query = new EventLogQuery(logName, PathType.LogName,
            $"*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= {milliseconds}]]]")
        {
            ReverseDirection = true,
        };

        // The reader holds the log session; leaving the walk early disposes it with the enumerator.
        using var reader = new EventLogReader(query);
        for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
        {
            // Each record holds its own handle. The callbacks are valid until the walk moves on,
            // which is when the record is disposed.
            using (record)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var current = record;
                yield return new RawEventRecord(
                    current.ProviderName ?? "",
                    current.Id,
                    current.Level ?? 0,
                    current.TimeCreated is { } created ? new DateTimeOffset(created) : null,
                    current.RecordId,
                    current.MachineName,
                    current.ProcessId,
                    () => Safe(() => current.FormatDescription() ?? "", ""),
                    () => Safe<IReadOnlyList<string>>(
                        () => current.Properties.Select(p => p.Value?.ToString() ?? "").ToList(), []),
                    () => Safe(() => current.TaskDisplayName ?? "", ""));
            }
        }
    }

    /// <summary>
    /// A provider whose message files are missing or unreadable makes these reads throw; the event
    /// itself is still shown, without that part.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (EventLogException)
        {
            return fallback;
        }
    }
}
