using Miravex.PcCare.Core.Configuration;

namespace Miravex.PcCare.Reminders.Upgrade;

/// <summary>
/// Campaign content that arrived over the air — parsed and validated elsewhere,
/// carried here as plain values so this unit stays testable without a network.
/// </summary>
public sealed record CampaignContent(
    string CampaignId,
    string Title,
    string Body,
    string? PrimaryLabel,
    string? Destination,
    string? DismissLabel,
    bool IsTest);

/// <summary>
/// Builds the offers PC Care shows — describing the user's situation, never a
/// specific product, with the price shown alongside every paid choice.
/// </summary>
public static class UpgradeOffers
{
    /// <summary>The one word for stepping back — free tools keep working.</summary>
    public const string NotNow = "Not now";

    /// <summary>The price line shown with every paid offer.</summary>
    public static string PriceDisclosure(ProductConfiguration product) =>
        product.PriceSummary + ". Renews automatically until you cancel. Cancel online anytime.";

    /// <summary>The label of the button that leads to the plans page.</summary>
    public static string SeePlansButton(ProductConfiguration product) => "See plans";

    /// <summary>
    /// The offer to keep using the subscription tools; the price restates
    /// <see cref="PriceDisclosure"/>.
    /// </summary>
    public static UpgradeOffer Subscription(ProductConfiguration product) => new(
        OfferKind.Subscription,
        null,
        "Keep using Miravex PC Care",
        "Subscribe to use the cleanup, browser, security, diagnostics and Check My PC tools again. Your settings have been saved.",
        PriceDisclosure(product),
        SeePlansButton(product),
        NotNow);

    /// <summary>
    /// An offer from the Miravex campaign feed, in the campaign's own words.
    /// Without a destination of its own it leads to the plans page.
    /// </summary>
    public static UpgradeOffer FromCampaign(CampaignContent campaign, ProductConfiguration product) => new(
        OfferKind.Campaign,
        null,
        campaign.Title,
        campaign.Body,
        PriceDisclosure(product),
        campaign.PrimaryLabel is not null ? campaign.PrimaryLabel : SeePlansButton(product),
        string.IsNullOrWhiteSpace(campaign.DismissLabel) ? NotNow : campaign.DismissLabel)
    {
        CampaignId = campaign.CampaignId,
        Destination = campaign.Destination ?? "app:premium",
    };

    /// <summary>
    /// The offer behind the feature the user tried to open — the value of the
    /// feature they asked for, a "not now" that keeps everything free working,
    /// and a button that goes to the plans page.
    /// </summary>
    public static UpgradeOffer ForFeature(PaidFeature feature, ProductConfiguration product)
    {
        // Each paid feature needs its own entry here; any other value throws, so adding a
        // PaidFeature member without wording fails when its offer is built.
        var (title, body) = feature switch
        {
            PaidFeature.ScheduledCleanup => (
                "Schedule your next cleanup",
                "Choose when approved temporary files are cleaned automatically. Scheduled cleanup needs an active trial or subscription."),
            PaidFeature.LowStorageAlerts => (
                "Get low-storage alerts",
                "Choose how much free space you want to keep, and PC Care will let you know with a Windows notification when a drive drops below it. Low-storage alerts need an active trial or subscription."),
            PaidFeature.HistoryAndActivity => (
                "See your maintenance history",
                "Review every scan and cleanup on this PC and export the list to a spreadsheet. Maintenance history needs an active trial or subscription."),
            _ => throw new ArgumentOutOfRangeException(nameof(feature), feature, null),
        };
        // The price line and "Not now" are always present, so a feature offer never shows a paid
        // button without its cost or without a way back to the free tools.
        return new UpgradeOffer(OfferKind.Feature, feature, title, body, PriceDisclosure(product), SeePlansButton(product), NotNow);
    }

    /// <summary>
    /// Shown while a payment is still being confirmed. A status surface rather than a paywall —
    /// there is nothing to buy and no price here.
    /// </summary>
    public static UpgradeOffer ActivationPending(ProductConfiguration product) => new(
        OfferKind.ActivationPending,
        null,
        "Activating your subscription",
        "We're confirming your payment with the payment provider. This usually takes less than a minute, and you don't need to pay again. The tools unlock as soon as the payment is confirmed.",
        PriceDisclosure: null,
        PrimaryButton: "Check now",
        DismissButton: "Close");

    /// <summary>
    /// Shown when the subscription could not be checked because the server was not reachable.
    /// No price; "Close" is the way out.
    /// </summary>
    public static UpgradeOffer CouldNotConfirm(ProductConfiguration product) => new(
        OfferKind.CouldNotConfirm,
        null,
        "We couldn't check your subscription",
        "PC Care couldn't reach Miravex to confirm your trial or subscription. Please check your internet connection and try again. If you've already subscribed, you don't need to pay again.",
        PriceDisclosure: null,
        PrimaryButton: "Try again",
        DismissButton: "Close");
}
