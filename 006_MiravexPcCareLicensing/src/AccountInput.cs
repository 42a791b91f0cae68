namespace Miravex.PcCare.Licensing;

/// <summary>
/// Normalises what the customer types into the account fields before it is checked or sent:
/// a null result means the value is unusable, and the caller refuses it without asking the server.
/// </summary>
public static class AccountInput
{
    /// <summary>The longest name the account accepts.</summary>
    private const int MaxNameLength = 100;

    /// <summary>
    /// Trims the address; null unless it is a complete <c>local@domain.tld</c> with no spaces.
    /// </summary>
    public static string? NormalizeEmail(string? email)
    {
        var value = email?.Trim() ?? "";
        var at = value.IndexOf('@');
        // Exactly one @, with something before it.
        if (at <= 0 || at != value.LastIndexOf('@') || value.Any(char.IsWhiteSpace)) return null;
        // The domain needs at least two non-empty labels, e.g. "example.com".
        var labels = value[(at + 1)..].Split('.');
        return labels.Length >= 2 && labels.All(label => label.Length > 0) ? value : null;
    }

    /// <summary>
    /// Trims and collapses runs of spaces; null when nothing is left or it is over 100 characters.
    /// </summary>
    public static string? NormalizeName(string? name)
    {
        var value = string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return value.Length == 0 || value.Length > MaxNameLength ? null : value;
    }

    /// <summary>
    /// An E.164 number: empty input gives "" (no number), separators are dropped and a leading 00
    /// becomes +; a + followed by 8 to 15 digits is returned, anything else gives null (malformed).
    /// </summary>
    public static string? NormalizePhone(string? phone)
    {
        var raw = phone?.Trim() ?? "";
        if (raw.Length == 0) return "";

        // For example "0044 (20) 7946-0958" becomes "+442079460958".
        var compact = new string(raw.Where(c => c is not (' ' or '(' or ')' or '-' or '.')).ToArray());
        if (compact.StartsWith("00", StringComparison.Ordinal)) compact = "+" + compact[2..];

        var digits = compact.Length > 1 && compact[0] == '+' ? compact[1..] : "";
        return digits.Length is >= 8 and <= 15 && digits.All(char.IsAsciiDigit) ? compact : null;
    }
}
