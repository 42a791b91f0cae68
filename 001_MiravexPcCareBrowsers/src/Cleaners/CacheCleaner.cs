using System.Globalization;
using Miravex.PcCare.Core.Formatting;

namespace Miravex.PcCare.Browsers.Cleaners;

/// <summary>
/// The cache. Everything the browser stores that it can rebuild: pages, scripts, images, and the
/// cache the engine keeps for its own GPU work. None of it signs you in anywhere; a revisited page
/// is just fetched again the first time it's opened, and slightly slower than a warm one.
///
/// Sites lose nothing either. Chromium keeps per-site settings in a separate database from this
/// cache, and Firefox keeps them in its profile, so a site's cookies and preferences survive.
/// </summary>
internal sealed class CacheCleaner : IDataCleaner
{
    /// <summary>
    /// The cache folders of Chromium-based browsers, including the GPU and shader caches.
    /// </summary>
    private static readonly string[] ChromiumFolders = ["Cache", "Code Cache", "GPUCache",
        "DawnGraphiteCache", "DawnWebGPUCache", "DawnCache",
    ];

    /// <summary>Firefox keeps its whole cache under one folder.</summary>
    private static readonly string[] FirefoxFolders = ["cache2"];

    /// <summary>
    /// Analyze and Clean both take the range but don't use it; a cache is measured and cleared
    /// whole.
    /// </summary>
    public DataCategory Category => DataCategory.Cache;

    /// <summary>
    /// For Chromium, both the profile's cache directory and the data directory are checked for the
    /// roots, and the two are folded when they're the same folder.
    /// </summary>
    internal static IReadOnlyList<string> Folders(BrowserProfile profile) =>
        (profile.Browser.Engine == BrowserEngine.Firefox
            ? FirefoxFolders.Select(name => Path.Combine(profile.CacheDirectory, name))
            : ChromiumFolders.SelectMany(name =>
                new[] { Path.Combine(profile.CacheDirectory, name), Path.Combine(profile.DataDirectory, name) }))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    public CategoryAnalysis Analyze(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken)
    {
        var measured = FolderRemoval.Measure(Folders(profile));
        // A folder that exists but holds no files is reported as empty, even when it has
        // subfolders.
        if (measured.Files == 0)
            return new CategoryAnalysis { Category = Category, Status = CategoryStatus.Empty,
                Summary = "No cached files", ReclaimableBytes = 0 };

        return new CategoryAnalysis
        {
            Category = Category,
            Status = CategoryStatus.Ready,
            Items = measured.Files,
            ReclaimableBytes = measured.Bytes,
            Summary = $"{Format.Bytes(measured.Bytes)} in {Format.Count(measured.Files, "cached file")}"
                      + (measured.Incomplete ? " (some folders couldn't be measured)" : ""),
        };
    }

    public CategoryResult Clean(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken)
    {
        var outcome = RemovalOutcome.Empty;
        // Each folder is cleared by itself, so a locked file in one folder doesn't stop the others
        // from being cleared.
        foreach (var folder in Folders(profile))
            outcome = outcome.Add(FolderRemoval.RemoveContents(folder, cancellationToken: cancellationToken));

        return Describe(Category, outcome, "cached file", "Nothing was cached.");
    }

    /// <summary>
    /// Turns a removal outcome into the category's result, saying what was removed and what had to
    /// be kept.
    /// </summary>
    internal static CategoryResult Describe(DataCategory category, RemovalOutcome outcome, string noun,
        string nothingText, long extraItems = 0)
    {
        // With nothing removed and nothing kept there was nothing to clean, and that still counts
        // as completed.
        if (outcome.FilesRemoved == 0 && outcome.FilesKept == 0)
            return new CategoryResult { Category = category, Outcome = CleanupOutcome.Completed, Summary = nothingText };

        // Counts past int.MaxValue are capped there for the text only; ItemsRemoved keeps the full
        // long.
        var present = $"Removed {Format.Count((int)Math.Min(outcome.FilesRemoved, int.MaxValue), noun)} ({Format.Bytes(outcome.BytesRemoved)})";
        var notes = outcome.KeptReasons
            .Select(r => $"{r.Value.ToString("N0", CultureInfo.CurrentCulture)} kept: {r.Key}")
            .ToList();

        if (outcome.FilesKept == 0)
            return new CategoryResult
            {
                Category = category,
                Outcome = CleanupOutcome.Completed,
                ItemsRemoved = outcome.FilesRemoved + extraItems,
                BytesRecovered = outcome.BytesRemoved,
                Summary = present + ".",
                Notes = notes,
            };

        var someKept = $"{Format.Count((int)Math.Min(outcome.FilesKept, int.MaxValue), noun)} ({Format.Bytes(outcome.BytesKept)}) couldn't be removed and were kept";
        return new CategoryResult
        {
            Category = category,
            // Nothing removed at all and something still open means nothing was recovered, so the
            // result reads as blocked rather than as a success that happened to do nothing.
            Outcome = outcome.FilesRemoved > 0 ? CleanupOutcome.PartiallyCompleted : CleanupOutcome.Blocked,
            ItemsRemoved = outcome.FilesRemoved + extraItems,
            BytesRecovered = outcome.BytesRemoved,
            Summary = outcome.FilesRemoved > 0 ? $"{present}. {someKept}." : $"Nothing was removed: {someKept}.",
            Notes = notes,
        };
    }
}
