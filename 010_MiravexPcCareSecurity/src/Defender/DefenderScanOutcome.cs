namespace Miravex.PcCare.Security.Defender;

/// <summary>
/// What a scan just did, once the screen has waited for it.
///
/// Falls out of comparing Get-MpComputerStatus's cumulative counters across a scan — there is no
/// cmdlet that reports "threats found in scan X". Computed in
/// <see cref="DefenderService"/>, shaped here so none of the Defender screens have to
/// redo the arithmetic and none of them can slip back into implying that a scan guarantees anything.
/// </summary>
public sealed record DefenderScanOutcome(
    ScanOutcomeKind Kind,
    DefenderScanKind ScanKind,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Headline,
    string Detail,
    IReadOnlyList<DefenderFinding> FindingsDuringScan,
    int EarlierDetectionCount = 0,
    string? ErrorCode = null,
    bool AdministratorApprovalMayHelp = false,
    bool SuggestWindowsSecurity = false)
{
    /// <summary>Shown on every completed-scan card.</summary>
    public const string NotAGuarantee =
        "This covers only what Microsoft Defender checked in this scan. It isn't a guarantee that your PC is free of harmful software.";

    /// <summary>
    /// CompletedResultUnavailable counts as completed, so it also gets the completed-scan card and its notice.
    /// Any kind not listed here is treated as not completed.
    /// </summary>
    public bool Completed => Kind is ScanOutcomeKind.NoThreatsReported
        or ScanOutcomeKind.ThreatsReported
        or ScanOutcomeKind.CompletedNeedsAttention
        or ScanOutcomeKind.CompletedResultUnavailable;
}
