namespace Miravex.PcCare.Core.Legal;

/// <summary>The stored acceptance of the legal documents and the offers choice, with their journals.</summary>
public sealed record AgreementRecord
{
    public int Version { get; init; }

    public string? LicenseAgreementVersion { get; init; }

    public string? TermsVersion { get; init; }

    public string? PrivacyPolicyVersion { get; init; }

    public string? RefundPolicyVersion { get; init; }

    public string? AcceptedInAppVersion { get; init; }

    public DateTimeOffset? AcceptedAt { get; init; }

    public OffersChoice? WindowsOffers { get; init; }

    public PromoChoice? Promo { get; init; }

    public IReadOnlyList<AcceptanceEntry> History { get; init; } = [];

    public IReadOnlyList<OffersChoice> OffersHistory { get; init; } = [];

    public IReadOnlyList<PromoChoice> PromoHistory { get; init; } = [];
}

/// <summary>The promotions checkbox as decided, and whether it moved from its initial state.</summary>
public sealed record PromoChoice(bool Enabled, bool Preselected, bool Changed, DateTimeOffset DecidedAt,
    string WordingVersion, string Source)
{
    /// <summary>Offers about paid support; nothing asks for them yet, so they stay off.</summary>
    public bool SupportOffers { get; init; }
}

public sealed record OffersChoice(bool Enabled, DateTimeOffset ChosenAt, string WordingVersion, string Source);

public sealed record AcceptanceEntry(string LicenseAgreementVersion, string TermsVersion,
    string PrivacyPolicyVersion, DateTimeOffset AcceptedAt, string AppVersion, string RefundPolicyVersion);
