using System.Collections.ObjectModel;
using System.Globalization;
using System.Management;
using System.Windows;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.App.Views;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Security.Defender;
using Miravex.PcCare.Security.Mrt;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// The Security page: shows Microsoft Defender's own reported status and history, and lets the
/// user start its quick, full or custom-folder scans, or update its detection definitions.
/// The scans and the definition update run through <see cref="SecurityScanController"/>.
///
/// A second, additional check is also available: Microsoft's Malicious Software Removal Tool,
/// a different program from Defender (it checks for specific, widespread malware; it doesn't
/// replace antivirus). PC Care reports whether it's installed and opens its window; it never
/// bundles or installs it. MRT's own log tells us what it did and found on its last run.
/// </summary>
public sealed class SecurityToolsViewModel : PageViewModel
{
    /// <summary>The one line about which program this page uses.</summary>
    public const string ProviderLine = "Scan provider: MS Defender Antivirus.";

    /// <summary>The one line about the additional check.</summary>
    public const string AdditionalCheckLine = "Additional check: MS Malicious Software Removal Tool.";

    /// <summary>The one line about removal.</summary>
    public const string RemediationNote =
        "Defender may quarantine or remove what it finds, as set in Windows Security. "
        + "PC Care removes nothing itself.";

    private readonly DefenderService _defender;
    private readonly MrtService _mrt;
    private readonly IShellService _shell;
    private readonly IAppLog _log;
    private bool _isLoading;
    /// <summary>True once the page has been loaded, so navigating back to the page doesn't
    /// re-fetch. The explicit Refresh button always checks again.</summary>
    private bool _loadedOnce;

    // Defender's status, as shown on the page.
    private string _operatingText = "Checking…";
    private string _realTimeText = "Checking…";
    private string _definitionsText = "Checking…";
    private string _lastQuickScanText = "Checking…";
    private string _lastFullScanText = "Checking…";
    private string? _statusProblem;
    private bool _canScan;
    private string? _historyText;

    // The additional MRT check.
    private string _mrtStatusText = "Checking…";
    private string? _mrtNote;
    private bool _mrtAvailable;
    private bool _mrtShowDownload;
    private bool _mrtHasLastRun;
    private string? _mrtHeadline;
    private string? _mrtDetail;
    private string? _mrtRunLabel;
    private string? _mrtReturnCodeText;

    public SecurityToolsViewModel(
        SecurityScanController scans,
        DefenderService defender,
        MrtService mrt,
        IShellService shell,
        IAppLog log)
    {
        Scans = scans;
        _defender = defender;
        _mrt = mrt;
        _shell = shell;
        _log = log;

        QuickScanCommand = new AsyncRelayCommand(
            () => Scans.ScanAsync(DefenderScanKind.Quick),
            CanStartDefender);
        FullScanCommand = new AsyncRelayCommand(
            () => Scans.ScanAsync(DefenderScanKind.Full),
            CanStartDefender);
        FolderScanCommand = new AsyncRelayCommand(
            () => Scans.ScanAsync(DefenderScanKind.Folder),
            CanStartDefender);
        UpdateDefinitionsCommand = new AsyncRelayCommand(() => Scans.UpdateAsync(), CanStartDefender);
        OpenWindowsSecurityCommand = new RelayCommand(Scans.OpenWindowsSecurity);
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsLoading);
        // Unlike the Defender commands, this doesn't need CanScan: MRT is a separate program, so
        // only its presence and the controller being free matter.
        OpenMrtCommand = new AsyncRelayCommand(Scans.OpenMrtAsync, () => MrtAvailable && Scans.CanStart);
        ViewLastMrtRunCommand = new RelayCommand(ViewLastMrtRun, () => MrtHasLastRun);
        OpenMrtDownloadPageCommand = new RelayCommand(() =>
            _shell.OpenUrl(new Uri("https://support.microsoft.com/topic/remove-specific-prevalent-malware-with-windows-malicious-software-removal-tool-kb890830-ba51b71f-39cd-cdec-73eb-61979b0661e0")), null);
        ViewResultsCommand = new RelayCommand(ViewResults, null);

