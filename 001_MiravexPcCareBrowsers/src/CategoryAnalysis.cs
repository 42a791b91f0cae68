namespace Miravex.PcCare.Browsers;

/// <summary>What one category of one profile holds, before anything is removed.</summary>
public sealed record CategoryAnalysis
{
    public required DataCategory Category { get; init; }

    public required CategoryStatus Status { get; init; }

    public required string Summary { get; init; }

    /// <summary>Files, cookies or visits.</summary>
    public long? Items { get; init; }

    /// <summary>Sites or pages.</summary>
    public long? Groups { get; init; }

    public long? ReclaimableBytes { get; init; }

    public DateTimeOffset? Earliest { get; init; }

    public DateTimeOffset? Latest { get; init; }

    /// <summary>The database format that was read, e.g. "History v70".</summary>
    public string? FormatVersion { get; init; }

    public bool CanClean => Status == CategoryStatus.Ready;
}
