/*
 * Turns one history entry into display text, worked out once when the row is built: a title marked
 * when the run was cancelled, the finish time, a one-line result and a list of detail lines. Only
 * Summary is read from the entry on each access. AccessibleName joins title, time and summary and
 * is also what ToString returns.
 */
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.History;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>One History record, as a list row and as the details beside the list.</summary>
public sealed class HistoryRow
{
    public HistoryRow(HistoryEntry entry)
    {
        Entry = entry;
        Title = entry.KindDisplay + (entry.Cancelled ? " (cancelled)" : "");
        WhenText = Format.DateTime(entry.FinishedAt);
        // What was freed for anything that removes data; what was found for a scan; nothing to
        // report for a skipped scheduled run.
        ResultText = entry.FreedSpace
            ? Format.Bytes(entry.BytesFreed) + " recovered"
            : entry.Kind == HistoryEntryKind.Scan
                ? Format.Bytes(entry.EligibleBytes) + " found"
                : "";

        // Each count adds its line only when above zero. An entry with zero counts, no categories,
        // no skip reasons and blank notes therefore gets an empty list.
        var lines = new List<string>();
        if (entry.FilesExamined > 0) lines.Add(Format.Count(entry.FilesExamined, "file") + " checked");
        if (entry.EligibleFiles > 0) lines.Add($"{Format.Count(entry.EligibleFiles, "eligible file")} ({Format.Bytes(entry.EligibleBytes)})");
        if (entry.FilesDeleted > 0) lines.Add(Format.Count(entry.FilesDeleted, "file") + " deleted");
        if (entry.FoldersRemoved > 0) lines.Add(Format.Count(entry.FoldersRemoved, "empty folder") + " removed");
        if (entry.FilesSkipped > 0) lines.Add(Format.Count(entry.FilesSkipped, "file") + " skipped");
        if (entry.LocationsNotAccessible > 0) lines.Add(Format.Count(entry.LocationsNotAccessible, "folder") + " couldn't be opened");
        if (entry.Categories.Count > 0) lines.Add("Categories: " + string.Join(", ", entry.Categories));
        // Skip reasons come largest count first. For example, 12 locked files are listed before 3
        // files denied access.
        foreach (var (reason, count) in entry.SkipReasons.OrderByDescending(p => p.Value))
        {
            lines.Add($"{Format.Count(count, "file")}: {reason}");
        }

        // Notes go last, after every count and skip reason.
        if (!string.IsNullOrWhiteSpace(entry.Notes)) lines.Add(entry.Notes);
        DetailLines = lines;
    }

    public HistoryEntry Entry { get; }

    public string Title { get; }

    public string WhenText { get; }

    public string Summary => Entry.Summary;

    public string ResultText { get; }

    public IReadOnlyList<string> DetailLines { get; }

    public string AccessibleName => $"{Title}, {WhenText}. {Summary}";

    public override string ToString() => AccessibleName;
}
