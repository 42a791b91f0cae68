namespace Miravex.PcCare.Reminders.Upgrade;

/// <summary>
/// One offer as the upgrade dialog shows it. The price line is null only where there is
/// nothing to buy (activation pending, could not confirm).
/// </summary>
public sealed record UpgradeOffer(
    OfferKind Kind,
    PaidFeature? Feature,
    string Title,
    string Body,
    string? PriceDisclosure,
    string PrimaryButton,
    string DismissButton)
{
    /// <summary>Set only on an offer built from a campaign.</summary>
    public string? CampaignId { get; init; }

    /// <summary>Where a campaign's primary button leads; null for the built-in offers.</summary>
    public string? Destination { get; init; }

    /// <summary>
    /// Whether the primary button leads to checkout. For activation pending and could not
    /// confirm it checks the status again instead.
    /// </summary>
    public bool OffersCheckout => Kind is OfferKind.Subscription or OfferKind.Feature or OfferKind.Campaign;

    /// <summary>Only unsolicited offers carry the "turn off" box; one the person asked for does not.</summary>
    public bool ShowsReminderOptOut => Kind is OfferKind.Subscription or OfferKind.Campaign;
}

public sealed record FeatureDialog(FeatureDialogKind Kind, UpgradeOffer Offer);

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
