using System.Diagnostics;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.IO;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Scanning;

/// <summary>
/// Walks each category's folder one level at a time, never through links, and sorts every file into
/// eligible or skipped with <see cref="FileEligibility"/>. Nothing is opened or changed.
/// </summary>
public sealed class TempFileScanner : ITempFileScanner
{
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(150);

    // One folder at a time, with nothing filtered out, so every unreadable folder is seen and reported.
    private static readonly EnumerationOptions OneLevel = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = 0,
    };

    private readonly IAppLog _log;
    private readonly TimeProvider _time;

    public TempFileScanner(IAppLog log, TimeProvider? time = null)
    {
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    public Task<TempScanResult> ScanAsync(IReadOnlyList<ResolvedCategory> categories, TempScanOptions options,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        // The token isn't handed to Task.Run: a cancelled scan still returns its partial result.
        return Task.Run(() => Scan(categories, options, progress, cancellationToken));
    }

    private TempScanResult Scan(IReadOnlyList<ResolvedCategory> categories, TempScanOptions options,
        IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var startedAt = _time.GetLocalNow();
        var eligible = new List<ScannedFile>();
        long eligibleBytes = 0;
        var skippedItems = new List<SkippedFile>();
        var skipCounts = new Dictionary<SkipReason, int>();
        var inaccessible = new List<InaccessibleLocation>();
        var summaries = new List<CategoryScanSummary>();
        var filesExamined = 0;
        var cancelled = false;
        var progressClock = Stopwatch.StartNew();
        var lastProgress = TimeSpan.Zero;

        void Skip(string categoryId, string path, SkipReason reason)
        {
            skipCounts[reason] = skipCounts.GetValueOrDefault(reason) + 1;
            if (skippedItems.Count < options.MaxSkippedItems)
                skippedItems.Add(new SkippedFile(categoryId, path, reason));
        }

        foreach (var category in categories)
        {
            if (cancelled) break;
            var root = category.RootPath;
            if (!category.IsAvailable || root is null)
            {
                summaries.Add(new CategoryScanSummary(category.Id, root is not null && Directory.Exists(root),
                    category.UnavailableReason ?? "This category isn't available on this PC.", 0, 0, 0));
                continue;
            }
            if (!Directory.Exists(root))
            {
                summaries.Add(new CategoryScanSummary(category.Id, false, null, 0, 0, 0));
                continue;
            }

            int categoryExamined = 0, categoryEligible = 0;
            long categoryBytes = 0;
            var pending = new Stack<(string Folder, int Depth)>();
            pending.Push((root, 0));
            while (pending.Count > 0 && !cancelled)
            {
                var (folder, depth) = pending.Pop();
                List<FileSystemInfo> entries;
                try
                {
                    entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", OneLevel).ToList();
                }
                catch (DirectoryNotFoundException)
                {
                    continue; // removed by its owner since it was listed
                }
                catch (UnauthorizedAccessException)
                {
                    inaccessible.Add(new InaccessibleLocation(category.Id, folder, "Windows didn't allow PC Care to open this folder."));
                    continue;
                }
                catch (IOException e)
                {
                    inaccessible.Add(new InaccessibleLocation(category.Id, folder, e.Message));
                    continue;
                }

                foreach (var entry in entries)
                {
                    // Checked between entries, so the totals so far stay consistent.
                    if (cancellationToken.IsCancellationRequested) { cancelled = true; break; }

                    if (entry is DirectoryInfo directory)
                    {
                        if (FileSafety.IsReparsePoint(directory.Attributes))
                            Skip(category.Id, directory.FullName, SkipReason.ReparsePoint);
                        else if (depth + 1 > options.MaxDepth)
                            inaccessible.Add(new InaccessibleLocation(category.Id, directory.FullName,
                                $"Nested more than {options.MaxDepth} folders deep, so it wasn't checked."));
                        else
                            pending.Push((directory.FullName, depth + 1));
                        continue;
                    }

                    var file = (FileInfo)entry;
                    filesExamined++;
                    categoryExamined++;
                    var reason = FileEligibility.Evaluate(file.Attributes, file.Name, file.LastWriteTimeUtc,
                        file.CreationTimeUtc, category.Definition, options.MinimumAge, options.NowUtc);
                    if (reason is { } skipReason)
                    {
                        Skip(category.Id, file.FullName, skipReason);
                    }
                    else
                    {
                        var scanned = new ScannedFile(category.Id, file.FullName, file.Length, file.LastWriteTimeUtc,
                            file.CreationTimeUtc, "");
                        eligible.Add(scanned with
                        {
                            Reason = "Not changed for " + Format.Age(options.NowUtc - scanned.NewestTimestampUtc),
                        });
                        eligibleBytes += file.Length;
                        categoryEligible++;
                        categoryBytes += file.Length;
                    }

                    // At most one report per 150 ms.
                    if (progress is not null && progressClock.Elapsed - lastProgress >= ProgressInterval)
                    {
                        lastProgress = progressClock.Elapsed;
                        progress.Report(new ScanProgress(filesExamined, eligible.Count, eligibleBytes, folder));
                    }
                }
            }

            summaries.Add(new CategoryScanSummary(category.Id, true, null, categoryExamined, categoryEligible, categoryBytes));
        }

        // The final report is always sent. An empty CurrentFolder marks completion.
        progress?.Report(new ScanProgress(filesExamined, eligible.Count, eligibleBytes, ""));
        var skippedTotal = skipCounts.Values.Sum();

        _log.Info($"Scan {(cancelled ? "cancelled" : "finished")}: {filesExamined} files examined, " +
                  $"{eligible.Count} eligible ({eligibleBytes} bytes), {skippedTotal} skipped, " +
                  $"{inaccessible.Count} folder(s) not opened.");

        return new TempScanResult
        {
            StartedAt = startedAt,
            FinishedAt = _time.GetLocalNow(),
            Cancelled = cancelled,
            MinimumAgeDays = (int)options.MinimumAge.TotalDays,
            EligibleFiles = eligible,
            FilesExamined = filesExamined,
            SkippedTotal = skippedTotal,
            SkippedItems = skippedItems,
            Inaccessible = inaccessible,
            SkipCounts = skipCounts,
            Categories = summaries,
        };
    }
}
