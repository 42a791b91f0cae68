using System.Globalization;

namespace Miravex.PcCare.Browsers;

/// <summary>
/// A user-selected history interval measured backward from a captured instant.
/// </summary>
/// <remarks>
/// Days are counted on the wall clock backward from that instant, so daylight
/// changes can make one day of the range longer or shorter than 24 hours.
/// </remarks>
public sealed record HistoryRange
{
    /// <summary>
    /// Maximum supported lookback: ten years of 365 days.
    /// </summary>
    public const int MaxDays = 3_650;

    private HistoryRange(int? days)
    {
        Days = days;
    }

    /// <summary>All history recorded by each selected browser profile.</summary>
    public static HistoryRange AllTime { get; } = new((int?)null);

    /// <summary>
    /// Creates a range from one through <see cref="MaxDays"/> days before cleanup starts.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The value is less than one or greater than <see cref="MaxDays"/>.
    /// </exception>
    public static HistoryRange LastDays(int days)
    {
        // One through MaxDays is accepted; zero and negative counts throw rather than meaning all
        // time.
        if (days is < 1 or > MaxDays)
        {
            throw new ArgumentOutOfRangeException(nameof(days), $"Choose 1 to {MaxDays} days.");
        }

        return new HistoryRange(days);
    }

    /// <summary>
    /// Number of days in the range, or <c>null</c> when the scan is unlimited.
    /// </summary>
    public int? Days { get; }

    /// <summary>
    /// Gets a value indicating whether every row selected by the profiles is eligible.
    /// </summary>
    public bool IsAllTime => Days is null;

    /// <summary>
    /// Resolves the non-sliding lower bound using a single captured clock value.
    /// </summary>
    /// <param name="now">Shared scan instant.</param>
    /// <param name="zone">Time zone used by the caller's wall clock.</param>
    /// <remarks>
    /// Days are measured in the supplied zone. A nonexistent spring-forward instant
    /// is moved forward to the first existing wall-clock instant. An ambiguous
    /// fall-back instant uses its first occurrence.
    /// </remarks>
    public ResolvedRange Resolve(DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // When no zone is given, the machine's current local zone supplies the wall clock.
        zone ??= TimeZoneInfo.Local;
        var nowLocal = TimeZoneInfo.ConvertTime(now, zone);

        // This scan removes unlimited history, including entries recorded in the future
        // by a repaired clock.
        if (Days is not { } days)
        {
            return new ResolvedRange(this, null, null, nowLocal);
        }

        // Subtracting days from the wall-clock reading rather than from the instant keeps the
        // start at the same local time of day, e.g. 14:30 on 10 March minus 7 days gives 14:30 on
        // 3 March even across a daylight change.
        var startLocal = new DateTime(
            nowLocal.DateTime.AddDays(-days).Ticks,
            DateTimeKind.Unspecified);

        // The unspecified-kind value is interpreted in the supplied zone, not in the machine's
        // zone.
        var startUtc = LocalToUtc(startLocal, zone);

        return new ResolvedRange(
            this,
            startUtc,
            TimeZoneInfo.ConvertTime(startUtc, zone),
            nowLocal);
    }

    internal static DateTimeOffset LocalToUtc(DateTime local, TimeZoneInfo zone)
    {
        // Daylight-saving transitions: various rules can land users in either of these
        // cases. Day-count ranges preserve the wall-clock promise by making a missing
        // start inclusive at the first time that actually occurs and using a repeated
        // start's first occurrence.
        while (zone.IsInvalidTime(local))
        {
            // Minute steps are enough for whole-hour and half-hour transition gaps; a skipped
            // 02:30 becomes 03:00 on a one-hour spring-forward.
            local = local.AddMinutes(1);
        }

        if (zone.IsAmbiguousTime(local))
        {
            // The larger offset belongs to the earlier occurrence, e.g. -04:00 before -05:00 when
            // clocks fall back, so 01:30 resolves to its first pass.
            var firstOffset = zone.GetAmbiguousTimeOffsets(local).Max();
            return new DateTimeOffset(local, firstOffset).ToUniversalTime();
        }

        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
    }

    /// <summary>
    /// Human text suitable beside a count selector.
    /// </summary>
    public string Label =>
        Days switch
        {
            null => "All time",
            1 => "Last 1 day",
            var count => $"Last {count:N0} days"
        };
}

/// <summary>
/// A history range after a shared scan instant has been captured.
/// </summary>
/// <param name="StartUtc">
/// Inclusive lower bound. Null only when the original request was all time.
/// </param>
/// <param name="StartLocal">
/// The same boundary converted to the supplied time zone.
/// </param>
public sealed record ResolvedRange(
    HistoryRange Range,
    DateTimeOffset? StartUtc,
    DateTimeOffset? StartLocal,
    DateTimeOffset ResolvedAtLocal)
{
    /// <summary>
    /// Gets a value indicating whether no lower bound will be applied during cleanup.
    /// </summary>
    public bool IsAllTime => StartUtc is null;

    /// <summary>
    /// Sentence used in confirmation and audit text.
    /// </summary>
    public string Description =>
        StartLocal is { } start
            ? $"From {start.ToString("dddd, MMMM d, yyyy 'at' h:mm tt", CultureInfo.CurrentCulture)} " +
              "to now"
            : "All of the browsing history saved in the selected profiles";

    /// <summary>
    /// Chromium microseconds predicate value, or null for all time.
    /// </summary>
    public long? ChromiumStart => StartUtc is { } start ? BrowserTime.ToChromium(start) : null;

    /// <summary>
    /// Firefox microseconds predicate value, or null for all time.
    /// </summary>
    public long? FirefoxStart => StartUtc is { } start ? BrowserTime.ToFirefox(start) : null;
}
