namespace Miravex.PcCare.Browsers;

/// <summary>How a category, or a whole profile, came out of a cleanup.</summary>
public enum CleanupOutcome
{
    Completed,
    PartiallyCompleted,
    Skipped,
    Failed,
    /// <summary>Nothing was removed because what was there is still held open.</summary>
    Blocked,
}
