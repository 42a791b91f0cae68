namespace Miravex.PcCare.Reminders.Upgrade;

/// <summary>
/// Which face a feature's dialog shows. Mirrors Core's, so a caller branches on
/// the same three and never on which plan is in hand.
/// </summary>
public enum FeatureDialogKind
{
    /// <summary>
    /// Callers branch only on these three values, never on the plan itself.
    /// </summary>
    Proceed,
    Offer,
    Neutral,
}
