using Miravex.PcCare.Scanning;

namespace Miravex.PcCare.Cleanup;

/// <summary>What the engine is asked to do. The files come from a previous scan
/// and the user's selection.</summary>
/// <param name="MinimumAge">Safety floor: even an approved file is skipped if it
/// is newer than this (a file could have been written since the scan).</param>
public sealed record CleanupRequest(
    IReadOnlyList<ScannedFile> ApprovedFiles,
    IReadOnlyList<ResolvedCategory> Categories,
    TimeSpan MinimumAge);

/// <summary>
/// Length is the size recorded by the scan, so freed bytes count what was approved.
/// </summary>
public sealed record CleanupOutcome(
    string CategoryId,
    string FullPath,
    long Length,
    SkipReason? SkipReason,
    string? Detail = null)
{
    /// <summary>
    /// A null SkipReason is the only signal that the file was deleted.
    /// </summary>
    public bool Deleted => SkipReason is null;
}

/// <summary>
/// Total counts every approved file, including ones left unattempted after cancellation.
/// </summary>
public sealed record CleanupProgress(
    int Processed,
    int Total,
    int Deleted,
    long BytesFreed,
    string CurrentFile);
