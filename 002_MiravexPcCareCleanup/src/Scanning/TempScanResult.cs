namespace Miravex.PcCare.Scanning;

/// <summary>
/// How a scan is run. NowUtc is the one age reference for every file.
/// </summary>
/// <param name="MaxDepth">Folders nested deeper than this under a category root are not opened.</param>
/// <param name="MaxSkippedItems">Cap on the skipped rows kept; the counts still include every skip.</param>
public sealed record TempScanOptions(
    TimeSpan MinimumAge,
    DateTime NowUtc,
    int MaxDepth = 64,
    int MaxSkippedItems = 5000);

/// <summary>Running totals while a scan walks, and the folder it is reading.</summary>
public sealed record ScanProgress(
    int FilesExamined,
    int ItemsFound,
    long BytesFound,
    string CurrentFolder);

/// <summary>
/// A file the scan offers, with the state it had then so the engine can tell if it changed before
/// deletion. Reason is the text shown beside it.
/// </summary>
public sealed record ScannedFile(
    string CategoryId,
    string FullPath,
    long Length,
    DateTime LastWriteTimeUtc,
    DateTime CreationTimeUtc,
    string Reason)
{
    public DateTime NewestTimestampUtc => LastWriteTimeUtc > CreationTimeUtc ? LastWriteTimeUtc : CreationTimeUtc;
}

/// <summary>An item the scan left out, and why. Detail, when set, replaces the reason's usual sentence.</summary>
public sealed record SkippedFile(
    string CategoryId,
    string FullPath,
    SkipReason Reason,
    string? Detail = null);

/// <summary>A folder the scan couldn't open, tagged with its category id.</summary>
public sealed record InaccessibleLocation(
    string CategoryIdOrRoot,
    string Path,
    string Reason);

/// <summary>One requested category's share of a scan.</summary>
public sealed record CategoryScanSummary(
    string CategoryId,
    bool RootExists,
    string? UnavailableReason,
    int FilesExamined,
    int EligibleFiles,
    long EligibleBytes);

/// <summary>
/// What a scan found. Nothing was deleted. A cancelled scan carries the partial totals.
/// </summary>
public sealed class TempScanResult
{
    public required DateTimeOffset StartedAt { get; init; }

    public required DateTimeOffset FinishedAt { get; init; }

    public required bool Cancelled { get; init; }

    /// <summary>The age rule the files were offered under, in whole days.</summary>
    public required int MinimumAgeDays { get; init; }

    public required IReadOnlyList<ScannedFile> EligibleFiles { get; init; }

    public long EligibleBytes => EligibleFiles.Sum(f => f.Length);

    public required int FilesExamined { get; init; }

    /// <summary>Every skip, including those past the SkippedItems cap.</summary>
    public required int SkippedTotal { get; init; }

    public required IReadOnlyList<SkippedFile> SkippedItems { get; init; }

    public required IReadOnlyList<InaccessibleLocation> Inaccessible { get; init; }

    public required IReadOnlyDictionary<SkipReason, int> SkipCounts { get; init; }

    public required IReadOnlyList<CategoryScanSummary> Categories { get; init; }
}
