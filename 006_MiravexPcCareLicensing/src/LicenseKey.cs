namespace Miravex.PcCare.Licensing;

/// <summary>
/// Validates and normalises the account-only PC Care licence key pattern.
/// </summary>
/// <remarks>
/// Keys are accepted grouped or ungrouped, with or without the decorative
/// <c>OAK</c> prefix, and are normalised to the grouped <c>OAK-</c> form.
///
/// The alphabet excludes the visually ambiguous characters I, L, O and U, so an
/// admin reading a key from a screenshot and typing it back does not introduce
/// transcription errors.
/// </remarks>
public static class LicenseKey
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Length of the ungrouped key body: five groups of five characters.
    /// </summary>
    private const int BodyLength = 25;

    /// <summary>
    /// Returns the canonical uppercase key as <c>OAK-</c> followed by five dash-separated
    /// groups of five, or null if the input is not a valid key.
    /// </summary>
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Key body: 5 groups of five, e.g. XWNQ8-K6V2M-...
        // Friendly readable form: OAK-XWNQ8-K6V2M-...
        // Keys without the OAK- prefix are also accepted for backwards compatibility
        // and support calls, e.g. XWNQ8-K6V2M-...
        var chars = input
            .ToUpperInvariant()
            .Where(c => !char.IsWhiteSpace(c) && c != '-')
            // Accept common misreads in case support screenshots are re-typed.
            .Select(c => c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => c
            })
            .ToArray();

        // The O→0 mapping above has already turned a typed OAK prefix into 0AK, which is why the
        // check below looks for 0AK.
        var candidate = new string(chars);

        // The designed pattern gives the 25-character account key a fixed
        // decorative 0AK prefix, making 28 characters in total.
        if (candidate.Length == 28 && candidate.StartsWith("0AK", StringComparison.Ordinal))
        {
            candidate = candidate[3..];
        }

        // I, L and O never reach this check because they were mapped to 1 and 0 above, but U is
        // not remapped and still fails here.
        if (candidate.Length != BodyLength || candidate.Any(c => !Alphabet.Contains(c, StringComparison.Ordinal)))
            return null;

        // For example, XWNQ8K6V2M… becomes OAK-XWNQ8-K6V2M-… with five groups of five.
        return "OAK-" + string.Join('-', Enumerable.Range(0, 5).Select(i => candidate.Substring(i * 5, 5)));
    }

    /// <summary>
    /// Returns a display value that does not expose the whole key on screen.
    /// Safe for silent logging.
    /// </summary>
    public static string Mask(string normalized)
    {
        // This expects normalized input. With fewer than five characters the range throws, and
        // only the last group is kept visible.
        var tail = normalized[^5..];
        return "OAK-•••••-•••••-•••••-•••••-" + tail;
    }
}
