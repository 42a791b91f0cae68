namespace Miravex.PcCare.Core.Legal;

/// <summary>Where marketing consent must be an affirmative opt-in (the box starts unchecked).</summary>
public static class OffersConsent
{
    private static readonly HashSet<string> OptInRegions = new(StringComparer.OrdinalIgnoreCase)
    {
        // EU
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT", "LV",
        "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE",
        // EEA, the UK, Switzerland and Canada
        "IS", "LI", "NO", "GB", "CH", "CA",
    };

    /// <summary>True for the regions above, and for an unknown or empty region.</summary>
    public static bool RequiresAffirmativeOptIn(string region) =>
        string.IsNullOrWhiteSpace(region) || region.Length != 2 || OptInRegions.Contains(region);
}
