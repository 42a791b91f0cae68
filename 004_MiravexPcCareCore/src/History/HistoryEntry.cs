using System.Text.Json.Serialization;

namespace Miravex.PcCare.Core.History;

/// <summary>What happened — shown verbatim in history and history export;
/// never reworded later.</summary>
public sealed record HistoryEntry
{
    /// <summary>
    /// A fresh Id is made only when none is set; a deserialized value replaces it, keeping ids
    /// stable across reloads.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public required HistoryEntryKind Kind { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    public required DateTimeOffset FinishedAt { get; init; }

    /// e.g. "Deleted 142 temporary files" or "Scan completed".
    public required string Summary { get; init; }

    public IReadOnlyList<string> Categories { get; init; } = Array.Empty<string>();

    /// True when the run was cancelled.
    public bool Cancelled { get; init; }

    public int FilesExamined { get; init; }

    /// What the scan found.
    public int EligibleFiles { get; init; }

    public long EligibleBytes { get; init; }

    public int FilesDeleted { get; init; }

    public long BytesFreed { get; init; }

    /// Empty leftover directories removed after the cleanup.
    public int FoldersRemoved { get; init; }

    public int FilesSkipped { get; init; }

    /// Unreadable directories.
    public int LocationsNotAccessible { get; init; }

    /// Skip counts by reason id, e.g.
    /// { "recently-modified": 14, "in-use": 3 }.
    public IReadOnlyDictionary<string, int> SkipReasons { get; init; } =
        new Dictionary<string, int>();

    public string? Notes { get; init; }

    /// True for manual and scheduled cleanup rows.
    [JsonIgnore]
    public bool IsCleanup =>
        Kind is HistoryEntryKind.ManualCleanup or HistoryEntryKind.ScheduledCleanup;

    /// Whether the entry is one that frees space.
    [JsonIgnore]
    public bool FreedSpace => IsCleanup || Kind == HistoryEntryKind.BrowserCleanup;

    /// Display label for the entry's kind.
    [JsonIgnore]
    public string KindDisplay => Kind switch
    {
        HistoryEntryKind.Scan => "Scan",
        HistoryEntryKind.ManualCleanup => "Cleanup",
        HistoryEntryKind.ScheduledCleanup => "Scheduled cleanup",
        HistoryEntryKind.ScheduledRunSkipped => "Scheduled run skipped",
        HistoryEntryKind.BrowserCleanup => "Browser cleanup",
        _ => Kind.ToString(),
    };
}
