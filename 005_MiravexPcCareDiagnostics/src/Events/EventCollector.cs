using System.Diagnostics.Eventing.Reader;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// Reads the Application and System logs over one period: counts Critical, Error and Warning
/// events per log and keeps the newest of them for the list. A log that can't be read comes back
/// as a result saying why, never as a throw.
/// </summary>
public sealed class EventCollector
{
    /// <summary>The newest entries kept per log for the list.</summary>
    public const int ListLimit = 200;

    /// <summary>Past this many events of one severity in one log, the count shows a minimum.</summary>
    public const int CountLimit = 10_000;

    private readonly IEventLogSource _source;
    private readonly IAppLog _log;
    private readonly TimeProvider _time;
    private readonly IToolAccess _access;

    public EventCollector(IEventLogSource source, IAppLog log, TimeProvider? time = null, IToolAccess? toolAccess = null)
    {
        _source = source;
        _log = log;
        _time = time ?? TimeProvider.System;
        _access = toolAccess ?? ToolAccess.Unrestricted;
    }

    /// <summary>Reads both logs off the UI thread.</summary>
    public Task<EventCollection> CollectAsync(EventPeriod period, CancellationToken cancellationToken)
    {
        // Demand runs on the caller's thread, so a locked plan throws from this call itself.
        _access.Demand(ToolArea.Diagnostics);

        return Task.Run(() => Collect(period, cancellationToken), cancellationToken);
    }

    private EventCollection Collect(EventPeriod period, CancellationToken cancellationToken)
    {
        var span = period == EventPeriod.Last7Days ? TimeSpan.FromDays(7) : TimeSpan.FromHours(24);
        var logs = Enum.GetValues<EventLogKind>().Select(log => Read(log, span, cancellationToken)).ToList();
        return new EventCollection(period, _time.GetUtcNow(), logs);
    }

    /// <summary>The name Windows gives each log.</summary>
    private static string LogName(EventLogKind log) => log switch
    {
        EventLogKind.System => "System",
        _ => "Application",
    };

    private LogReadResult Read(EventLogKind log, TimeSpan span, CancellationToken cancellationToken)
    {
        var entries = new List<WindowsEventEntry>();
        var counts = new Dictionary<EventSeverity, int>();
        var listLimitReached = false;
        var countLimitReached = false;

        try
        {
            foreach (var record in _source.ReadNewestFirst(LogName(log), span, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Levels 1, 2 and 3 are Critical, Error and Warning; anything else isn't reported.
                if (record.Level is < 1 or > 3)
                {
                    continue;
                }

                var severity = (EventSeverity)record.Level;
                var count = counts.GetValueOrDefault(severity);
                if (count >= CountLimit)
                {
                    countLimitReached = true;
                    // Once every severity is at its limit nothing more can be learned, so the walk ends.
                    if (counts.Count == 3 && counts.Values.All(c => c >= CountLimit))
                    {
                        break;
                    }

                    continue;
                }

                counts[severity] = count + 1;

                // The walk is newest-first, so the first entries are the newest. Only these are
                // described, since describing an event is the slow part.
                if (entries.Count < ListLimit)
                {
                    entries.Add(Entry(log, severity, record));
                }
                else
                {
                    listLimitReached = true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return Stopped(log, LogReadStatus.Cancelled, $"Reading the {log} log was cancelled.");
        }
        catch (Exception ex)
        {
            _log.Warn($"Reading the {LogName(log)} event log failed: {ex.Message}");
            return ex switch
            {
                UnauthorizedAccessException => Stopped(log, LogReadStatus.AccessDenied, $"Windows didn't allow PC Care to read the {log} log."),
                EventLogNotFoundException => Stopped(log, LogReadStatus.NotFound, $"Windows has no {log} log on this PC."),
                _ => Stopped(log, LogReadStatus.Failed, $"The {log} log couldn't be read."),
            };
        }

        return new LogReadResult(log, LogReadStatus.Read, "", entries, counts,
            listLimitReached, countLimitReached, StoppedEarly: false, _time.GetUtcNow());

        // What was read before the walk stopped is kept and marked as stopped early; a log that
        // gave nothing is unavailable.
        LogReadResult Stopped(EventLogKind kind, LogReadStatus status, string problem) =>
            counts.Count == 0
                ? LogReadResult.Unavailable(kind, status, problem, _time.GetUtcNow())
                : new LogReadResult(kind, status, problem + " Results are incomplete.", entries, counts,
                    listLimitReached, countLimitReached, StoppedEarly: true, _time.GetUtcNow());
    }

    private static WindowsEventEntry Entry(EventLogKind log, EventSeverity severity, RawEventRecord record)
    {
        var category = record.TaskCategory();
        return new WindowsEventEntry(
            log,
            record.Provider,
            record.EventId,
            severity,
            record.TimeCreated,
            record.RecordId,
            record.Describe(),
            record.EventData(),
            string.IsNullOrWhiteSpace(category) ? null : category,
            record.MachineName,
            record.ProcessId);
    }
}
