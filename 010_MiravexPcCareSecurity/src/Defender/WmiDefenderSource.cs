using System.Management;
using System.Runtime.InteropServices;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Security.Defender;

/// <summary>
/// Reads Defender state from the Defender WMI namespace, one row at a time, and hands the raw values to
/// DefenderStatusInterpreter. A missing status row is reported as Defender not being installed.
/// </summary>
public sealed class WmiDefenderSource : IDefenderStatusSource, IDefenderDetectionSource
{
    /// <summary>
    /// The escaped string is \\.\root\Microsoft\Windows\Defender, where "." means the local
    /// computer.
    /// </summary>
    private const string Namespace = "\\\\.\\root\\Microsoft\\Windows\\Defender";

    // Bounded so a busy engine can't hang the caller.
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(20);

    private readonly IAppLog _log;

    public WmiDefenderSource(IAppLog log)
    {
        _log = log;
    }

    /// <summary>
    /// Every query failure matched by IsQueryFailure is turned into a status; any other exception
    /// type reaches the caller.
    /// </summary>
    public DefenderStatus ReadStatus()
    {
        try
        {
            // Exactly one row exists or not. An empty result is "row not present" - Defender is treated as not
            // installed.
            Dictionary<string, object?>? row = Query("SELECT * FROM MSFT_MpComputerStatus").FirstOrDefault();

            if (row is null)
            {
                return DefenderStatusInterpreter.Interpret(null, StatusQueryProblem.NotInstalled, null);
            }

            return DefenderStatusInterpreter.Interpret(row, StatusQueryProblem.None, null);
        }
        catch (Exception exception) when (IsQueryFailure(exception))
        {
            StatusQueryProblem problem = Classify(exception);
            _log.Warn($"Defender status query failed ({problem}): {exception.Message}");
            // Only a plain failure carries the exception's type name as detail; not-installed and
            // access-denied already say what happened.
            return DefenderStatusInterpreter.Interpret(
                null, problem, problem == StatusQueryProblem.Failed ? exception.GetType().Name : null);
        }
    }

    /// <summary>
    /// If either query throws, the whole history is reported as unread with an empty list, never as
    /// a partial one.
    /// </summary>
    public DetectionHistory ReadDetections()
    {
        try
        {
            // Threat names and activity live on MSFT_MpThreat; each detection row is matched to them by its threat ID.
            Dictionary<long, (string? Name, bool? IsActive)> index = new();

            // Rows with no readable ThreatID are skipped, and a repeated ID keeps the last row
            // read.
            foreach (Dictionary<string, object?> row in Query("SELECT ThreatID, ThreatName, IsActive FROM MSFT_MpThreat"))
            {
                if (ToLong(row.GetValueOrDefault("ThreatID")) is { } id)
                {
                    index[id] = (row.GetValueOrDefault("ThreatName") as string, row.GetValueOrDefault("IsActive") as bool?);
                }
            }

            List<DefenderDetection> detections = [];

            foreach (Dictionary<string, object?> row in Query("SELECT * FROM MSFT_MpThreatDetection"))
            {
                // A missing ThreatID becomes 0. When the lookup misses, the tuple stays default,
                // so ThreatName and ThreatIsActive are null.
                long threatId = ToLong(row.GetValueOrDefault("ThreatID")) ?? 0;
                index.TryGetValue(threatId, out (string? Name, bool? IsActive) threat);

                detections.Add(new DefenderDetection(
                    DetectionId: row.GetValueOrDefault("DetectionID") as string ?? "",
                    ThreatId: threatId,
                    ThreatName: threat.Name,
                    ThreatStatusId: (int)(ToLong(row.GetValueOrDefault("ThreatStatusID")) ?? 0),
                    ThreatIsActive: threat.IsActive,
                    DetectionSourceTypeId: (int)(ToLong(row.GetValueOrDefault("DetectionSourceTypeID")) ?? 0),
                    InitialDetectionTime: row.GetValueOrDefault("InitialDetectionTime") as DateTimeOffset?,
                    LastStatusChangeTime: row.GetValueOrDefault("LastThreatStatusChangeTime") as DateTimeOffset?,
                    ResourceCount: (row.GetValueOrDefault("Resources") as string[])?.Length ?? 0));
            }

            return new DetectionHistory(true, detections, null);
        }
        catch (Exception exception) when (IsQueryFailure(exception))
        {
            StatusQueryProblem problem = Classify(exception);

            _log.Warn($"Defender detection history query failed ({problem}): {exception.Message}");

            // A refused query reads differently from any other failure.
            return new DetectionHistory(false, [], problem == StatusQueryProblem.AccessDenied
                ? "Windows didn't allow PC Care to read Microsoft Defender's detection history."
                : "Microsoft Defender's detection history couldn't be read.");
        }
    }

