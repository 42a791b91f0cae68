using Miravex.PcCare.Diagnostics.Events;
using Miravex.PcCare.Diagnostics.Network;

namespace Miravex.PcCare.Diagnostics.Report;

/// <summary>Pure inputs for the diagnostics report. The caller gathers EventViewer and network
/// state and passes problem sentinels (null when collection failed).</summary>
public sealed record ReportInput(
    string ProductName,
    string AppVersion,
    DateTimeOffset GeneratedAt,
    EventFilter EventFilter,
    EventView? Events,
    string? EventsProblem,
    NetworkSnapshot? Network,
    string? NetworkProblem,
    IReadOnlyList<string> ScanResultLines);
