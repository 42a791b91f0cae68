namespace Miravex.PcCare.Scanning;

/// <summary>
/// Why a file was left alone, by the scan or at delete time. Used as a dictionary key for the skip
/// counts, and recorded in history under <see cref="SkipReasonText.Label"/>.
/// </summary>
public enum SkipReason
{
    /// <summary>Changed within the minimum age.</summary>
    RecentlyModified,
    /// <summary>A junction or symbolic link, never followed.</summary>
    ReparsePoint,
    System,
    ReadOnly,
    /// <summary>An online-only cloud file; opening it would download it.</summary>
    CloudPlaceholder,
    /// <summary>A name the category does not clean.</summary>
    Excluded,
    CategoryUnavailable,
    OutsideWhitelist,
    NotFound,
    /// <summary>Size or timestamps differ from what the scan recorded.</summary>
    Changed,
    /// <summary>Windows denied access.</summary>
    Protected,
    InUse,
    Failed,
}

/// <summary>The words for a <see cref="SkipReason"/>: a stable id for history, and a sentence for people.</summary>
public static class SkipReasonText
{
    /// <summary>Stable kebab-case id stored in HistoryEntry.SkipReasons; never reworded.</summary>
    public static string Label(SkipReason reason) => reason switch
    {
        SkipReason.RecentlyModified => "recently-modified",
        SkipReason.ReparsePoint => "reparse-point",
        SkipReason.System => "system",
        SkipReason.ReadOnly => "read-only",
        SkipReason.CloudPlaceholder => "cloud-placeholder",
        SkipReason.Excluded => "excluded",
        SkipReason.CategoryUnavailable => "category-unavailable",
        SkipReason.OutsideWhitelist => "outside-whitelist",
        SkipReason.NotFound => "not-found",
        SkipReason.Changed => "changed",
        SkipReason.Protected => "protected",
        SkipReason.InUse => "in-use",
        SkipReason.Failed => "failed",
        _ => "other",
    };

    /// <summary>
    /// A sentence for the skip lists. <paramref name="minimumAgeDays"/> is only used for
    /// <see cref="SkipReason.RecentlyModified"/>.
    /// </summary>
    public static string Describe(SkipReason reason, int minimumAgeDays) => reason switch
    {
        SkipReason.RecentlyModified => minimumAgeDays > 0
            ? $"Changed in the last {minimumAgeDays} days, so a program may still be using it"
            : "Changed too recently, so a program may still be using it",
        SkipReason.ReparsePoint => "A link to another location, which PC Care never follows",
        SkipReason.System => "A system file",
        SkipReason.ReadOnly => "A read-only file",
        SkipReason.CloudPlaceholder => "An online-only cloud file; opening it would download it",
        SkipReason.Excluded => "Not a kind of file this category cleans",
        SkipReason.CategoryUnavailable => "Its category isn't available on this PC any more",
        SkipReason.OutsideWhitelist => "Outside the folders PC Care is allowed to clean",
        SkipReason.NotFound => "Already gone",
        SkipReason.Changed => "Changed since the scan",
        SkipReason.Protected => "Windows didn't allow access",
        SkipReason.InUse => "In use by another program",
        SkipReason.Failed => "Couldn't be deleted",
        _ => "Left alone",
    };
}