        // After a scan, a definition update or an MRT check finishes, re-read Defender's
        // status and history and the MRT check's state.
        Scans.OperationFinished += async (_, _) => { await RefreshStatusAsync(); await RefreshMrtAsync(); };
    }

    public override string Title => "Security";
    public override string Subtitle => "Scan with Microsoft's built-in tools and see what they report.";
    public override string Glyph => "\uEA18";
    public override string Group => "My computer";

    /// <summary>The controller that owns the scan/update state.</summary>
    public SecurityScanController Scans { get; }

    public ICommand QuickScanCommand { get; }
    public ICommand FullScanCommand { get; }
    public ICommand FolderScanCommand { get; }
    public ICommand UpdateDefinitionsCommand { get; }
    public ICommand OpenWindowsSecurityCommand { get; }
    public override ICommand RefreshCommand { get; }

    /// <summary>Opens Microsoft's own MRT window.</summary>
    public ICommand OpenMrtCommand { get; }
    /// <summary>Shows MRT's own account of its last run, read from its own log - read-only.</summary>
    public ICommand ViewLastMrtRunCommand { get; }
    /// <summary>Opens Microsoft's public MRT download page in the normal web browser.</summary>
    public ICommand OpenMrtDownloadPageCommand { get; }
    /// <summary>Opens the results window.</summary>
    public ICommand ViewResultsCommand { get; }

    private void ViewResults()
    {
        // Show MRT's log-backed last-run account too when there is one, so the results
        // window carries it.
        if (MrtHasLastRun)
        {
            ViewLastMrtRun();
        }

        new ResultsDialog(this).ShowDialog();
    }

    /// <summary>What Defender is doing right now.</summary>
    public string OperatingText { get => _operatingText; private set => Set(ref _operatingText, value); }

    /// <summary>The same, for real-time protection alone.</summary>
    public string RealTimeText { get => _realTimeText; private set => Set(ref _realTimeText, value); }

    /// <summary>Whether the virus and spyware definitions are up to date.</summary>
    public string DefinitionsText { get => _definitionsText; private set => Set(ref _definitionsText, value); }

    /// <summary>When the last quick scan finished.</summary>
    public string LastQuickScanText { get => _lastQuickScanText; private set => Set(ref _lastQuickScanText, value); }

    /// <summary>When the last full scan finished.</summary>
    public string LastFullScanText { get => _lastFullScanText; private set => Set(ref _lastFullScanText, value); }

    /// <summary>Set while Defender's status can't be checked.</summary>
    public string? StatusProblem { get => _statusProblem; private set => Set(ref _statusProblem, value); }

    /// <summary>True only while Defender both answered and reports it can scan now.</summary>
    public bool CanScan
    {
        get => _canScan;
        private set
        {
            if (Set(ref _canScan, value))
            {
                // The commands' CanExecute reads this value, so WPF is asked to re-query them
                // whenever it changes.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>The status line for Defender's own detection history.</summary>
    public string? HistoryText { get => _historyText; private set => Set(ref _historyText, value); }

    /// <summary>True while a check of Defender's status is in progress.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (Set(ref _isLoading, value))
            {
                // RefreshCommand's CanExecute depends on IsLoading, so it enables and disables
                // with each load.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>Where things stand for the additional MRT check, said in words.</summary>
    public string MrtStatusText { get => _mrtStatusText; private set => Set(ref _mrtStatusText, value); }

    /// <summary>A note under the MRT check - what Microsoft says about updates, or why the check couldn't read MRT's details - or null when there's nothing to add.</summary>
    public string? MrtNote { get => _mrtNote; private set { if (Set(ref _mrtNote, value)) { Raise(nameof(MrtInfo)); } } }

    /// <summary>What the page's checks do and don't do, followed by the MRT note when there is one.</summary>
    public string MrtInfo => "Full scan checks every file and can take an hour or more. "
        + "Scan a folder checks one folder you choose. "
        + "Update definitions asks Microsoft Defender to get its latest detection updates. "
        + "The additional malware check (Microsoft's Malicious Software Removal Tool) opens "
        + "in its own window, where you choose the type of scan and see its result. It "
        + "checks for specific, widespread malware and doesn't replace your antivirus. "
        + "PC Care waits until you close it and never tells it to remove anything."
        + (string.IsNullOrWhiteSpace(MrtNote) ? "" : " " + MrtNote);

    /// <summary>True when the Download command should be offered: not installed, or an installed file that is likely outdated.</summary>
    public bool MrtShowDownload { get => _mrtShowDownload; private set => Set(ref _mrtShowDownload, value); }

    /// <summary>MRT's own account of its last run - a headline, or null before one has been shown.</summary>
    public string? MrtHeadline { get => _mrtHeadline; private set { if (Set(ref _mrtHeadline, value)) { Raise(nameof(HasMrtResult)); } } }
    /// <summary><see cref="MrtHeadline"/> is non-null.</summary>
    public bool HasMrtResult => MrtHeadline is not null;
    /// <summary>Extra text in the same panel - what the log itself said, or why it couldn't be read.</summary>
    public string? MrtDetail { get => _mrtDetail; private set => Set(ref _mrtDetail, value); }
    /// <summary>Which run the account is about: <see cref="MrtRunView.Label"/>. Null when there's no account to label.</summary>
    public string? MrtRunLabel { get => _mrtRunLabel; private set => Set(ref _mrtRunLabel, value); }
    /// <summary>MRT's version, run mode and described return code, or null when none is known.</summary>
    public string? MrtReturnCodeText { get => _mrtReturnCodeText; private set => Set(ref _mrtReturnCodeText, value); }

    /// <summary>True only once MRT is on the PC.</summary>
    public bool MrtAvailable { get => _mrtAvailable; private set { if (Set(ref _mrtAvailable, value)) { CommandManager.InvalidateRequerySuggested(); } } }

    /// <summary>True when MRT's log holds a readable account of a run, for "View last MRT run".</summary>
    public bool MrtHasLastRun { get => _mrtHasLastRun; private set { if (Set(ref _mrtHasLastRun, value)) { CommandManager.InvalidateRequerySuggested(); } } }

    /// <summary>Called by the shell when the user comes to this page. Loads on the first visit only.</summary>
    public override async Task OnNavigatedToAsync()
    {
        // Another page's operation may have finished since this one was last seen, so
        // navigating onto this page re-checks it.
        Scans.RefreshOtherOperation();

        // The IsLoading check stops a second load starting while one from Refresh or an earlier
        // visit is still running.
        if (!_loadedOnce && !IsLoading)
        {
            await LoadAsync();
        }
    }

    /// <summary>Checks Defender's status and the additional MRT check.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            await RefreshStatusAsync();
            await RefreshMrtAsync();
            // Re-checked after the status reads, which can take a while, so an operation started
            // elsewhere in the meantime is reflected before the page is marked loaded.
            Scans.RefreshOtherOperation();
            // Set only after every read returned; if one throws, the next visit to the page tries
            // again.
            _loadedOnce = true;
        }
        finally
        {
            // Cleared in finally so Refresh is re-enabled even when a read throws.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Scans.CanStart guards against overlapping operations; CanScan guards against Defender being
    /// unavailable. Both must hold.
    /// </summary>
    private bool CanStartDefender() => Scans.CanStart && CanScan;

    /// <summary>Defender's detections, newest first, with their displayed severity.</summary>
    public ObservableCollection<HistoricalDetection> HistoricalDetections { get; } = new();

    /// <summary>MRT's own log lines for the run shown, or empty when there is none.</summary>
    public ObservableCollection<string> MrtSummaryLines { get; } = new();

    /// <summary>Reads Defender's status and detection history and shows them.</summary>
    private async Task RefreshStatusAsync()
    {
        DefenderStatus status;
        DetectionHistory history;
        try
        {
            status = await _defender.GetStatusAsync();
            history = await _defender.GetDetectionHistoryAsync();
        }
        catch (Exception ex) when (ex is ManagementException or InvalidOperationException or TimeoutException)
        {
            // Show an unavailable status and an unreadable history rather than false counts.
            _log.Warn("Security status couldn't be read: " + ex.Message);
            // The fallback status carries a Problem and reports it can't scan, so CanScan drops to
            // false and the Defender commands disable until a later read succeeds.
            status = DefenderStatus.Unavailable("Microsoft Defender's status couldn't be read.");
            // False as the first argument marks the history unreadable, so the page shows the
            // message instead of an empty list that would read as "no detections".
            history = new DetectionHistory(false, Array.Empty<DefenderDetection>(),
                "Microsoft Defender's detection history couldn't be read.");
        }

        OperatingText = DefenderStatusText.Operating(status);
        RealTimeText = DefenderStatusText.RealTime(status);
        DefinitionsText = DefenderStatusText.Definitions(status);
        LastQuickScanText = DefenderStatusText.ScanTime(status.LastQuickScanEnd);
        LastFullScanText = DefenderStatusText.ScanTime(status.LastFullScanEnd);
        StatusProblem = status.Problem;
        // Setting CanScan re-queries the commands, so the scan and update buttons follow
        // Defender's answer.
        CanScan = status.CanScan;

        HistoryText = DefenderStatusText.History(history);
        // Cleared before refilling so a refresh replaces the list instead of appending duplicates.
        HistoricalDetections.Clear();
        // Sorted newest first by the first-detection time, falling back to the last status change,
        // so the list matches the time shown on each row.
        foreach (var d in history.Detections.OrderByDescending(
                     d => d.InitialDetectionTime ?? d.LastStatusChangeTime))
        {
            // A detection with neither time still sorts (null sorts first in ascending, so last
            // here) and shows "Date not reported" rather than a made-up date.
            var when = d.InitialDetectionTime ?? d.LastStatusChangeTime;
            var summaryName = string.IsNullOrWhiteSpace(d.ThreatName) ? "Name not reported" : d.ThreatName!;
            var severity = DefenderDetectionRules.Describe(
                DefenderDetectionRules.Classify(d.ThreatStatusId, d.ThreatIsActive));
            // Times are shown in local time in the user's culture, e.g. "3 Mar 2025, 2:05 PM".
            var detectedAt = when is { } t ? t.ToLocalTime().ToString("d MMM yyyy, h:mm tt", CultureInfo.CurrentCulture) : "Date not reported";
            HistoricalDetections.Add(new HistoricalDetection(summaryName, severity, detectedAt, DefenderDetectionRules.DescribeSource(d.DetectionSourceTypeId)));
        }
    }

    /// <summary>Checks the additional MRT check's availability and whether MRT's own log already holds a readable account of a previous run. It reads only.</summary>
    private async Task RefreshMrtAsync()
    {
        // Both MRT reads run on the thread pool so file and log access doesn't block the UI
        // thread; the property sets after each await run back on the UI context.
        var info = await Task.Run(_mrt.GetInfo);
        MrtAvailable = info.Availability == MrtAvailability.Available;
        // The download link stays offered for an installed copy that looks outdated, not only when
        // MRT is missing.
        MrtShowDownload = info.Availability == MrtAvailability.NotInstalled || info.IsLikelyOutdated(DateTimeOffset.Now);
        MrtStatusText = info.Availability switch
        {
            MrtAvailability.Available => $"Installed: version {info.Version ?? "unknown"}" +
                (info.FileDate is { } d ? $" (file dated {d.LocalDateTime.ToString("d MMMM yyyy", CultureInfo.CurrentCulture)})" : "") + ".",
            MrtAvailability.NotInstalled => "Not installed on this PC.",
            _ => "Found, but not started.",
        };
        MrtNote = info.Availability switch
        {
            MrtAvailability.Available when info.IsLikelyOutdated(DateTimeOffset.Now) =>
                "Microsoft publishes a new version of MRT most months, usually through Windows Update, so a newer version is probably available. PC Care doesn't check which version is the latest.",
            MrtAvailability.Available =>
                "Microsoft publishes a new version of MRT most months, usually through Windows Update. PC Care doesn't check which version is the latest.",
            MrtAvailability.NotInstalled =>
                "You can get it from Microsoft's official page. PC Care doesn't download or include it.",
            _ => info.Problem,
        };

        // Only whether a readable run exists is kept here; the account itself is read again when
        // the user asks to see it, so this refresh never fills the results panel.
        var (_, run) = await Task.Run(_mrt.GetLastRun);
        MrtHasLastRun = run is not null;
    }

    /// <summary>Shows MRT's own account of its last run, read from its own log. When the log holds no readable account, shows the reason the log reader gave.</summary>
    private void ViewLastMrtRun()
    {
        var (result, view) = _mrt.GetLastRun();
        MrtSummaryLines.Clear();
        // Reset before the early return so a code from an earlier run never stays next to "No MRT
        // result to show."
        MrtReturnCodeText = null;
        if (view is null)
        {
            MrtHeadline = "No MRT result to show.";
            MrtDetail = result.Problem;
            MrtRunLabel = null;
            return;
        }

        var run = view.Run;
        MrtHeadline = view.IsFromLastPcCareLaunch ? "Last MRT run started from PC Care" : "Previous MRT run";
        // An incomplete record can't say what MRT found, so its return code is left out below as
        // well.
        MrtDetail = run.IsComplete
            ? "This is what MRT recorded in its log. MRT checks only for specific, widespread malware; it isn't a full antivirus scan."
            : "MRT's record of this run is incomplete, so PC Care can't tell what it found.";
        MrtRunLabel = view.Label;
        foreach (var line in run.SummaryLines)
        {
            MrtSummaryLines.Add(line);
        }

        var parts = new List<string>();
        if (run.ToolVersion is { } version)
        {
            parts.Add("MRT version " + version);
        }

        if (run.RunMode is { } mode)
        {
            parts.Add("run mode: " + mode);
        }

        // The return code is added only for a complete run with a known description; an unknown
        // code leaves just the version and mode.
        if (run.IsComplete && MrtReturnCodes.Describe(run.ReturnCode) is { } returnCodeMeaning)
        {
            parts.Add($"return code {run.ReturnCode} (Microsoft's description: \"{returnCodeMeaning}\")");
        }

        // With nothing known the line is null rather than an empty sentence. Example: version 5.1
        // and mode "Quick" give "MRT version 5.1; run mode: Quick."
        MrtReturnCodeText = parts.Count == 0 ? null : string.Join("; ", parts) + ".";
    }
}
