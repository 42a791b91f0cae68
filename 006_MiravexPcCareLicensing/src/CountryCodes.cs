namespace Miravex.PcCare.Licensing;

/// <summary>One calling code in the country-code picker. Equality is by value so the picker's SelectedItem
/// matches a row from PhoneNumbers.DefaultFor even though they are different instances.</summary>
public sealed record CallingCode(string Region, string Country, string Code)
{
    /// <summary>
    /// For example "United Kingdom (+44)". ToString returns it so the picker can show rows without
    /// a template.
    /// </summary>
    public string Label => $"{Country} (+{Code})";

    public override string ToString() => Label;
}

/// <summary>E.164 number handling for the sign-in and SMS-opt-in phone fields: a small country-code
/// picker with the device's region selected, and a local number joined to the picked calling code.</summary>
public static class PhoneNumbers
{
    /// <summary>Why the account asks for a phone number - shown under the field, identical at sign-up
    /// and sign-in.</summary>
    public const string Purpose =
        "So our support team can identify your account when you call and contact you about your account " +
        "or subscription if needed. We never use it for marketing calls or texts.";

    /// <summary>Calling codes offered in the picker.</summary>
    public static readonly IReadOnlyList<CallingCode> Countries =
    [
        new("US", "United States", "1"),
        new("CA", "Canada", "1"),
        new("GB", "United Kingdom", "44"),
        new("IE", "Ireland", "353"),
        new("AU", "Australia", "61"),
        new("NZ", "New Zealand", "64"),
        new("IN", "India", "91"),
        new("AR", "Argentina", "54"),
        new("AT", "Austria", "43"),
        new("BD", "Bangladesh", "880"),
        new("BE", "Belgium", "32"),
        new("BR", "Brazil", "55"),
        new("CL", "Chile", "56"),
        new("CN", "China", "86"),
        new("CO", "Colombia", "57"),
        new("CZ", "Czechia", "420"),
        new("DK", "Denmark", "45"),
        new("EG", "Egypt", "20"),
        new("FI", "Finland", "358"),
        new("FR", "France", "33"),
        new("DE", "Germany", "49"),
        new("GR", "Greece", "30"),
        new("HK", "Hong Kong", "852"),
        new("HU", "Hungary", "36"),
        new("ID", "Indonesia", "62"),
        new("IL", "Israel", "972"),
        new("IT", "Italy", "39"),
        new("JM", "Jamaica", "1"),
        new("JP", "Japan", "81"),
        new("KE", "Kenya", "254"),
        new("MY", "Malaysia", "60"),
        new("MX", "Mexico", "52"),
        new("NL", "Netherlands", "31"),
        new("NG", "Nigeria", "234"),
        new("NO", "Norway", "47"),
        new("PK", "Pakistan", "92"),
        new("PE", "Peru", "51"),
        new("PH", "Philippines", "63"),
        new("PL", "Poland", "48"),
        new("PT", "Portugal", "351"),
        new("PR", "Puerto Rico", "1"),
        new("RO", "Romania", "40"),
        new("SA", "Saudi Arabia", "966"),
        new("SG", "Singapore", "65"),
        new("ZA", "South Africa", "27"),
        new("KR", "South Korea", "82"),
        new("ES", "Spain", "34"),
        new("LK", "Sri Lanka", "94"),
        new("SE", "Sweden", "46"),
        new("CH", "Switzerland", "41"),
        new("TW", "Taiwan", "886"),
        new("TH", "Thailand", "66"),
        new("TT", "Trinidad and Tobago", "1"),
        new("TR", "Türkiye", "90"),
        new("UA", "Ukraine", "380"),
        new("AE", "United Arab Emirates", "971"),
        new("VN", "Vietnam", "84"),
    ];

    /// <summary>The default calling code for the device's region, falling back to the first entry
    /// (United States) if the region is unknown or unlisted.</summary>
    public static CallingCode DefaultFor(string region) =>
        Countries.FirstOrDefault(c => string.Equals(c.Region, region, StringComparison.OrdinalIgnoreCase))
            ?? Countries[0];

    /// <summary>Builds a normalized E.164 number from a calling code and the local number the customer
    /// typed. A full international number typed into the local box (starting with + or 00) wins and
    /// normalizes by itself; otherwise trunk noise is stripped (1-prefixed 11-digit numbers for calling
    /// code 1; national trunk 0 for every country except Italy and its enclaves, where the leading zero
    /// is part of the number) and the calling code is joined. Returns empty for empty input and null
    /// when the number holds characters other than digits and separators.</summary>
    public static string? Compose(CallingCode? country, string? number)
    {
        var raw = number?.Trim() ?? "";
        // Empty or whitespace input gives "", which callers can tell apart from null (invalid
        // characters).
        if (raw.Length == 0)
        {
            return "";
        }

        // A number typed with + or 00 skips the picker, and so does any input when no country is
        // picked. The raw text goes straight to NormalizePhone.
        if (raw.StartsWith('+') || raw.StartsWith("00", StringComparison.Ordinal) || country == null)
        {
            return AccountInput.NormalizePhone(raw);
        }

        // Only digits and the separators space ( ) - . are allowed, so letters or a + in the
        // middle give null.
        if (raw.Any(c => !char.IsAsciiDigit(c) && c != ' ' && c != '(' && c != ')' && c != '-' && c != '.'))
        {
            return null;
        }

        // For example GB "(020) 7946-0000" becomes "02079460000".
        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());

        // A pasted national number with its trunk 1 (1 + 10 digits) loses the trunk 1.
        if (country.Code == "1" && digits.Length == 11 && digits[0] == '1')
        {
            // US "1 555 123 4567" becomes "5551234567" and then "+15551234567". A 10-digit number
            // starting with 1 is left alone.
            digits = digits[1..];
        }
        else if (digits.StartsWith('0') && !KeepsLeadingZero.Contains(country.Code))
        {
            // Only one zero is dropped. GB "020…" becomes "+4420…", but Italy "06…" stays
            // "+3906…".
            digits = digits[1..];
        }

        return AccountInput.NormalizePhone($"+{country.Code}{digits}");
    }

    /// <summary>Calling codes whose subscriber number keeps its leading zero after the country code.</summary>
    private static readonly HashSet<string> KeepsLeadingZero = ["39", "378", "379"];

    /// <summary>Renders a stored E.164 number in a friendlier grouped form ("+44 2071234567"). Display
    /// only; values that don't match the E.164 shape pass through unchanged.</summary>
    public static string Display(string? e164)
    {
        // Null comes back as "", and values without a leading + come back unchanged.
        if (string.IsNullOrEmpty(e164) || !e164.StartsWith('+'))
        {
            return e164 ?? "";
        }

        // Codes shared by several countries, such as "1", are deduplicated. Longest first, so a
        // longer code wins over any shorter code that is its prefix.
        var code = Countries
            .Select(c => c.Code).Distinct().OrderByDescending(c => c.Length)
            .FirstOrDefault(c => e164.AsSpan(1).StartsWith(c));
        // For example "+442071234567" becomes "+44 2071234567". A number whose code isn't listed
        // passes through unchanged.
        return code is null ? e164 : $"+{code} {e164[(1 + code.Length)..]}";
    }
}
