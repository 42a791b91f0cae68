using Miravex.PcCare.Core.Storage;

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

/// <summary>
/// The history list, kept in one JSON file behind the cross-process lock, because the app and the
/// scheduled-task process both append to it.
/// </summary>
public sealed class HistoryStore : IHistoryStore
{
    private readonly LockedJsonFile<List<HistoryEntry>> _file;

    public HistoryStore(AppPaths paths)
    {
        _file = new LockedJsonFile<List<HistoryEntry>>(paths.HistoryFile);
    }

    public event EventHandler? Changed;

    public void Append(HistoryEntry entry)
    {
        _file.Update(entries => [.. entries, entry]);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<HistoryEntry> LoadAll() =>
        _file.Read().OrderByDescending(e => e.FinishedAt).ToList();

    public HistoryEntry? GetLatest(Func<HistoryEntry, bool> predicate) =>
        LoadAll().FirstOrDefault(predicate);

    public void Clear()
    {
        _file.Update(_ => []);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
