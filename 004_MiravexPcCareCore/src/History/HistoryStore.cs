namespace Miravex.PcCare.Core.History;

public enum HistoryEntryKind
{
    Scan,
    ManualCleanup,
    ScheduledCleanup,
    /// <summary>
    /// Records a scheduled run that did not go ahead, so gaps show in history.
    /// </summary>
    ScheduledRunSkipped,
    BrowserCleanup,
}

public interface IHistoryStore
{
    void Append(HistoryEntry entry);

    IReadOnlyList<HistoryEntry> LoadAll();

    /// <summary>
    /// Returns null when no entry matches the predicate.
    /// </summary>
    HistoryEntry? GetLatest(Func<HistoryEntry, bool> predicate);

    void Clear();

    event EventHandler? Changed;
}
