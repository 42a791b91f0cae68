namespace Miravex.PcCare.Browsers;

/// <summary>What happened in one profile.</summary>
public sealed record ProfileResult(BrowserProfile Profile, IReadOnlyList<CategoryResult> Categories, string? SkippedReason)
{
    /// <summary>How the profile's cleanup went as a whole, judged from its categories.</summary>
    public CleanupOutcome Outcome => SkippedReason is null && Categories.Count > 0 ? Categories.All(c => c.Outcome == CleanupOutcome.Completed) ? CleanupOutcome.Completed
                                                                                  : Categories.All(c => c.Outcome == CleanupOutcome.Skipped) ? CleanupOutcome.Skipped
                                                                                  : Categories.All(c => c.Outcome is CleanupOutcome.Failed or CleanupOutcome.Skipped) ? CleanupOutcome.Failed
                                                                                      : CleanupOutcome.PartiallyCompleted : CleanupOutcome.Skipped;

    /// <summary>
    /// Zero for a skipped profile with no categories; the long sum throws on overflow.
    /// </summary>
    public long BytesRecovered => Categories.Sum(c => c.BytesRecovered);
}

/// <summary>What happened, across every profile.</summary>
public sealed record CleanupReport(ResolvedRange Range, DataCategory Categories, IReadOnlyList<ProfileResult> Profiles, DateTimeOffset StartedAt, DateTimeOffset FinishedAt)
{
    /// <summary>
    /// Includes space freed by profiles that only partly completed or failed.
    /// </summary>
    public long BytesRecovered => Profiles.Sum(p => p.BytesRecovered);

    /// <summary>
    /// Each profile falls under exactly one outcome, so the counts over all outcomes add up to the
    /// profile total. A profile with a skip reason or no categories counts as Skipped.
    /// </summary>
    public int Count(CleanupOutcome outcome) => Profiles.Count(p => p.Outcome == outcome);

    /// <summary>How many items were removed under a category, across all profiles and browsers.</summary>
    public long Removed(DataCategory category) => Profiles.SelectMany(p => p.Categories).Where(c => c.Category == category).Sum(c => c.ItemsRemoved);
}
