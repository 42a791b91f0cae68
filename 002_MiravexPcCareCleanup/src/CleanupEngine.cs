/*
 * Deletes a caller-approved list of scanned files on a worker thread and reports what happened to
 * each one. Execute holds a named maintenance lock for the whole run and builds a lookup of the
 * available categories. It records free space on each drive involved, sends every file through
 * TryDelete, and then removes folders that the deletions left empty, walking upward toward each
 * category root. TryDelete repeats the scan-time checks against the live file system and turns
 * each refusal or error into a SkipReason instead of throwing. The result separates deleted,
 * skipped and not-attempted files and gives the free-space change per drive.
 */
using System.Diagnostics;
using Miravex.PcCare.Core.Concurrency;
using Miravex.PcCare.Core.Diagnostics;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.IO;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Scanning;

namespace Miravex.PcCare.Cleanup;

/// <summary>Deletes only explicitly approved files, only under existing whitelisted roots.</summary>
public sealed class CleanupEngine : ICleanupEngine
{
    // NTFS sharing/lock violation when another program holds the file open.
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    /// <summary>
    /// Throttles progress reports so a run over thousands of small files does not flood the UI with
    /// updates.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(150);

    private readonly ISystemMetrics _metrics;
    private readonly IAppLog _log;
    private readonly TimeProvider _time;
    private readonly string _lockName;
    private readonly IToolAccess _access;

    public CleanupEngine(
        ISystemMetrics metrics,
        IAppLog log,
        TimeProvider? time = null,
        string? lockName = null,
        IToolAccess? toolAccess = null)
    {
        _metrics = metrics;
        _log = log;
        // All timestamps and age checks read this provider, so an injected provider controls what
        // "now" means for a whole run.
        _time = time ?? TimeProvider.System;
        _lockName = lockName ?? "Local\\MiravexPcCare-Maintenance";
        _access = toolAccess ?? ToolAccess.Unrestricted;
    }

    public Task<CleanupResult> ExecuteAsync(CleanupRequest request, IProgress<CleanupProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Backstop for the UI gate: the engine itself refuses to run an
        // area the caller is not entitled to, so no path into deletion skips this.
        _access.Demand(ToolArea.Cleanup);
        // The whole loop runs on a worker thread: even many small delete syscalls
        // each block, and the UI thread must stay free.
        return Task.Run(() => Execute(request, progress, cancellationToken));
    }

