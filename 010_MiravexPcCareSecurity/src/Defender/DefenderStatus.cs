namespace Miravex.PcCare.Security.Defender;
/// <summary>
/// Microsoft Defender Antivirus as this PC sees it, and whether PC Care can ask it to act.
/// </summary>
/// <param name="Availability">The summary answer almost every screen shows first.</param>
/// <param name="RunningMode">Defender's own <c>AMRunningMode</c>, when it could be read.</param>
/// <param name="AntivirusEnabled">Whether Defender reports itself enabled as the antivirus.</param>
/// <param name="ServiceEnabled">Whether the antimalware service is reported as enabled.</param>
/// <param name="RealTimeProtectionEnabled">Whether the scanner watches files as they open.</param>
/// <param name="TamperProtected">Whether Tamper Protection was on when the reading was taken.</param>
/// <param name="SignatureVersion">The threat database's version, <c>AntivirusSignatureVersion</c>.</param>
/// <param name="SignaturesLastUpdated">When the threat database last changed.</param>
/// <param name="LastQuickScanEnd">When Defender's last quick scan ended, by its own record.</param>
/// <param name="LastFullScanEnd">As above, for the last full scan.</param>
/// <param name="ProductVersion">The engine build, <c>AMProductVersion</c>.</param>
/// <param name="Problem">Why Defender can't be used as expected, or couldn't be read. <c>null</c> otherwise.</param>
public sealed record DefenderStatus(
    DefenderAvailability Availability,
    Reading<string> RunningMode,
    Reading<bool> AntivirusEnabled,
    Reading<bool> ServiceEnabled,
    Reading<bool> RealTimeProtectionEnabled,
    Reading<bool> TamperProtected,
    Reading<string> SignatureVersion,
    Reading<DateTimeOffset?> SignaturesLastUpdated,
    Reading<DateTimeOffset?> LastQuickScanEnd,
    Reading<DateTimeOffset?> LastFullScanEnd,
    Reading<string> ProductVersion,
    string? Problem)
{
    /// <summary>The reading for a PC where it couldn't be read at all.</summary>
    public static DefenderStatus Unavailable(string problem) => new(
        DefenderAvailability.Unavailable,
        Reading<string>.Unknown, Reading<bool>.Unknown, Reading<bool>.Unknown, Reading<bool>.Unknown,
        Reading<bool>.Unknown, Reading<string>.Unknown, Reading<DateTimeOffset?>.Unknown,
        Reading<DateTimeOffset?>.Unknown, Reading<DateTimeOffset?>.Unknown, Reading<string>.Unknown,
        problem);

    /// <summary>Whether PC Care can ask Defender to scan right now.</summary>
    public bool CanScan => Availability is DefenderAvailability.Active
        or DefenderAvailability.Passive or DefenderAvailability.Unrecognized;

    /// <summary>Whether PC Care can ask it to take its own definitions and check again.</summary>
    public bool CanUpdateDefinitions => CanScan;

    /// <summary>Whether Defender acts on what it finds, which only an active instance does.</summary>
    public bool RemediatesThreats => Availability == DefenderAvailability.Active;
}
