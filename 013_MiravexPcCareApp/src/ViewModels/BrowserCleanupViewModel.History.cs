using Miravex.PcCare.Browsers;
using Miravex.PcCare.Core.History;

namespace Miravex.PcCare.App.ViewModels;

public sealed partial class BrowserCleanupViewModel
{
    /// <summary>
    /// Records a finished cleanup in History, with the same headline and counts the Results step shows,
    /// so a browser cleanup is listed beside the file cleanups.
    /// </summary>
    private void Record(CleanupReport report)
    {
        var categories = new List<string>();
        if (report.Categories.HasFlag(DataCategory.Cache)) categories.Add(CacheLabel);
        if (report.Categories.HasFlag(DataCategory.Cookies)) categories.Add(CookiesLabel);
        if (report.Categories.HasFlag(DataCategory.History)) categories.Add(HistoryLabel);

        _history.Append(new HistoryEntry
        {
            Kind = HistoryEntryKind.BrowserCleanup,
            StartedAt = report.StartedAt,
            FinishedAt = report.FinishedAt,
            Summary = ResultsHeadline,
            BytesFreed = report.BytesRecovered,
            Categories = categories,
            Notes = ResultsCounts,
        });
    }
}
