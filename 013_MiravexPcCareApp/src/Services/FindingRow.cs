namespace Miravex.PcCare.App.Services;

/// <summary>
/// Immutable, grid-ready shape for one scan finding.
/// </summary>
public sealed record FindingRow(
    string Name,
    string State,
    string DetectedAt,
    string Source,
    bool   NeedsAction);
