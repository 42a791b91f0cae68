/*
 * Reads the Windows event logs and a network connection snapshot on request, keeps the latest
 * reads in fields, and derives every list, count and status line on the page from those stored
 * reads. Changing the log or severity filters only reruns Rebuild over the stored collection; the
 * first visit, Refresh and a new period read the logs again. Investigate gathers Defender and MRT
 * state, shows a modal scan chooser and passes the pick to the shared SecurityScanController. The
 * report reuses the same stored reads, the current filter and the scan controller's lines, reading
 * nothing afresh, and is previewed, redacted and saved through a dialog.
 */
using System.Globalization;
using System.Management;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.App.Views;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Diagnostics.Events;
using Miravex.PcCare.Diagnostics.Network;
using Miravex.PcCare.Diagnostics.Report;
using Miravex.PcCare.Licensing;
using Miravex.PcCare.Security.Defender;
using Miravex.PcCare.Security.Mrt;
using Miravex.PcCare.Updates;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// Diagnostics: the errors and warnings Windows recorded, the network connections open right now, and a
/// text report of both. Everything here is read-only; from an event or the connection list the person
/// can still choose a Microsoft scan, which runs through <see cref="SecurityScanController"/>.
/// </summary>
public sealed class DiagnosticsViewModel : PageViewModel
{
    /// <summary>
    /// Services are set once in the constructor; Scans is the only one exposed, so the page can
    /// bind to scan progress.
    /// </summary>
    private readonly EventCollector _events;
    private readonly NetworkSnapshotService _network;
    private readonly DefenderService _defender;
    private readonly MrtService _mrt;
    private readonly AccountService _account;
    private readonly IUpdateService _updates;
    private readonly ProductConfiguration _product;
    private readonly IShellService _shell;
    private readonly IDialogService _dialogs;
    private readonly StatusAnnouncer _status;
    private readonly IAppLog _log;

    /// <summary>
    /// The last event read, kept through later failed reads; _view is that read under the current
    /// filter and is what the report uses.
    /// </summary>
    private EventCollection? _collection;
    private EventView? _view;
    /// <summary>
    /// Set when a read is refused with ToolsLockedException and cleared by a successful read; the
    /// report quotes it when there is no view.
    /// </summary>
    private string? _eventsProblem;
    /// <summary>
    /// Same pairing for the network side: the last snapshot and, when its tables weren't returned
    /// or access was refused, the reason.
    /// </summary>
    private NetworkSnapshot? _snapshot;
    private string? _networkProblem;
    /// <summary>
    /// Set only after a successful read, so a visit that ended without one tries again on the next
    /// visit.
    /// </summary>
    private bool _loadedOnce;

    private PeriodChoice _period;
    private LogChoice _logChoice;
    /// <summary>
    /// All three severities start ticked, so the first view lists every level.
    /// </summary>
    private bool _showCritical = true;
    private bool _showErrors = true;
    private bool _showWarnings = true;
    private EventRow? _selected;
    private bool _isLoading;
    private bool _isNetworkLoading;
    private string _criticalText = "";
    private string _errorText = "";
    private string _warningText = "";
    private string? _stateText;
    private string _collectedText = "";
    private IReadOnlyList<string> _limitations = Array.Empty<string>();
    private IReadOnlyList<ConnectionRow> _connections = Array.Empty<ConnectionRow>();
    private IReadOnlyList<ListeningRow> _listening = Array.Empty<ListeningRow>();
    /// <summary>
    /// Shown until the first network read replaces it.
    /// </summary>
    private string _networkText = "Choose Read connections to see what this PC is connected to right now.";
    /// <summary>
    /// All three report parts start included, which leaves Create report enabled from the start.
    /// </summary>
    private bool _includeEvents = true;
    private bool _includeConnections = true;
    private bool _includeScanResults = true;
    private string? _message;
    private bool _messageIsError;

