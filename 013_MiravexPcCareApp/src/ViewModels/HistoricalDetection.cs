/*
 * Holds one past detection's text fields; ToString joins them with commas.
 */
namespace Miravex.PcCare.App.ViewModels;

public sealed record HistoricalDetection(string Name, string State, string DetectedAt, string Source)
{
    public override string ToString() => $"{Name}, {State}, {DetectedAt}, {Source}";
}
