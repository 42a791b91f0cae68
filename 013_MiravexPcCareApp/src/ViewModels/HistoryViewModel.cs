using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.History;
using Miravex.PcCare.Reminders.Upgrade;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// The one place the customer can see the work PC Care did. Sessions are recorded automatically;
/// reading them back shows the results of every scan and cleanup, with the space recovered.
/// </summary>
public sealed class HistoryViewModel : PageViewModel
{
    private readonly IHistoryStore _history;
    private readonly IEntitlementService _entitlements;
    private readonly IDialogService _dialogs;
    private readonly StatusAnnouncer _status;
    private readonly ProductConfiguration _product;
    private readonly UpgradePromptPresenter _prompts;

    public ObservableCollection<HistoryRow> Rows { get; } = new();

    /// <summary>The list is rendered a page at a time so a long history never builds every row up front.</summary>
    public PagedList<HistoryRow> Page { get; } = new(pageSize: 8);

    public string TotalsText { get; private set; } = "";

    private Choice<string> _filter;
    private HistoryRow? _selected;
    private int _totalCount;

    public HistoryViewModel(
        IHistoryStore history,
        IEntitlementService entitlements,
        IDialogService dialogs,
        StatusAnnouncer status,
        ProductConfiguration product,
        NavigationRequests navigation,
        UpgradePromptPresenter prompts)
    {
        _prompts = prompts;
        _history = history;
        _entitlements = entitlements;
        _dialogs = dialogs;
        _status = status;
        _product = product;
        Filters = new[]
        {
            new Choice<string>("Everything", "all"),
            new Choice<string>("Scans", "scan"),
            new Choice<string>("Cleanups", "cleanup"),
            new Choice<string>("Scheduled runs", "scheduled"),
        };
        _filter = Filters[0];

        RefreshCommand = new RelayCommand(Load);
        // Exporting reads back the stored records, so it's a paid action.
        ExportCommand = new AsyncRelayCommand(
            async () =>
            {
                var allowed = IsSubscriber || await _prompts.RequestFeatureAsync(PaidFeature.HistoryAndActivity);
                if (!allowed)
                {
                    return;
                }
                // Load runs first so that the rows and totals reflect the entitlement that was
                // just granted by the prompt before the file is written.
                Load();
                Export();
            },
            () => _totalCount > 0);
        ShowFullHistoryCommand = new AsyncRelayCommand(async () =>
        {
            if (await _prompts.RequestFeatureAsync(PaidFeature.HistoryAndActivity))
            {
                Load();
            }
        });
        ClearCommand = new RelayCommand(Clear, () => _totalCount > 0);
        GoToPlanCommand = new RelayCommand(navigation.Go<SubscriptionViewModel>);
        GoToCleanupCommand = new RelayCommand(navigation.Go<ScanCleanViewModel>);

        // Catch up when a session is recorded (e.g. a cleanup runs while this page is open).
        _history.Changed += (_, _) => OnUi(Load);
        _entitlements.Changed += (_, _) => OnUi(Load);
    }

    public override string Title => "History";
    public override string Subtitle => "Every scan and cleanup on this PC, with the actual results.";
    public override string Glyph => "\uE81C";
    public override string Group => "Clean and maintain";

    public IReadOnlyList<Choice<string>> Filters { get; }

    public Choice<string> Filter
    {
        get => _filter;
        set
        {
            if (Set(ref _filter, value))
            {
                Load();
            }
        }
    }

    public HistoryRow? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public bool HasNoMatches => IsSubscriber && !IsEmpty && Rows.Count == 0;

    public ICommand GoToCleanupCommand { get; }

    public override ICommand RefreshCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand GoToPlanCommand { get; }
    public ICommand ShowFullHistoryCommand { get; }
    public bool IsSubscriber => _entitlements.Current.IsSubscriber;
    public bool ShowUpgradeNote => !IsSubscriber && _totalCount > 0;
    public bool IsEmpty => _totalCount == 0;

    /// <summary>
    /// Nothing is scrubbed when the list is hidden — a customer without a trial or subscription
    /// can still explicitly remove records ("Clear history"), just not read or export them.
    /// </summary>
    public string UpgradeNote => $"History needs an active trial or subscription. All {_totalCount:N0} entries stay recorded on this PC.";

    public override Task OnNavigatedToAsync()
    {
        Load();
        return Task.CompletedTask;
    }

