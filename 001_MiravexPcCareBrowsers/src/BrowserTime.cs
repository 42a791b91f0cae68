namespace Miravex.PcCare.Browsers;

/// <summary>
/// Conversions for browser database timestamps.
/// </summary>
public static class BrowserTime
{
    private static readonly DateTime ChromiumEpoch =
        new(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static readonly DateTime UnixEpoch = DateTime.UnixEpoch;

    /// <summary>
    /// Converts an instant to Chromium microseconds since 1601-01-01 UTC.
    /// </summary>
    public static long ToChromium(DateTimeOffset value)
    {
        // Integer division drops sub-microsecond ticks, so the result truncates toward the epoch.
        return (value.UtcDateTime - ChromiumEpoch).Ticks / TimeSpan.TicksPerMicrosecond;
    }

    /// <summary>
    /// Converts Chromium microseconds to an absolute instant.
    /// </summary>
    public static DateTimeOffset FromChromium(long microseconds)
    {
        return new DateTimeOffset(
            ChromiumEpoch.AddTicks(checked(microseconds * TimeSpan.TicksPerMicrosecond)),
            TimeSpan.Zero);
    }

    /// <summary>
    /// Converts an instant to Firefox microseconds since the Unix epoch.
    /// </summary>
    public static long ToFirefox(DateTimeOffset value)
    {
        return (value.UtcDateTime - UnixEpoch).Ticks / TimeSpan.TicksPerMicrosecond;
    }

    /// <summary>
    /// Converts Firefox microseconds to an absolute instant.
    /// </summary>
    public static DateTimeOffset FromFirefox(long microseconds)
    {
        return new DateTimeOffset(
            UnixEpoch.AddTicks(checked(microseconds * TimeSpan.TicksPerMicrosecond)),
            TimeSpan.Zero);
    }

    // Negative or overflowing corrupt values are unknown, not ordered timestamps.
    internal static DateTimeOffset? TryFrom(long? value, BrowserEngine engine)
    {
        // Null, zero and negative values all return null, so a zero placeholder is never read as
        // the epoch itself.
        if (value is not > 0) return null;

        try
        {
            return engine == BrowserEngine.Chromium
                ? FromChromium(value.Value)
                : FromFirefox(value.Value);
        }
        catch (Exception ex) when (
            ex is ArgumentOutOfRangeException or OverflowException)
        {
            // Only range and overflow failures are absorbed; any other exception still propagates.
            return null;
        }
    }
}
