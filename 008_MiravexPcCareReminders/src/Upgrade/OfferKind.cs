namespace Miravex.PcCare.Reminders.Upgrade;

/// <summary>
/// Which of the three offers is on this screen. The screen asks this rather
/// than holding three pages of its own.
/// </summary>
public enum OfferKind
{
    /// <summary>
    /// The offer everyone sees, and so the one the premium catalog leads with.
    /// </summary>
    Subscription,

    /// <summary>
    /// Shown for a single paid feature, as against the subscription everyone sees.
    /// </summary>
    Feature,

    /// <summary>
    /// The checkout opened and did not come back within the wait the app allows.
    /// Not failed, not paid — and this is the only screen that can say so without
    /// implying either, because the ordinary reminder has already allowed a week
    /// and only wants to know whether there is an offer at all.
    /// </summary>
    ActivationPending,

    /// <summary>
    /// The saved proof could not be checked. This is about the person's own
    /// access, not about an offer, and it sends them to Store and to where to
    /// ask rather than making a case for premium they may already have.
    /// </summary>
    CouldNotConfirm,

    /// <summary>
    /// A limited-time offer of either kind, for a specific date range.
    /// </summary>
    Campaign,

    /// <summary>
    /// A critical notice: like an offer that hands off to checkout, the dialog
    /// puts focus on its calmer button.
    /// </summary>
    Critical,
}
