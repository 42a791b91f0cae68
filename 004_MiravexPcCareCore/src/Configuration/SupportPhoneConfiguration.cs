namespace Miravex.PcCare.Core.Configuration;

/// <summary>The support line: the number, who answers, when, and what it costs.</summary>
public sealed record SupportPhoneConfiguration
{
    public string? Number { get; init; }
    public bool Verified { get; init; }
    public string? Owner { get; init; }
    public string? Hours { get; init; }
    public string? Scope { get; init; }
    public bool Free { get; init; }
    public string? Charges { get; init; }
    public SupportSchedule? Schedule { get; init; }
    public AdditionalHelpConfiguration? AdditionalHelp { get; init; }

    /// <summary>The number as shown, or null when there is none.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? DisplayNumber => string.IsNullOrWhiteSpace(Number) ? null : Number.Trim();

    [System.Text.Json.Serialization.JsonIgnore]
    public string? ChargesText => Free ? "Support is included" : Charges;
}