    public DiagnosticsViewModel(
        EventCollector events,
        NetworkSnapshotService network,
        SecurityScanController scans,
        DefenderService defender,
        MrtService mrt,
        AccountService account,
        IUpdateService updates,
        ProductConfiguration product,
        IShellService shell,
        IDialogService dialogs,
        StatusAnnouncer status,
        IAppLog log)
    {
        _events = events;
        _network = network;
        Scans = scans;
        _defender = defender;
        _mrt = mrt;
        _account = account;
        _updates = updates;
        _product = product;
        _shell = shell;
        _dialogs = dialogs;
        _status = status;
        _log = log;

        Periods = new[]
        {
            new PeriodChoice("Last 24 hours", EventPeriod.Last24Hours),
            new PeriodChoice("Last 7 days", EventPeriod.Last7Days),
        };
        Logs = new[]
        {
            new LogChoice("Application and System", new HashSet<EventLogKind> { EventLogKind.Application, EventLogKind.System }),
            new LogChoice("Application", new HashSet<EventLogKind> { EventLogKind.Application }),
            new LogChoice("System", new HashSet<EventLogKind> { EventLogKind.System }),
        };
        // Defaults are the last 24 hours over both logs; they go to the fields directly, so no
        // read starts during construction.
        _period = Periods[0];
        _logChoice = Logs[0];

        // Disabled while a read runs; LoadEventsAsync also returns at once if one is already
        // running.
        RefreshCommand = new AsyncRelayCommand(LoadEventsAsync, () => !IsLoading);
        // Only an EventRow parameter is accepted; the event asks the view to move focus to the
        // details pane.
        ShowDetailsCommand = new RelayCommand(p =>
        {
            if (p is EventRow row)
            {
                Selected = row;
                FocusDetailsRequested?.Invoke(this, EventArgs.Empty);
            }
        }, p => p is EventRow);
        // From a row the row is the parameter; from the details pane it is the selected event.
        InvestigateCommand = new AsyncRelayCommand(
            p => InvestigateAsync((p as EventRow ?? Selected)?.Entry, fromNetwork: false),
            p => (p as EventRow ?? Selected) is not null);
        // OpenUrl returning false is shown as an error message and announced.
        SearchOnlineCommand = new RelayCommand(() =>
        {
            if (Selected is { } row && !_shell.OpenUrl(new Uri(SearchUrl(row.Entry))))
            {
                Report("Your web browser couldn't be opened.", error: true);
            }
        }, () => Selected is not null);
        RefreshNetworkCommand = new AsyncRelayCommand(LoadNetworkAsync);
        // Passes no event, so the chooser opens without an event search link and with the
        // network-panel flag set.
        ScanFromNetworkCommand = new AsyncRelayCommand(() => InvestigateAsync(null, fromNetwork: true));
        // Needs at least one ticked part; the Include setters requery so the button follows the
        // ticks.
        CreateReportCommand = new RelayCommand(CreateReport, () => IncludeEvents || IncludeConnections || IncludeScanResults);
    }

    public override string Title => "Diagnostics";
    public override string Subtitle => "What Windows recorded, and what this PC is connected to. Read-only.";
    public override string Glyph => "\uEBE8";
    public override string Group => "My computer";
    public override ICommand RefreshCommand { get; }

    /// <summary>Asks the page to move the keyboard to the selected event's details.</summary>
    public event EventHandler? FocusDetailsRequested;

    /// <summary>The controller that runs a scan chosen from here; its progress shows on this page too.</summary>
    public SecurityScanController Scans { get; }

    // ── Events ───────────────────────────────────────────────────────────

    public IReadOnlyList<PeriodChoice> Periods { get; }

    /// <summary>Changing the period reads the logs again; the other filters only redraw what was read.</summary>
    public PeriodChoice Period
    {
        get => _period;
        // Null and the same period are ignored; a real change starts a new read without awaiting
        // it.
        set { if (value is not null && Set(ref _period, value)) _ = LoadEventsAsync(); }
    }

    public IReadOnlyList<LogChoice> Logs { get; }

    public LogChoice Log
    {
        get => _logChoice;
        // A different log set is a filter, so the list is redrawn from what was already read.
        set { if (value is not null && Set(ref _logChoice, value)) Rebuild(); }
    }