    /// <summary>
    /// All rows are copied into dictionaries before returning, so the searcher, the collection and
    /// each instance can be disposed here.
    /// </summary>
    private static List<Dictionary<string, object?>> Query(string wql)
    {
        ManagementScope scope = new(Namespace);
        ObjectQuery query = new(wql);

        // Bounded by QueryTimeout; ReturnImmediately is turned off because every row is read anyway.
        System.Management.EnumerationOptions options = new()
        {
            Timeout = QueryTimeout,
            ReturnImmediately = false
        };

        using ManagementObjectSearcher searcher = new(scope, query, options);
        using ManagementObjectCollection results = searcher.Get();

        List<Dictionary<string, object?>> rows = [];

        foreach (ManagementBaseObject baseObject in results)
        {
            using ManagementObject instance = (ManagementObject)baseObject;
            // Case-insensitive keys, so callers may use "ThreatID" or "threatid" alike.
            Dictionary<string, object?> row = new(StringComparer.OrdinalIgnoreCase);

            foreach (PropertyData property in instance.Properties)
            {
                // CIM datetime values arrive as DMTF strings; convert them here so everything above reads one type.
                row[property.Name] = property.Type == CimType.DateTime && property.Value is string dmtf && dmtf.Length > 0
                    ? ToTime(dmtf)
                    : property.Value;
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// A malformed DMTF value yields null instead of throwing, so one bad timestamp doesn't fail
    /// the whole query.
    /// </summary>
    private static DateTimeOffset? ToTime(string dmtf)
    {
        try
        {
            return new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(dmtf));
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// WMI hands integer properties back as whichever CLR integer type matches the CIM type.
    /// Anything else is parsed from its text, for example "42" gives 42; unparseable text gives
    /// null.
    /// </summary>
    private static long? ToLong(object? value) =>
        value switch
        {
            null => null,
            long signed => signed,
            ulong unsigned => (long)unsigned,
            int i => i,
            uint u => u,
            byte b => b,
            sbyte sb => sb,
            short s => s,
            ushort us => us,
            _ => long.TryParse(value.ToString(), out long parsed) ? parsed : null
        };

    /// <summary>
    /// Only these exception types count as a query failure that gets reported; all others
    /// propagate.
    /// </summary>
    private static bool IsQueryFailure(Exception exception)
    {
        return exception is ManagementException
            or COMException
            or UnauthorizedAccessException
            or TimeoutException
            or InvalidOperationException;
    }

    /// <summary>
    /// Distinguishes "Defender isn't installed/usable" from "we asked but the operating system said no"
    /// (access denied), which the user needs to resolve differently.
    /// </summary>
    internal static StatusQueryProblem Classify(Exception exception)
    {
        switch (exception)
        {
            case ManagementException:
                // WMI reports a missing namespace or class as "not found", "invalid namespace" or "invalid class".
                return ((ManagementException)exception).ErrorCode switch
                {
                    ManagementStatus.NotFound or ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass => StatusQueryProblem.NotInstalled,
                    ManagementStatus.AccessDenied => StatusQueryProblem.AccessDenied,
                    _ => StatusQueryProblem.Failed
                };

            case UnauthorizedAccessException:
                return StatusQueryProblem.AccessDenied;

            case COMException:
                // E_ACCESSDENIED (0x80070005).
                return exception.HResult == unchecked((int)0x80070005)
                    ? StatusQueryProblem.AccessDenied
                    : StatusQueryProblem.Failed;

            // TimeoutException and InvalidOperationException land here as Failed.
            default:
                return StatusQueryProblem.Failed;
        }
    }
}
