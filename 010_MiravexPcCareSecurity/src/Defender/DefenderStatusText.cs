using System.Globalization;
namespace Miravex.PcCare.Security.Defender;
/// <summary>
/// How the surfaces phrase Defender's state.
/// </summary>
public static class DefenderStatusText
{
    /// <summary>Shown where a reading couldn't be taken.</summary>
    public const string Unavailable = "Unavailable";

    /// <summary>Operating state, for the row beside "Microsoft Defender".</summary>
    public static string Operating(DefenderStatus status) => status.Availability switch
    {
        DefenderAvailability.Active => "Running as your antivirus",
        DefenderAvailability.Passive => "Passive mode (another antivirus is your main one)",
        DefenderAvailability.NotRunning => "Not running",
        DefenderAvailability.Unrecognized => $"Running (Microsoft Defender reports mode \"{status.RunningMode.Value}\")",
        _ => Unavailable
    };

    /// <summary>Real-time protection: on, off, or unavailable.</summary>
    public static string RealTime(DefenderStatus status)
        => status.RealTimeProtectionEnabled switch
        {
            { IsKnown: true, Value: true } => "On",
            { IsKnown: true, Value: false } => "Off",
            _ => Unavailable
        };

    /// <summary>
    /// Definition status: the version and when it was updated.
    /// </summary>
    /// <remarks>
    /// When the version is known but its update time isn't, the version is shown with a note
    /// saying why no time is given.
    /// </remarks>
    public static string Definitions(DefenderStatus status)
    {
        // A known but empty version is treated the same as an unread one.
        if (status.SignatureVersion is not { IsKnown: true, Value: { Length: > 0 } version })
        {
            return Unavailable;
        }

        // Known-null means Defender holds no time; not known means it couldn't be read, and each
        // gets its own note.
        return status.SignaturesLastUpdated switch
        {
            { IsKnown: true, Value: { } updated } => $"Version {version}, updated {When(updated)}",
            { IsKnown: true } => $"Version {version} (Microsoft Defender has no update time recorded)",
            _ => $"Version {version} (update time unavailable)"
        };
    }

    /// <summary>A scan time such as "Last full scan".</summary>
    public static string ScanTime(Reading<DateTimeOffset?> reading)
        => reading switch
        {
            { IsKnown: true, Value: { } time } => When(time),
            { IsKnown: true } => "None recorded by Microsoft Defender",
            _ => Unavailable
        };

    /// <summary>A local timestamp in the product's format.</summary>
    public static string When(DateTimeOffset time)
        => time.ToLocalTime().ToString("dddd d MMMM yyyy 'at' h:mm tt", CultureInfo.CurrentCulture);

    /// <summary>The one sentence the History surface says about Defender's own record.</summary>
    public static string History(DetectionHistory history)
    {
        if (!history.Available)
        {
            // Problem is appended as given; a null Problem leaves "Unavailable. " with nothing
            // after it.
            return $"Unavailable. {history.Problem}";
        }

        if (history.Detections.Count == 0)
        {
            return "Microsoft Defender's history on this PC lists no detections.";
        }

        // Each detection falls back to its last status change when the initial time is missing;
        // Max over nullable values skips nulls and gives null only when every entry has neither
        // time.
        DateTimeOffset? latest = history.Detections.Max(d => d.InitialDetectionTime ?? d.LastStatusChangeTime);
        // N0 adds group separators, e.g. 1234 becomes "1,234 detections" in an English culture.
        string count = history.Detections.Count == 1 ? "1 detection" : $"{history.Detections.Count:N0} detections";

        return $"Microsoft Defender's history on this PC lists {count}."
               + (latest is { } t ? $" The most recent was on {When(t)}." : "")
               + " To review them, open Windows Security, then Virus & threat protection, then Protection history.";
    }
}