    /// <summary>
    /// Each severity toggle redraws only when its value actually changes.
    /// </summary>
    public bool ShowCritical { get => _showCritical; set { if (Set(ref _showCritical, value)) Rebuild(); } }
    public bool ShowErrors { get => _showErrors; set { if (Set(ref _showErrors, value)) Rebuild(); } }
    public bool ShowWarnings { get => _showWarnings; set { if (Set(ref _showWarnings, value)) Rebuild(); } }

    /// <summary>
    /// Rebuild resets it to the first page on every redraw.
    /// </summary>
    public PagedList<EventRow> Events { get; } = new(pageSize: 10);

    public EventRow? Selected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value))
            {
                // The derived detail properties are raised together, and commands requery because
                // Investigate and Search online depend on the selection.
                Raise(nameof(HasSelected), nameof(SelectedTitle), nameof(SelectedMessage), nameof(SelectedMetadata));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool HasSelected => Selected is not null;

    /// <summary>
    /// Empty string, not null, when nothing is selected.
    /// </summary>
    public string SelectedTitle => Selected is { } row
        ? $"{row.SeverityText} · {row.LogText} log · {row.Provider} · Event ID {row.EventId}"
        : "";

    /// <summary>The message exactly as Windows recorded it, or its raw event data when it has none.</summary>
    public string SelectedMessage => Selected?.Entry is not { } entry
        ? ""
        : entry.HasDescription
            ? entry.Description!.Trim()
            : WindowsEventEntry.NoDescription + (entry.EventData.Count > 0 ? " Event data: " + string.Join(" | ", entry.EventData) : "");

    public string SelectedMetadata => Selected is { } row ? Metadata(row.Entry) : "";

    public bool IsLoading
    {
        get => _isLoading;
        // RefreshCommand's CanExecute reads IsLoading, so a change requeries it.
        private set { if (Set(ref _isLoading, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public string CriticalText { get => _criticalText; private set => Set(ref _criticalText, value); }
    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value); }
    public string WarningText { get => _warningText; private set => Set(ref _warningText, value); }

    /// <summary>Why the list is empty, in words, or null while it has events.</summary>
    public string? StateText { get => _stateText; private set => Set(ref _stateText, value); }

    public string CollectedText { get => _collectedText; private set => Set(ref _collectedText, value); }

    /// <summary>Every reason the list may not be the whole story.</summary>
    public IReadOnlyList<string> Limitations { get => _limitations; private set => Set(ref _limitations, value); }

    public ICommand ShowDetailsCommand { get; }
    public AsyncRelayCommand InvestigateCommand { get; }
    public ICommand SearchOnlineCommand { get; }

    /// <summary>
    /// The event's facts, one per line: log, source, ID, level, time, record, task category, computer
    /// and process, leaving out what Windows didn't record.
    /// </summary>
    public static string Metadata(WindowsEventEntry e)
    {
        // Log, source, ID, level and time are always listed, with Not recorded for a missing time;
        // the rest appear only when present. For example, an entry with a record ID and a process
        // ID but a blank task category and computer yields seven lines joined by newlines.
        var lines = new List<string>
        {
            $"Log: {e.Log}",
            $"Source: {e.Provider}",
            $"Event ID: {e.EventId.ToString(CultureInfo.CurrentCulture)}",
            $"Level: {e.Severity}",
            "Time: " + (e.TimeCreated is { } time ? Format.DateTime(time) : "Not recorded"),
        };
        if (e.RecordId is { } record) lines.Add($"Record ID: {record.ToString(CultureInfo.CurrentCulture)}");
        if (!string.IsNullOrWhiteSpace(e.TaskCategory)) lines.Add($"Task category: {e.TaskCategory}");
        if (!string.IsNullOrWhiteSpace(e.MachineName)) lines.Add($"Computer: {e.MachineName}");
        if (e.ProcessId is { } pid) lines.Add($"Process ID: {pid.ToString(CultureInfo.CurrentCulture)}");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The IsLoading check keeps a second read from starting when a load is already running at
    /// navigation time.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        // Events are read on the first visit; after that only Refresh or a new period reads again.
        if (!_loadedOnce && !IsLoading) await LoadEventsAsync();
    }

    private async Task LoadEventsAsync()
    {
        // Guards against overlapping reads from Refresh, a period change and navigation.
        if (IsLoading) return;
        IsLoading = true;
        _status.Announce("Reading Windows events…");
        try
        {
            // The read can't be cancelled; it covers the selected period whatever the log and
            // severity filters are.
            var collection = await _events.CollectAsync(Period.Period, CancellationToken.None);
            // A log that couldn't be read this time keeps the previous read of the same period, marked
            // as such, rather than dropping to "nothing found".
            _collection = collection.MergeWithPrevious(_collection);
            // A success clears any earlier refusal, so the report no longer quotes it.
            _eventsProblem = null;
            _loadedOnce = true;
        }
        catch (ToolsLockedException)
        {
            // Only a ToolsLockedException is caught here; _collection keeps its earlier read, so
            // the list still shows it after Rebuild.
            _eventsProblem = "Diagnostics needs an active trial or subscription.";
            Report(_eventsProblem, error: true);
        }
        finally
        {
            // Cleared in finally so the Refresh button comes back after a refusal too.
            IsLoading = false;
        }

        // Runs after a success and after a refusal alike, so the page matches whatever _collection
        // now holds.
        Rebuild();
    }

    /// <summary>Redraws the list, counts and notes from what was read, under the current filters.</summary>
    private void Rebuild()
    {
        // Nothing read yet: the list empties and the selection clears, while the counts, notes and
        // state text are left as they were.
        if (_collection is null)
        {
            _view = null;
            Events.Reset(Array.Empty<EventRow>(), firstPage: true);
            Selected = null;
            return;
        }

        // The view is stored for the report, so the report covers the same events the list shows.
        var view = EventViewBuilder.Build(_collection, CurrentFilter());
        _view = view;
        // New row wrappers are made on every redraw, which is why the selection is matched by
        // Entry rather than by row.
        var rows = view.Rows.Select(e => new EventRow(e)).ToList();
        Events.Reset(rows, firstPage: true);
        // The selection survives a redraw only while its event is still listed.
        Selected = rows.FirstOrDefault(r => Selected is { } s && r.Entry == s.Entry);

        // Each count is worded by the view itself.
        CriticalText = view.CountText(view.CriticalCount);
        ErrorText = view.CountText(view.ErrorCount);
        WarningText = view.CountText(view.WarningCount);
        Limitations = view.Limitations;
        // The age is worked out against the time of this redraw, and the line is empty when the
        // view has no read time.
        CollectedText = view.CollectedAt is { } at ? "Read " + Format.Relative(at, DateTimeOffset.Now) + "." : "";
        // Any other state leaves StateText null.
        StateText = view.State switch
        {
            EventViewState.NoMatchingEvents => "Windows recorded no matching errors or warnings in this period.",
            EventViewState.NoMatchingEventsInReadableLogs => "Nothing matched in the logs PC Care could read. See the notes above.",
            EventViewState.Unavailable => "Windows' event logs couldn't be read, so there's nothing to show.",
            _ => null,
        };
        // Announced on every redraw, so a filter change is spoken too; a view with no total
        // announces that counts are unavailable.
        _status.Announce(view.Total is { } total ? Format.Count(total, "event") + " found." : "Event counts are unavailable.");
    }

    /// <summary>The chosen logs and levels; the list, the counts and the report all follow it.</summary>
    private EventFilter CurrentFilter()
    {
        // An unticked level is left out of the set.
        var severities = new HashSet<EventSeverity>();
        if (ShowCritical) severities.Add(EventSeverity.Critical);
        if (ShowErrors) severities.Add(EventSeverity.Error);
        if (ShowWarnings) severities.Add(EventSeverity.Warning);
        return new EventFilter(Log.Logs, severities);
    }

    /// <summary>
    /// Provider and ID are escaped as one search phrase: provider Service Control Manager with ID
    /// 7000 gives terms=Service%20Control%20Manager%20event%20ID%207000.
    /// </summary>
    private static string SearchUrl(WindowsEventEntry entry) =>
        "https://learn.microsoft.com/search/?terms=" + Uri.EscapeDataString($"{entry.Provider} event ID {entry.EventId}");

    // ── Network ──────────────────────────────────────────────────────────

    public IReadOnlyList<ConnectionRow> Connections { get => _connections; private set => Set(ref _connections, value); }
    public IReadOnlyList<ListeningRow> Listening { get => _listening; private set => Set(ref _listening, value); }
    public string NetworkText { get => _networkText; private set => Set(ref _networkText, value); }

    /// <summary>Shows the progress bar; the command itself is already disabled while it runs.</summary>
    public bool IsNetworkLoading { get => _isNetworkLoading; private set => Set(ref _isNetworkLoading, value); }

    public AsyncRelayCommand RefreshNetworkCommand { get; }
    public AsyncRelayCommand ScanFromNetworkCommand { get; }

    private async Task LoadNetworkAsync()
    {
        // Shows progress until the finally block clears it, whether the read succeeded or was
        // refused.
        IsNetworkLoading = true;
        try
        {
            // A new snapshot replaces the old one even when Windows returned no tables, and its
            // rows become the lists as they are.
            var snapshot = await _network.CollectAsync();
            _snapshot = snapshot;
            Connections = snapshot.Connections;
            Listening = snapshot.Listening;
            // The problem is kept even with a snapshot, so the report can say the tables were
            // missing.
            _networkProblem = snapshot.Succeeded ? null : "Windows didn't return its connection tables.";
            NetworkText = _networkProblem
                ?? $"{Format.Count(snapshot.EstablishedCount, "connection")} established, {Format.Count(snapshot.Listening.Count, "program")} waiting for connections. Read {Format.Relative(snapshot.CollectedAt, DateTimeOffset.Now)}. A connection isn't a sign of malware.";
            // Snapshot problems are appended after either the summary or the failure text.
            if (snapshot.Problems.Count > 0) NetworkText += " " + string.Join(" ", snapshot.Problems);
            _status.Announce(NetworkText);
        }
        catch (ToolsLockedException)
        {
            // A refusal keeps the previous snapshot and rows but replaces the text; unlike an
            // event refusal, it isn't announced.
            _networkProblem = "Diagnostics needs an active trial or subscription.";
            NetworkText = _networkProblem;
        }
        finally
        {
            IsNetworkLoading = false;
        }
    }

    // ── Scans chosen from here ─────────────────────────────────────────────

    /// <summary>
    /// Opens the scan chooser for an event (or for the connection list) with Defender's and MRT's state
    /// as they are now, then runs what the person picked.
    /// </summary>
    private async Task InvestigateAsync(WindowsEventEntry? entry, bool fromNetwork)
    {
        // A status read that fails is turned into an Unavailable status, so the chooser still
        // opens with a reason.
        DefenderStatus defender;
        try
        {
            defender = await _defender.GetStatusAsync();
        }
        catch (Exception ex) when (ex is ManagementException or InvalidOperationException or TimeoutException)
        {
            _log.Warn("Security status couldn't be read for the scan chooser: " + ex.Message);
            defender = DefenderStatus.Unavailable("Microsoft Defender's status couldn't be read.");
        }

        // The MRT check runs on a thread-pool thread so the page stays responsive.
        var mrt = await Task.Run(_mrt.GetInfo);
        var mrtAvailable = mrt.Availability == MrtAvailability.Available;
        // Called before CanStart and OtherOperationText are read for BusyReason below.
        Scans.RefreshOtherOperation();
        // MrtStatus adds the version when known and otherwise uses the service's problem text or a
        // default.
        var context = new ScanChooserContext(
            entry,
            Guidance: null,
            SearchUrl: entry is null ? null : SearchUrl(entry),
            FromNetworkPanel: fromNetwork,
            DefenderCanScan: defender.CanScan,
            DefenderStatus: DefenderStatusText.Operating(defender),
            MrtAvailable: mrtAvailable,
            MrtStatus: mrtAvailable
                ? "Microsoft's Malicious Software Removal Tool is installed" + (mrt.Version is { } v ? $" (version {v})." : ".")
                : mrt.Problem ?? "Microsoft's Malicious Software Removal Tool isn't installed on this PC.",
            BusyReason: Scans.CanStart ? null : Scans.OtherOperationText ?? "A Microsoft security tool is already running.");

        // Links opened from inside the chooser report a browser failure on this page.
        var chooser = new ScanChooserDialog(context, url =>
        {
            if (!_shell.OpenUrl(new Uri(url))) Report("Your web browser couldn't be opened.", error: true);
        });
        // Modal: Choice is read only after the dialog closes.
        chooser.ShowDialog();

        // Any choice not listed here runs nothing.
        switch (chooser.Choice)
        {
            case ScanChoice.QuickScan:
                await Scans.ScanAsync(DefenderScanKind.Quick);
                break;
            case ScanChoice.FullScan:
                await Scans.ScanAsync(DefenderScanKind.Full);
                break;
            case ScanChoice.FolderScan:
                await Scans.ScanAsync(DefenderScanKind.Folder);
                break;
            case ScanChoice.Mrt:
                await Scans.OpenMrtAsync();
                break;
        }
    }

    // ── Report ───────────────────────────────────────────────────────────

    public bool IncludeEvents { get => _includeEvents; set { if (Set(ref _includeEvents, value)) CommandManager.InvalidateRequerySuggested(); } }
    public bool IncludeConnections { get => _includeConnections; set { if (Set(ref _includeConnections, value)) CommandManager.InvalidateRequerySuggested(); } }
    public bool IncludeScanResults { get => _includeScanResults; set { if (Set(ref _includeScanResults, value)) CommandManager.InvalidateRequerySuggested(); } }

    public string RedactionWarning => DiagnosticsReportBuilder.RedactionWarning;

    public ICommand CreateReportCommand { get; }

    /// <summary>
    /// Previews the report built from what this page already read, and saves it where the person
    /// chooses. Names, paths and addresses are replaced unless the person ticks to keep them.
    /// </summary>
    private void CreateReport()
    {
        // With no profile the account fields are null, leaving only this PC's own details for the
        // redactor.
        var profile = _account.Profile;
        var redactor = new Redactor(RedactionContext.ForThisPc() with
        {
            AccountName = profile?.Name,
            AccountEmail = profile?.Email,
            AccountPhone = profile?.Phone,
        });
        // Each part carries a missing-reason only where needed: events get one only without a
        // view, while network passes _networkProblem even alongside a snapshot. The version uses
        // its first three parts.
        var input = new ReportInput(
            _product.ProductName,
            _updates.CurrentVersion.ToString(3),
            DateTimeOffset.Now,
            CurrentFilter(),
            _view,
            _view is null ? _eventsProblem ?? "Windows events weren't read in this session." : null,
            _snapshot,
            _snapshot is null ? _networkProblem ?? "Network connections weren't read in this session." : _networkProblem,
            Scans.ReportLines());

        // The builder runs with the keep tick: ticked means RedactionOptions.None, unticked means
        // All. The file name's HHmm leaves out the colon, which Windows file names can't contain.
        var preview = new ReportPreviewDialog(
            "Diagnostics report",
            keep => DiagnosticsReportBuilder.Build(input,
                new ReportSelection(IncludeEvents, IncludeConnections, IncludeScanResults, keep ? RedactionOptions.None : RedactionOptions.All),
                redactor),
            "Keep user names, folder paths, computer names and IP addresses",
            $"PC Care diagnostics {DateTime.Now:yyyy-MM-dd HHmm}.txt",
            _dialogs,
            _log);
        preview.ShowDialog();
        // SavedPath stays null when nothing was saved, and then no message appears.
        if (preview.SavedPath is { } saved) Report("Saved to " + saved + ". It hasn't been sent anywhere.", error: false);
    }

    public string? Message { get => _message; private set => Set(ref _message, value); }
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }

    /// <summary>
    /// The message stays on the page and is also announced.
    /// </summary>
    private void Report(string message, bool error)
    {
        Message = message;
        MessageIsError = error;
        _status.Announce(message);
    }
}
