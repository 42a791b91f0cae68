namespace Miravex.PcCare.Browsers.Cleaners;

/// <summary>What a directory-based cleaner did: not the same as what it was asked to clear, because a
/// tree can hold a few locked files that are simply left behind.</summary>
internal sealed record RemovalOutcome(
    long FilesRemoved, long BytesRemoved, long FilesKept, long BytesKept, IReadOnlyDictionary<string, int> KeptReasons)
{
    /// <summary>
    /// Starting value for accumulation with Add.
    /// </summary>
    public static RemovalOutcome Empty { get; } = new(0, 0, 0, 0, new Dictionary<string, int>());

    public RemovalOutcome Add(RemovalOutcome other)
    {
        // Copied so that neither input's dictionary is changed. Counts for a reason present in
        // both inputs are added together.
        var reasons = new Dictionary<string, int>(KeptReasons);
        foreach (var (reason, count) in other.KeptReasons)
            reasons[reason] = reasons.TryGetValue(reason, out var existing) ? existing + count : count;
        return new RemovalOutcome(FilesRemoved + other.FilesRemoved, BytesRemoved + other.BytesRemoved,
            FilesKept + other.FilesKept, BytesKept + other.BytesKept, reasons);
    }
}

/// <summary>What a measurement found, and whether it covered everything it looked at.</summary>
internal sealed record FolderMeasurement(long Files, long Bytes, bool Incomplete);
