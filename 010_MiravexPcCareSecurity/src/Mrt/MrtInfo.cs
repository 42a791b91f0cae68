namespace Miravex.PcCare.Security.Mrt;

/// <summary>
/// Whether MRT is here and usable, its version, and the date of its file. Problem says why it isn't usable.
/// </summary>
public sealed record MrtInfo(MrtAvailability Availability, string? Version, DateTimeOffset? FileDate, string? Problem)
{
    /// <summary>Microsoft republishes MRT every month, so a file older than this has very likely been replaced.</summary>
    internal static readonly TimeSpan OutdatedAfter = TimeSpan.FromDays(60);

    /// <summary>
    /// True when the file's date is known and older than about two months. An unknown date says nothing.
    /// </summary>
    public bool IsLikelyOutdated(DateTimeOffset now) => FileDate is { } date && now - date > OutdatedAfter;
}
