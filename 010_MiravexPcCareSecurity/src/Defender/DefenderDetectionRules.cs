namespace Miravex.PcCare.Security.Defender;

/// <summary>
/// A detection with its plain-words label: the shape the screen renders from rather than from the
/// WMI object.
/// </summary>
public sealed record DefenderFinding(
    string ThreatName,
    FindingState State,
    DateTimeOffset? DetectedAt,
    string Source,
    int ResourceCount)
{
    /// <summary>Short name for the state — what the table's status column shows.</summary>
    public string StateText => DefenderDetectionRules.Describe(State);

    /// <summary>Still unresolved: active, an action that didn't finish, or a status that wasn't reported.</summary>
    public bool IsUnresolved => State is FindingState.Active or FindingState.ActionFailed or FindingState.Unknown;
}

/// <summary>Detections from this scan, set apart from anything older.</summary>
public sealed record DetectionSplit(
    IReadOnlyList<DefenderFinding> DuringScan,
    IReadOnlyList<DefenderFinding> Earlier,
    bool HasUndatedDetections);

/// <summary>
/// Turning what the cmdlets send back into what the screen says about it.
///
/// Pure, and kept separate from the screens that read Defender's cache so the wording on "still
/// here" and "gone" is decided in exactly one place.
/// Nothing here touches WMI or the registry, which is what lets it be tested without a Windows PC
/// to run Defender on.
/// </summary>
public static class DefenderDetectionRules
{
    // ── state ───────────────────────────────────────────────────────────

    /// <summary>
    /// ThreatStatusID → state.
    ///
    /// A threat still marked active reads as active whatever its status says — a cache entry can read
    /// as cleaned while Defender is still on it, and the screen says action is needed rather than
    /// trusting the name of the field.
    ///
    /// 101 to 105 and 107 are actions Defender started but couldn't finish; anything not listed is
    /// reported as unknown rather than guessed.
    /// </summary>
    public static FindingState Classify(int threatStatusId, bool? isActive)
    {
        // Only an explicit true overrides the status code. Null and false both fall through to the
        // ThreatStatusID mapping.
        if (isActive == true) return FindingState.Active;

        return threatStatusId switch
        {
            1                           => FindingState.Active,
            2 or 4                      => FindingState.Removed,
            3                           => FindingState.Quarantined,
            5                           => FindingState.Allowed,
            6                           => FindingState.Blocked,
            101 or 102 or 103 or 104 or 105 or 107
                                        => FindingState.ActionFailed,
            _                           => FindingState.Unknown
        };
    }

    /// <summary>One-line wording for the state column. Explicit rather than the enum name's camelCase.</summary>
    public static string Describe(FindingState state) => state switch
    {
        FindingState.Active       => "Still active: action needed",
        FindingState.Quarantined  => "Quarantined by Microsoft Defender",
        FindingState.Removed      => "Removed by Microsoft Defender",
        FindingState.Blocked      => "Blocked by Microsoft Defender",
        FindingState.Allowed      => "Allowed on this PC",
        FindingState.ActionFailed => "Microsoft Defender couldn't finish its action",
        _                         => "Status not reported"
    };

    /// <summary>
    /// Where a detection came from, when the cmdlets say. Values not mapped here fall back to the
    /// general label rather than guessing.
    /// </summary>
    public static string DescribeSource(int detectionSourceTypeId) => detectionSourceTypeId switch
    {
        1 => "Scan started by a person",
        2 => "Scan started by Windows",
        3 => "Real-time protection",
        4 => "Downloads and attachments check",
        5 => "Network inspection",
        7 => "Early launch protection",
        _ => "Microsoft Defender"
    };

    // ── splitting during-scan from earlier ──────────────────────────────

    // The clocks this compares across aren't the same clock. Get-MpComputerStatus's scan times run
    // to the second; the projection's InitialDetectionTime runs to a few decimal places and isn't aligned
    // the same way. Without a margin a scan window can come back empty even though it found things,
    // so this allows five seconds before the start and two minutes after the end.
    internal static readonly TimeSpan StartSkew = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan EndSkew   = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Detections within (scanStarted − 5 s, scanFinished + 2 min) of the completed scan are attributed
    /// to it; the rest are carried alongside, marked as earlier.
    ///
    /// <paramref name="scanFinished"/> must be the END time of the scan.
    ///
    /// A detection with no time at all can't be attributed to the scan; it is listed as earlier and
    /// <c>HasUndatedDetections</c> says so — so the screen doesn't promise anything the data doesn't say.
    /// </summary>
    public static DetectionSplit Split(
        IEnumerable<DefenderDetection> detections,
        DateTimeOffset scanStarted,
        DateTimeOffset scanFinished)
    {
        // Both bounds are inclusive below. For example, a scan from 10:00:00 to 10:05:00 gives a
        // window from 09:59:55 to 10:07:00.
        var windowStart = scanStarted - StartSkew;
        var windowEnd   = scanFinished + EndSkew;

        var during = new List<DefenderFinding>();
        var earlier = new List<DefenderFinding>();
        var undated = false;

        foreach (var detection in detections)
        {
            // A blank or whitespace name is replaced, so the table never shows an empty cell.
            // DetectedAt keeps only InitialDetectionTime, even when a fallback time was used
            // below.
            var finding = new DefenderFinding(
                string.IsNullOrWhiteSpace(detection.ThreatName) ? "Name not reported" : detection.ThreatName,
                Classify(detection.ThreatStatusId, detection.ThreatIsActive),
                detection.InitialDetectionTime,
                DescribeSource(detection.DetectionSourceTypeId),
                detection.ResourceCount);
            // This is used only to decide whether the detection is undated. A detection with just
            // a status-change time still counts as dated and goes through the window checks.
            var when = detection.InitialDetectionTime ?? detection.LastStatusChangeTime;

            if (when is null)
            {
                undated = true;
                earlier.Add(finding);
                continue;
            }

            // The detection's own first-seen time is checked first. When it is present, it alone
            // decides whether the detection falls in the window.
            var withinScan = detection.InitialDetectionTime is { } initial
                && initial >= windowStart && initial <= windowEnd;

            if (withinScan)
            {
                during.Add(finding);
                continue;
            }

            // Fall back to the status-change time only when it's the detection's own time that's missing,
            // so a known-old detection with a freshly changed status doesn't slip back into "found by this scan"
            var fallback = detection.InitialDetectionTime is null ? detection.LastStatusChangeTime : null;
            // This is reached only when InitialDetectionTime is null. Otherwise fallback is null
            // and the detection drops through to earlier.
            if (fallback is not null && fallback.Value >= windowStart && fallback.Value <= windowEnd)
            {
                during.Add(finding);
                continue;
            }

            earlier.Add(finding);
        }

        // Newest comes first. With the default comparer a null DetectedAt sorts lowest, so undated
        // entries and fallback-attributed ones end up at the bottom of their list.
        return new DetectionSplit(
            DuringScan: during.OrderByDescending(f => f.DetectedAt).ToList(),
            Earlier: earlier.OrderByDescending(f => f.DetectedAt).ToList(),
            HasUndatedDetections: undated);
    }
}
