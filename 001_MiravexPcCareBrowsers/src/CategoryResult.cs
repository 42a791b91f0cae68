namespace Miravex.PcCare.Browsers;

/// <summary>What happened to one category in one profile.</summary>
public sealed record CategoryResult
{
    public required DataCategory Category { get; init; }

    public required CleanupOutcome Outcome { get; init; }

    public required string Summary { get; init; }

    public long ItemsRemoved { get; init; }

    public long GroupsRemoved { get; init; }

    public long BytesRecovered { get; init; }

    public IReadOnlyList<string> Notes { get; init; } = [];
}
