using Miravex.PcCare.Core.History;
using Miravex.PcCare.Scanning;

namespace Miravex.PcCare.Cleanup;

/// <summary>
/// How much free space a drive had before and after the run, for the summary — "freed 2.1 GB on C:" reads
/// better than just the aggregate total. A null value means the figure couldn't be read (an offline or
/// unplugged drive), so the summary says that rather than implying zero.
/// </summary>
public sealed record DriveFreeSpaceChange(string Drive, long? FreeBefore, long? FreeAfter)
{
    /// <summary>
    /// Null unless both readings exist; a negative value means the drive lost free space during the
    /// run.
    /// </summary>
    public long? Change => FreeBefore is { } before && FreeAfter is { } after
        ? after - before
        : null;
}

/// <summary>
/// What a cleanup run did, for the summary the user is shown and for the history entry.
/// </summary>
public sealed class CleanupResult
{
    public required DateTimeOffset StartedAt { get; init; }

    public required DateTimeOffset FinishedAt { get; init; }

    /// <summary>True if the user cancelled part-way. Everything already deleted stays deleted — there's
    /// no undo.</summary>
    public required bool Cancelled { get; init; }

    /// <summary>True when another task was already in progress, so this run did nothing. Shown as
    /// "not run" rather than as an error.</summary>
    public required bool BlockedByAnotherCleanup { get; init; }

    public required IReadOnlyList<CleanupOutcome> Deleted { get; init; }

    public required IReadOnlyList<CleanupOutcome> Skipped { get; init; }

    /// <summary>Eligible files the run hadn't reached when it was cancelled.</summary>
    public required int NotAttempted { get; init; }

    /// <summary>Folders left empty by the cleanup and removed afterwards.</summary>
    public required int FoldersRemoved { get; init; }

    public required IReadOnlyList<DriveFreeSpaceChange> DriveChanges { get; init; }

    public int FilesDeleted => Deleted.Count;

    /// <summary>
    /// Sums over Deleted only, so skipped files never count as freed space.
    /// </summary>
    public long BytesFreed => Deleted.Sum(d => d.Length);

    /// <summary>
    /// Every skipped outcome must carry a SkipReason; a null one throws here. Each call regroups
    /// the list, so cache the result if it is read more than once.
    /// </summary>
    public IReadOnlyDictionary<SkipReason, int> SkipCounts =>
        Skipped.GroupBy(s => s.SkipReason!.Value)
               .ToDictionary(g => g.Key, g => g.Count());
}

/// <summary>
/// Turns TempScanResult and CleanupResult into HistoryEntry, so scans and cleanups record the same shape
/// of entry. No paths go in: only counts and names.
/// </summary>
public static class HistoryMapping
{
    public static HistoryEntry FromScan(TempScanResult scan)
    {
        // A cancelled scan reports partial totals, so the wording says "before stopping" instead
        // of claiming nothing was deleted.
        var summary = scan.Cancelled
            ? $"Scan cancelled. Found {Miravex.PcCare.Core.Formatting.Format.Count(scan.EligibleFiles.Count, "eligible file")} ({Miravex.PcCare.Core.Formatting.Format.Bytes(scan.EligibleBytes)}) before stopping."
            : $"Found {Miravex.PcCare.Core.Formatting.Format.Count(scan.EligibleFiles.Count, "eligible file")} ({Miravex.PcCare.Core.Formatting.Format.Bytes(scan.EligibleBytes)}). Nothing was deleted.";
        return new HistoryEntry
        {
            Kind = HistoryEntryKind.Scan,
            StartedAt = scan.StartedAt,
            FinishedAt = scan.FinishedAt,
            Summary = summary,
            Cancelled = scan.Cancelled,
            Categories = scan.Categories.Select(c => c.CategoryId).ToList(),
            FilesExamined = scan.FilesExamined,
            EligibleFiles = scan.EligibleFiles.Count,
            EligibleBytes = scan.EligibleBytes,
            FilesSkipped = scan.SkippedTotal,
            LocationsNotAccessible = scan.Inaccessible.Count,
            SkipReasons = scan.SkipCounts.ToDictionary(p => SkipReasonText.Label(p.Key), p => p.Value)
        };
    }

    public static HistoryEntry FromCleanup(CleanupResult cleanup, HistoryEntryKind kind, TempScanResult? scan = null, string? notes = null)
    {
        // A run that didn't happen gets a distinct summary: an all-zero CleanupResult would
        // otherwise read as a completed run with nothing to delete.
        string summary;
        // Checked before Cancelled, so a blocked run never reports a cancellation count even if
        // Cancelled is also set.
        if (cleanup.BlockedByAnotherCleanup)
        {
            summary = "Not run: another PC Care task (a cleanup or a security scan) was already in progress.";
        }
        else
        {
            summary = $"Deleted {Miravex.PcCare.Core.Formatting.Format.Count(cleanup.FilesDeleted, "file")} and freed {Miravex.PcCare.Core.Formatting.Format.Bytes(cleanup.BytesFreed)}. Skipped {Miravex.PcCare.Core.Formatting.Format.Count(cleanup.Skipped.Count, "file")}.";
            if (cleanup.Cancelled)
            {
                // NotAttempted is only mentioned when cancelled, since otherwise every eligible
                // file was attempted.
                summary += $" Cancelled with {Miravex.PcCare.Core.Formatting.Format.Count(cleanup.NotAttempted, "file")} not attempted.";
            }
        }

        return new HistoryEntry
        {
            Kind = kind,
            StartedAt = scan?.StartedAt ?? cleanup.StartedAt,
            FinishedAt = cleanup.FinishedAt,
            Summary = summary,
            Cancelled = cleanup.Cancelled,
            Categories = cleanup.Deleted.Concat(cleanup.Skipped).Select(o => o.CategoryId).Distinct().ToList(),
            FilesExamined = scan?.FilesExamined ?? 0,
            EligibleFiles = scan?.EligibleFiles.Count ?? cleanup.Deleted.Count + cleanup.Skipped.Count + cleanup.NotAttempted,
            EligibleBytes = scan?.EligibleBytes ?? 0,
            FilesDeleted = cleanup.FilesDeleted,
            BytesFreed = cleanup.BytesFreed,
            FoldersRemoved = cleanup.FoldersRemoved,
            FilesSkipped = cleanup.Skipped.Count,
            LocationsNotAccessible = scan?.Inaccessible.Count ?? 0,
            SkipReasons = cleanup.SkipCounts.ToDictionary(p => SkipReasonText.Label(p.Key), p => p.Value),
            Notes = notes
        };
    }
}