    private CleanupResult Execute(CleanupRequest request, IProgress<CleanupProgress>? progress,
        CancellationToken cancellationToken)
    {
        var startedAt = _time.GetLocalNow();
        // The using declaration keeps the lock held until Execute returns, so empty-folder removal
        // is covered too; the wait for it lasts at most three seconds.
        using var cleanupLock = MaintenanceLock.TryAcquire(TimeSpan.FromSeconds(3), _lockName);
        if (cleanupLock is null)
        {
            _log.Warn("Cleanup not started: another cleanup is already running.");
            // A blocked run touches nothing, so every approved file is counted as not attempted.
            return new CleanupResult
            {
                StartedAt = startedAt,
                FinishedAt = _time.GetLocalNow(),
                Cancelled = false,
                BlockedByAnotherCleanup = true,
                Deleted = [],
                Skipped = [],
                NotAttempted = request.ApprovedFiles.Count,
                FoldersRemoved = 0,
                DriveChanges = [],
            };
        }

        // Only available categories go into the lookup, so files from an unavailable category are
        // later skipped as CategoryUnavailable. ToDictionary throws if two categories share an Id.
        var roots = request.Categories
            .Where(c => c.IsAvailable)
            .ToDictionary(c => c.Id, c => c, StringComparer.Ordinal);

        // Drive free space before, for each distinct drive among the approved files.
        var drivesBefore = request.ApprovedFiles
            .Select(f => Path.GetPathRoot(f.FullPath) ?? "")
            .Where(r => r.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(r => r, r => _metrics.GetFreeBytesForPath(r), StringComparer.OrdinalIgnoreCase);

        var deleted = new List<CleanupOutcome>();
        var skipped = new List<CleanupOutcome>();
        // Maps each folder that lost a file to its category root, which bounds the later upward
        // walk; if two categories touch the same folder, the later root wins.
        var touchedFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // One fixed instant is used for every age check in this run, both for files and for
        // folders.
        var nowUtc = _time.GetUtcNow().UtcDateTime;
        var cancelled = false;
        var processed = 0;
        long bytesFreed = 0;
        var progressClock = Stopwatch.StartNew();
        // Holds the elapsed time of the last report, so the first report comes once 150 ms have
        // passed.
        var nextProgress = TimeSpan.Zero;
        foreach (var file in request.ApprovedFiles)
        {
            // Cancellation is only checked between files, so a delete already in progress
            // finishes; the files left over are counted as not attempted.
            if (cancellationToken.IsCancellationRequested) { cancelled = true; break; }

            var outcome = TryDelete(file, roots, request.MinimumAge, nowUtc);
            processed++;
            if (outcome.Deleted)
            {
                deleted.Add(outcome);
                bytesFreed += outcome.Length;
                var folder = Path.GetDirectoryName(file.FullPath);
                if (folder is not null)
                {
                    // This lookup cannot miss, because a file is only deleted after TryDelete
                    // finds the same key in the same dictionary.
                    touchedFolders[folder] = roots[file.CategoryId].RootPath!;
                }
            }
            else
            {
                skipped.Add(outcome);
            }

            // For example, reports go out at the first file after 150 ms, and the next one only
            // after at least another 150 ms.
            if (progress is not null && progressClock.Elapsed - nextProgress >= ProgressInterval)
            {
                nextProgress = progressClock.Elapsed;
                progress.Report(new CleanupProgress(processed, request.ApprovedFiles.Count, deleted.Count,
                    bytesFreed, file.FullPath));
            }
        }

        // Runs even after cancellation, so folders emptied by the files already deleted are still
        // cleaned up.
        var foldersRemoved = RemoveEmptiedFolders(touchedFolders, request.MinimumAge, nowUtc);

        // Sent without throttling and with an empty current file, so the final counts always reach
        // the listener even if the last throttled report was skipped.
        if (progress is not null)
            progress.Report(new CleanupProgress(processed, request.ApprovedFiles.Count, deleted.Count, bytesFreed, ""));

        // Free space is read again per drive; TrimEnd turns a root such as "C:\" into "C:" for
        // display.
        var driveChanges = drivesBefore
            .Select(d => new DriveFreeSpaceChange(d.Key.TrimEnd('\\'), d.Value, _metrics.GetFreeBytesForPath(d.Key)))
            .ToList();

        _log.Info($"Cleanup finished: {deleted.Count} deleted, {skipped.Count} skipped, " +
                  $"{request.ApprovedFiles.Count - processed} not attempted, {bytesFreed} bytes.");

        // For example, with 10 approved files and cancellation after 4, four outcomes are split
        // between Deleted and Skipped and NotAttempted is 6.
        return new CleanupResult
        {
            StartedAt = startedAt,
            FinishedAt = _time.GetLocalNow(),
            Cancelled = cancelled,
            BlockedByAnotherCleanup = false,
            Deleted = deleted,
            Skipped = skipped,
            NotAttempted = request.ApprovedFiles.Count - processed,
            FoldersRemoved = foldersRemoved,
            DriveChanges = driveChanges,
        };
    }

    /// <summary>Safety checks mirror the scanner, but they are re-evaluated now,
    /// immediately before deletion (file locked, already deleted, or replaced
    /// with a symlink after scanning).</summary>
    internal static CleanupOutcome TryDelete(
        ScannedFile file,
        IReadOnlyDictionary<string, ResolvedCategory> categories,
        TimeSpan minimumAge,
        DateTime nowUtc)
    {
        // Every skip keeps the scanned path, length and category, so the outcome reports what was
        // approved and not what is on disk now.
        CleanupOutcome Skip(SkipReason reason, string? detail = null) =>
            new(file.CategoryId, file.FullPath, file.Length, reason, detail);

        if (!categories.TryGetValue(file.CategoryId, out var category))
            return Skip(SkipReason.CategoryUnavailable);
        var root = category.RootPath!;

        string fullPath;
        // A path that cannot be normalized is treated as outside the whitelist and not as an
        // error.
        try { fullPath = Path.GetFullPath(file.FullPath); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            { return Skip(SkipReason.OutsideWhitelist); }

        // The normalized path must equal the scanned path apart from letter case, so a path with
        // "..", "." or redundant separators is rejected even if it would resolve inside the root.
        if (!string.Equals(fullPath, file.FullPath, StringComparison.OrdinalIgnoreCase) ||
            !FileSafety.IsStrictlyInside(fullPath, root))
            return Skip(SkipReason.OutsideWhitelist);

        // The catch order matters: FileNotFoundException and DirectoryNotFoundException are
        // IOExceptions and must be matched first, and sharing or lock HRESULTs must be matched
        // before the general IOException.
        try
        {
            // Catches a folder or file swapped for a symlink or junction after the scan, which
            // could redirect the delete outside the root.
            if (FileSafety.HasReparsePointBetween(fullPath, root))
                return Skip(SkipReason.ReparsePoint);

            var info = new FileInfo(fullPath);
            // Forces fresh metadata from disk instead of anything cached.
            info.Refresh();
            if (!info.Exists)
                return Skip(SkipReason.NotFound);
            // Size, write time and creation time must all match the scan exactly; any difference
            // means the file may hold new content, so it is kept.
            if (info.Length != file.Length || info.LastWriteTimeUtc != file.LastWriteTimeUtc ||
                info.CreationTimeUtc != file.CreationTimeUtc)
                return Skip(SkipReason.Changed);

            // The scan choice is evaluated again at delete time (one rule primitive).
            var eligibility = FileEligibility.Evaluate(info.Attributes, info.Name, info.LastWriteTimeUtc,
                info.CreationTimeUtc, category.Definition, minimumAge, nowUtc);
            // A non-null result is the skip reason, so an approved file that now fails a rule,
            // such as the minimum age, is still kept.
            if (eligibility is not null)
                return Skip(eligibility.Value);

            // Final cross-process guard in addition to MaintenanceLock: opening the
            // file with FileShare.None fails if an installer just started using it.
            using (new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.None, 1, FileOptions.None)) { }

            File.Delete(fullPath);
            // The path is checked again after the delete, so a file that is still present is
            // reported as Failed and not counted as freed space.
            if (File.Exists(fullPath))
                return Skip(SkipReason.Failed, "Windows accepted the request but the file is still present");
            // A null SkipReason is what makes Deleted true for this outcome.
            return new CleanupOutcome(file.CategoryId, file.FullPath, file.Length, null);
        }
        catch (FileNotFoundException) { return Skip(SkipReason.NotFound); }
        catch (DirectoryNotFoundException) { return Skip(SkipReason.NotFound); }
        catch (UnauthorizedAccessException) { return Skip(SkipReason.Protected); }
        catch (IOException io) when (io.HResult is SharingViolation or LockViolation) { return Skip(SkipReason.InUse); }
        catch (IOException io) { return Skip(SkipReason.Failed, io.Message); }
    }

    /// <summary>Deepest first, so emptiness caused by removing a child folder is seen.
    /// Only folders under a whitelisted root that this clean actually touched, and
    /// only those empty AND at least the minimum age (a user can create a folder
    /// during the clean; its creation time is the tell). Never touches roots.</summary>
    private int RemoveEmptiedFolders(Dictionary<string, string> touchedFolders, TimeSpan minimumAge, DateTime nowUtc)
    {
        var removed = 0;
        // Key length stands in for depth: a longer path is processed before the shorter paths of
        // its ancestors.
        foreach (var (folder, root) in touchedFolders.OrderByDescending(p => p.Key.Length))
        {
            var current = folder;
            // IsStrictlyInside is false at the root itself, so the walk stops before the root and
            // the root is never removed.
            while (FileSafety.IsStrictlyInside(current, root))
            {
                try
                {
                    var info = new DirectoryInfo(current);
                    // The first folder that is missing, a reparse point, too new or not empty ends
                    // the climb, and its ancestors are left alone for this entry.
                    if (!info.Exists || FileSafety.IsReparsePoint(info.Attributes) ||
                        nowUtc - info.CreationTimeUtc < minimumAge || info.EnumerateFileSystemInfos().Any())
                        break;
                    // A non-recursive delete fails if something appeared after the emptiness
                    // check, and that error is caught below.
                    info.Delete(false);
                    removed++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A failure only ends the climb for this folder; the other touched folders are
                    // still processed.
                    break;
                }
                current = Path.GetDirectoryName(current);
            }
        }

        if (removed > 0)
            _log.Info($"Removed {removed} empty folder(s).");
        return removed;
    }
}
