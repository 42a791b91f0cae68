namespace Miravex.PcCare.Messaging;

/// <summary>
///     Decides whether a promotional message is shown as an Offer - the conspicuous,
///     time-bound recommendation a user is asked to act on for their own benefit - or as
///     an Advertisement, the less conspicuous sponsored message a business pays to
///     have shown.
/// </summary>
/// <remarks>
///     Non-promotional messages keep their stored label unchanged; see <see cref="OfferLabels.For" />.
///     A null advertiser never changes which label applies - it only changes which business name
///     the label is attributed to.
/// </remarks>
public static class OfferLabels
{
    /// <summary>A time-bound recommendation a user decides for themselves: upgrade, renew, discount.</summary>
    public const string Offer = "Promotional offer";

    /// <summary>A sponsored advertisement.</summary>
    public const string Advertisement = "Advertisement";

    /// <summary>
    /// Older stored placements may carry this bare label; For maps it to Offer except on the
    /// featured slot.
    /// </summary>
    private const string LegacyOffer = "Offer";

    /// <summary>
    ///     Shown when a placement names no sponsor (<c>CampaignMessage.Advertiser</c> is
    ///     null or blank).
    /// </summary>
    public const string DefaultAdvertiser = "Miravex Technologies LLC";

    /// <summary><c>slot</c> value used for the featured-card message.</summary>
    public const string FeaturedSlot = "featured";

    /// <summary>
    ///     Whether <paramref name="message" /> is a premium-upgrade or premium-feature promotion,
    ///     either by its category or by a primary action that opens the premium page.
    /// </summary>
    public static bool IsSubscriptionOffer(CampaignMessage message)
    {
        // Upgrade or premium-feature categories count as subscription offers whatever their action
        // says.
        var isUpsellCategory = message.Category == "upgrade_offer" || message.Category == "premium_feature";
        if (!isUpsellCategory)
        {
            // A message in any other category still counts if its primary action opens
            // "app:premium"; a missing action counts as no.
            return message.PrimaryAction?.Destination == "app:premium";
        }

        return true;
    }

    /// <summary>
    ///     The label to show for a stored placement. Non-promotional content keeps its label;
    ///     a non-featured placement already labelled as an Offer or Advertisement keeps it;
    ///     a non-featured legacy "Offer" label reads as an Offer; otherwise subscription
    ///     offers are Offers and everything else is an Advertisement.
    /// </summary>
    public static string For(StoredPlacement placement)
    {
        // Non-promotional messages keep their stored label, even when it is empty or unexpected.
        if (!placement.Message.Promotional)
        {
            return placement.Label;
        }

        // Stored labels are trusted only outside the featured slot; a featured placement always
        // has its label worked out again from the message.
        var knownSponsoredLabel = placement.Slot != FeaturedSlot && (placement.Label == Offer || placement.Label == Advertisement);
        if (knownSponsoredLabel)
        {
            return placement.Label;
        }

        // For example, a featured promotion labelled "Advertisement" whose category is
        // "upgrade_offer" is shown as an Offer.
        return placement.Slot != FeaturedSlot && placement.Label == LegacyOffer ? Offer : IsSubscriptionOffer(placement.Message) ? Offer : Advertisement;
    }

    /// <summary>
    ///     The sponsor to credit under a message. An empty advertiser falls back to
    ///     <see cref="DefaultAdvertiser" />.
    /// </summary>
    public static string AdvertiserOf(CampaignMessage message) =>
        string.IsNullOrWhiteSpace(message.Advertiser) ? DefaultAdvertiser : message.Advertiser;
}