    private void Load()
    {
        // Count everything stored, regardless of plan — clearing history is always
        // available, even without an active trial or subscription.
        var allEntries = _history.LoadAll();
        // The count comes from every stored record before any filter or plan check; ClearCommand,
        // ShowUpgradeNote and IsEmpty all depend on it.
        _totalCount = allEntries.Count;

        // Reading history back is a trial/subscription benefit: the records
        // are still all stored on this PC.
        IEnumerable<HistoryEntry> entries = IsSubscriber ? allEntries : Array.Empty<HistoryEntry>();
        entries = Filter.Value switch
        {
            "scan" => entries.Where(e => e.Kind == HistoryEntryKind.Scan),
            "cleanup" => entries.Where(e => e.FreedSpace),
            "scheduled" => entries.Where(e => e.Kind is HistoryEntryKind.ScheduledRunSkipped or HistoryEntryKind.ScheduledCleanup),
            _ => entries,
        };

        Rows.Clear();
        foreach (var entry in entries)
        {
            Rows.Add(new HistoryRow(entry));
        }

        // The full row set above stays the source of truth for filtering; the page
        // below is only what's currently on screen, so a long history doesn't have
        // to be rendered all at once.
        Page.Reset(Rows, firstPage: true);

        Selected = Rows.FirstOrDefault();

        // Non-subscribers see zero bytes recovered while the record count still covers every
        // stored entry, so the totals line never reveals results that the plan doesn't unlock.
        IReadOnlyList<HistoryEntry> lifetimeSource = IsSubscriber ? allEntries : Array.Empty<HistoryEntry>();
        var totalFreed = lifetimeSource.Where(e => e.FreedSpace).Sum(e => e.BytesFreed);
        TotalsText = $"{Format.Count(_totalCount, "record")} · {Format.Bytes(totalFreed)} recovered in total";

        Raise(nameof(IsSubscriber), nameof(ShowUpgradeNote), nameof(UpgradeNote), nameof(IsEmpty), nameof(TotalsText), nameof(HasNoMatches));
    }

    private void Export()
    {
        var path = _dialogs.PickSaveFile(
            "Export history",
            $"PC Care history {DateTime.Now:yyyy-MM-dd}.csv",
            "CSV file (*.csv)|*.csv");
        if (path is null)
        {
            return;
        }

        var csv = new System.Text.StringBuilder();
        csv.AppendLine("Finished,Type,Summary,Files checked,Eligible files,Eligible bytes,Files deleted,Bytes freed,Files skipped,Folders not accessible,Cancelled,Categories");

        // The export reads the store again instead of using Rows, so the file always holds every
        // record regardless of the selected filter.
        foreach (var entry in _history.LoadAll())
        {
            csv.AppendLine(string.Join(',',
                Csv(entry.FinishedAt.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)),
                Csv(entry.KindDisplay),
                Csv(entry.Summary),
                entry.FilesExamined.ToString(System.Globalization.CultureInfo.InvariantCulture),
                entry.EligibleFiles.ToString(System.Globalization.CultureInfo.InvariantCulture),
                entry.EligibleBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                entry.FilesDeleted.ToString(System.Globalization.CultureInfo.InvariantCulture),
                entry.BytesFreed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                entry.FilesSkipped.ToString(System.Globalization.CultureInfo.InvariantCulture),
                entry.LocationsNotAccessible.ToString(System.Globalization.CultureInfo.InvariantCulture),
                entry.Cancelled ? "yes" : "no",
                Csv(string.Join("; ", entry.Categories))));
        }

        try
        {
            // Writing a UTF-8 BOM lets spreadsheet apps recognise the encoding of non-ASCII
            // summaries and category names.
            System.IO.File.WriteAllText(path, csv.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            _status.Announce($"History exported to {path}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.Inform("Export failed", $"PC Care couldn't save the file: {ex.Message}");
        }
    }

    private void Clear()
    {
        if (!_dialogs.Confirm(
            "Clear history?",
            "This permanently removes PC Care's history records from this PC. It doesn't affect any of your files. Continue?"))
        {
            return;
        }

        // There is no reload here; the page refreshes through the history Changed handler, as long
        // as the store raises that event when it clears.
        _history.Clear();
        _status.Announce("History cleared.");
    }

    /// <summary>
    /// Callers pass the results of KindDisplay, Summary and the joined categories; the value is
    /// dereferenced without a null check.
    /// </summary>
    private static string Csv(string value)
    {
        // Spreadsheets treat a leading =, +, -, @ as a formula; a history note is plain text.
        if (value.Length > 0 && "=+-@".Contains(value[0], StringComparison.Ordinal))
        {
            value = "'" + value;
        }
        // Every text field is wrapped in quotes with embedded quotes doubled, so commas and line
        // breaks inside a summary stay within one cell.
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
