namespace Miravex.PcCare.Core.Configuration;

/// <summary>Presentation-only catalog fields. Safe to cache.</summary>
public sealed record PlanOption
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    /// <summary>Pre-formatted display, e.g. "$5/month". No price math in clients.</summary>
    public required string Display { get; init; }
    /// <summary>Recurring billing interval alone — "month" or "year" — so a client need not guess the
    /// interval from <see cref="Display"/>'s free-form text.</summary>
    public string Interval { get; init; } = "month";
    /// <summary>Price in whole cents. A client that needs to compare two plans, or compose its own savings
    /// figure, must use this rather than reparsing <see cref="Display"/>. Null when only the formatted
    /// display is known.</summary>
    public long? AmountCents { get; init; }
    /// <summary>
    /// Compared case-insensitively when pairing plans and when formatting amounts. Defaults to USD
    /// formatting.
    /// </summary>
    public string Currency { get; init; } = "usd";
}
