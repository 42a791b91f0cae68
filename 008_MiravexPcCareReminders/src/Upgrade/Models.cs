namespace Miravex.PcCare.Reminders.Upgrade;

public record UpgradeOffer(
    string Version,
    string Label,
    string Description,
    string DownloadUrl,
    string Sha256,
    long SizeBytes,
    int MinPackageVersion)
{
    /// <summary>
    /// Mutable unlike the positional members, so it can be set after construction; null when none
    /// is set.
    /// </summary>
    public string? DiskSpaceMessage { get; set; }
}

public sealed record FeatureDialog(FeatureDialogKind Kind, UpgradeOffer Offer);

public enum FeatureDialogKind
{
    ShowFeaturesNext,
    GoToCleanup
}

public sealed record CompletedCleanupInfo(bool UserInitiated, bool Succeeded, long BytesFreed);

public sealed record PromotionDecision(bool IsAllowed, string? SkipReason)
{
    /// <summary>
    /// Shared instance; record value equality still lets a fresh new(true, null) compare equal to
    /// it, so callers need not use reference checks.
    /// </summary>
    public static readonly PromotionDecision Allowed = new(true, null);
    public static PromotionDecision Skip(string reason) => new(false, reason);
}
