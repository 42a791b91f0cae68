using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Threading;
using Miravex.PcCare.App.Mvvm;

using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Security.Defender;
using Miravex.PcCare.Security.Mrt;
using Miravex.PcCare.Security.Operations;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// Runs Microsoft Defender Antivirus scans and MRT for the Security view: a
/// quick scan, a full scan, a folder scan, a definition update, a retry with
/// administrator approval, and an on-demand MRT run.
/// </summary>
/// <remarks>
/// PC Care asks Microsoft Defender Antivirus to scan and shows what it reports
/// back. Defender acts under its own settings.
///
/// Only one Microsoft-tool operation — a scan, a definition update, or MRT — runs
/// at a time. While another window runs one, this one says what is running
/// instead of starting another, and a run still going when PC Care closed is
/// picked up again after a restart.
/// </remarks>
public sealed partial class SecurityScanController : ObservableObject
{
    /// <summary>Shown under the scan choices so it is clear what each one checks.</summary>
    public const string ScanNote =
        "A quick scan checks the places where harmful software usually hides and normally takes a " +
        "few minutes. A full scan checks every file and can take an hour or more, and your PC may " +
        "be slower while it runs. Microsoft Defender may quarantine or remove anything it finds, " +
        "following its own settings.";

    /// <summary>Shown while a scan runs, since Defender does not report progress.</summary>
    public const string ProgressNote =
        "Microsoft Defender doesn't report how far along a scan is, so PC Care only shows that it's " +
        "still running. PC Care can't reliably stop a scan: to stop it, use Windows Security. " +
        "Leaving this page doesn't stop it.";

    /// <summary>Shown next to the MRT choice: what a run does and does not check.</summary>
    public const string MrtNote =
        "Microsoft's Malicious Software Removal Tool (MRT) checks for specific prevalent malware. It " +
        "doesn't replace an antivirus and doesn't provide continuous protection. Windows asks for " +
        "administrator approval, and MRT shows its own result in its window.";

    private readonly DefenderService _defender;
    private readonly MrtService _mrt;
    private readonly SecurityOperationGate _gate;
    private readonly IDialogService _dialogs;
    private readonly IShellService _shell;
    private readonly StatusAnnouncer _status;
    private readonly IAppLog _log;
    private readonly DispatcherTimer _clock;

    // When the current run started, for the elapsed-time note.
    private DateTimeOffset? _startedAt;

    /// <summary>
    /// The last request that actually started a scan, so the retry with
    /// approval runs the same scan again.
    /// </summary>
    private (DefenderScanKind Kind, string? Folder)? _lastScanRequest;

    /// <summary>
    /// Whether the last request was a definition update rather than a scan, so
    /// the retry repeats that instead.
    /// </summary>
    private bool _lastRequestWasUpdate;

    private ScanOperationState _state;
    private string? _currentOperation;
    private string? _elapsedText;
    private string? _sourceText;
    private string? _outcomeHeadline;
    private string? _outcomeDetail;
    private string? _outcomeNote;
    private string? _earlierDetectionsText;
    private OutcomeTone _outcomeTone;
    private bool _suggestsWindowsSecurity;
    private bool _canRetryWithApproval;
    private string? _mrtRunLabel;
    private string? _mrtReturnCodeText;
    private string? _otherOperationText;
    private string? _lastOperationText;
    private DateTimeOffset? _finishedAt;

    /// <summary>What Microsoft Defender reported during the last scan.</summary>
    public ObservableCollection<FindingRow> Findings { get; } = new();

    /// <summary>The summary lines MRT recorded for the last run.</summary>
    public ObservableCollection<string> MrtSummaryLines { get; } = new();

    public SecurityScanController(
        DefenderService defender,
        MrtService mrt,
        SecurityOperationGate gate,
        IDialogService dialogs,
        IShellService shell,
        StatusAnnouncer status,
        IAppLog log)
    {
        _defender = defender;
        _mrt = mrt;
        _gate = gate;
        _dialogs = dialogs;
        _shell = shell;
        _status = status;
        _log = log;

        // Ticks only to refresh the small elapsed-time note; it has no other
        // effect on what is running.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => UpdateElapsed();

        // The retry needs both a retryable result and a free gate, so it stays disabled while this
        // or another window is busy.
        RetryWithApprovalCommand = new AsyncRelayCommand(
            RetryWithApprovalAsync,
            () => CanRetryWithApproval && CanStart);

        OpenWindowsSecurityCommand = new RelayCommand(OpenWindowsSecurity);

        // Another window may start or finish a scan, an update, or MRT while
        // this one is open. Re-evaluated whenever the gate changes so the page
        // shows what it cannot do, instead of offering a wait that never
        // resolves.
        _gate.Changed += (_, _) => OnUi(RefreshOtherOperation);

        // PC Care can shut down while a Microsoft tool keeps running. The next
        // start shows the last recorded result rather than losing it.
        if (gate.State.LastOperation is { } last)
        {
            // The same text is rebuilt in ResumeAfterRestart, which can run after the constructor
            // and replace the gate's last record.
            LastOperationText =
                $"Last result from a Microsoft tool started in PC Care ({DefenderStatusText.When(last.StartedAt)}): " +
                $"{last.Headline} {last.Detail}";
        }
    }

    /// <summary>
    /// Raised once a run finishes.
    /// </summary>
    public event EventHandler? OperationFinished;

    /// <summary>
    /// Runs the same request again with administrator approval, which may make
    /// Windows ask for it.
    /// </summary>
    public ICommand RetryWithApprovalCommand { get; }

    /// <summary>Opens Windows Security.</summary>
    public ICommand OpenWindowsSecurityCommand { get; }

    public ScanOperationState State
    {
        get => _state;
        private set
        {
            if (Set(ref _state, value, nameof(State)))
            {
                // These three are computed from State, so they are raised here rather than by
                // their own setters.
                Raise(nameof(StateText), nameof(IsBusy), nameof(IsVisible));
                // Commands read CanStart and IsBusy, which depend on State, so WPF is told to
                // re-query them.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string StateText => State switch
    {
        ScanOperationState.Starting => "Starting",
        ScanOperationState.Running => "Running",
        ScanOperationState.Completed => "Completed",
        ScanOperationState.Failed => "Failed",
        ScanOperationState.OutcomeUnavailable => "Outcome unavailable",
        ScanOperationState.Cancelled => "Cancelled",
        _ => "",
    };

    public bool IsBusy => State is ScanOperationState.Starting or ScanOperationState.Running;

    public bool IsVisible => State != ScanOperationState.Idle;

    /// <summary>
    /// Both conditions are needed: IsBusy covers a run in this window, OtherOperationText one held
    /// by another window.
    /// </summary>
    public bool CanStart => !IsBusy && OtherOperationText is null;

    public string? CurrentOperation
    {
        get => _currentOperation;
        private set => Set(ref _currentOperation, value, nameof(CurrentOperation));
    }

    public string? ElapsedText
    {
        get => _elapsedText;
        private set => Set(ref _elapsedText, value, nameof(ElapsedText));
    }

    public string? SourceText
    {
        get => _sourceText;
        private set => Set(ref _sourceText, value, nameof(SourceText));
    }

    public string? OutcomeHeadline
    {
        get => _outcomeHeadline;
        private set
        {
            if (Set(ref _outcomeHeadline, value, nameof(OutcomeHeadline)))
            {
                Raise(nameof(HasOutcome));
            }
        }
    }

    public bool HasOutcome => OutcomeHeadline is not null;

    public string? OutcomeDetail
    {
        get => _outcomeDetail;
        private set => Set(ref _outcomeDetail, value, nameof(OutcomeDetail));
    }

    public string? OutcomeNote
    {
        get => _outcomeNote;
        private set => Set(ref _outcomeNote, value, nameof(OutcomeNote));
    }

    public string? EarlierDetectionsText
    {
        get => _earlierDetectionsText;
        private set => Set(ref _earlierDetectionsText, value, nameof(EarlierDetectionsText));
    }

    public OutcomeTone OutcomeTone
    {
        get => _outcomeTone;
        private set => Set(ref _outcomeTone, value, nameof(OutcomeTone));
    }

    public bool OutcomeSuggestsWindowsSecurity
    {
        get => _suggestsWindowsSecurity;
        private set => Set(ref _suggestsWindowsSecurity, value, nameof(OutcomeSuggestsWindowsSecurity));
    }

    public string? MrtRunLabel
    {
        get => _mrtRunLabel;
        private set => Set(ref _mrtRunLabel, value, nameof(MrtRunLabel));
    }

    public string? MrtReturnCodeText
    {
        get => _mrtReturnCodeText;
        private set => Set(ref _mrtReturnCodeText, value, nameof(MrtReturnCodeText));
    }

    public DateTimeOffset? FinishedAt
    {
        get => _finishedAt;
        private set => Set(ref _finishedAt, value, nameof(FinishedAt));
    }

    public bool CanRetryWithApproval
    {
        get => _canRetryWithApproval;
        private set
        {
            if (Set(ref _canRetryWithApproval, value, nameof(CanRetryWithApproval)))
            {
                // The retry command's CanExecute reads this value, so a change must prompt WPF to
                // re-query it.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// What another window is running, or null when nothing else is running.
    /// </summary>
    public string? OtherOperationText
    {
        get => _otherOperationText;
        private set
        {
            if (Set(ref _otherOperationText, value, nameof(OtherOperationText)))
            {
                // CanStart reads this value, so the commands are re-queried when another window
                // starts or finishes.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string? LastOperationText
    {
        get => _lastOperationText;
        private set => Set(ref _lastOperationText, value, nameof(LastOperationText));
    }

    /// <summary>
    /// Re-reads whether another window is running a Microsoft tool.
    /// </summary>
    public void RefreshOtherOperation()
    {
        // While this window holds the gate, the gate's current kind is this window's own run, so
        // it is not reported as another window's.
        if (IsBusy)
        {
            OtherOperationText = null;
            return;
        }

        OtherOperationText = _gate.CurrentKind is { } kind
            ? "PC Care is already running " + SecurityOperationGate.Describe(kind) +
              " in another window. Scans are available again once it has finished."
            : null;
    }

    /// <summary>
    /// Opens Microsoft's Malicious Software Removal Tool and, once its own
    /// window is closed, shows what it recorded.
    /// </summary>
    public async Task OpenMrtAsync()
    {
        if (!CanStart)
        {
            return;
        }

        Begin(
            "Microsoft MRT is opening. Windows will ask for administrator approval; " +
            "MRT then shows its own window and result.",
            "Result recorded by Microsoft's MRT");

        try
        {
            // The callback may fire off the UI thread, so MarkRunning and the text change are
            // marshalled through OnUi.
            var launch = await _mrt.LaunchAsync(CancellationToken.None,
                () => OnUi(() =>
                {
                    MarkRunning();
                    CurrentOperation = "Microsoft MRT is open in its own window. When you close it, " +
                                       "PC Care will show what MRT recorded.";
                }));

            // MRT records its detections separately from Defender, so its
            // result is shown on its own.
            var state = launch.Kind switch
            {
                MrtLaunchKind.Closed when launch.Run is { IsComplete: true } => ScanOperationState.Completed,
                MrtLaunchKind.CouldNotStart or MrtLaunchKind.Declined => ScanOperationState.Failed,
                _ => ScanOperationState.OutcomeUnavailable,
            };

            // ReportsInfection is read only for Completed, which the switch above grants only when
            // Run is present and complete, so the null-forgiving access holds.
            var tone = state switch
            {
                ScanOperationState.Completed => launch.Run!.ReportsInfection
                    ? OutcomeTone.Attention
                    : OutcomeTone.Neutral,
                ScanOperationState.Failed => OutcomeTone.Problem,
                _ => OutcomeTone.Neutral,
            };

            // Runs before Finish so the MRT lines are in place when keepExtras keeps them and the
            // new state is raised.
            ShowMrtRun(launch.Run);

            Finish(state, launch.Headline, launch.Detail, note: null, tone,
                suggestWindowsSecurity: false, canRetry: false, keepExtras: true);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _log.Error("MRT launch failed unexpectedly", exception);
            // Without keepExtras, this path clears any MRT lines, since no run was read.
            Finish(ScanOperationState.OutcomeUnavailable, "MRT result unavailable.",
                "PC Care ran into a problem while waiting for MRT. MRT shows its own result on its last screen.",
                note: null, tone: OutcomeTone.Neutral,
                suggestWindowsSecurity: false, canRetry: false);
        }
    }

    /// <summary>
    /// Asks Microsoft Defender Antivirus to run a scan and shows its result.
    /// </summary>
    /// <param name="kind">The kind of scan to start.</param>
    /// <param name="folder">
    /// The folder to scan. Used only for <see cref="DefenderScanKind.Folder"/>;
    /// when that is left empty, a folder picker opens.
    /// </param>
    /// <param name="withApproval">
    /// Whether the scan runs with administrator approval. A full scan started
    /// this way is not confirmed again.
    /// </param>
    public async Task ScanAsync(DefenderScanKind kind, string? folder = null, bool withApproval = false)
    {
        if (!CanStart)
        {
            // The refusal is announced rather than silent, and names the other window's operation
            // when one is known.
            _status.Announce(OtherOperationText
                ?? "A Microsoft security tool is already running. Please wait for it to finish.");
            return;
        }

        // A retry with approval repeats a request already confirmed, so only the first request
        // asks.
        if (kind == DefenderScanKind.Full && !withApproval)
        {
            var confirmed = _dialogs.Confirm(
                "Start a full scan?",
                "A full scan checks every file on this PC. It can take an hour or more, "
                + "and your PC may be slower while it runs.\n\n"
                + "Microsoft Defender may quarantine or remove anything it finds, following "
                + "its own settings.\n\nStart the full scan?");
            if (!confirmed)
            {
                return;
            }
        }

        // An empty folder string is not null and skips the picker; only null opens it.
        if (kind == DefenderScanKind.Folder && folder is null)
        {
            folder = _dialogs.PickFolder("Choose a folder for Microsoft Defender to scan");
            // Cancelling the picker returns before any state changes, so nothing is shown as
            // started.
            if (folder is null)
            {
                return;
            }
        }

        // Recorded only after the confirmations and picker, so the retry repeats a request that
        // actually started, with its chosen folder.
        _lastScanRequest = (kind, folder);
        _lastRequestWasUpdate = false;

        var label = kind switch
        {
            DefenderScanKind.Quick => "a quick scan",
            DefenderScanKind.Full => "a full scan",
            _ => $"a scan of {folder}",
        };

        Begin($"Microsoft Defender: {label}", "Result from Microsoft Defender Antivirus");

        try
        {
            var outcome = await _defender.ScanAsync(
                kind,
                folder,
                withApproval,
                CancellationToken.None,
                toolStarted: () => OnUi(MarkRunning));

            ShowScanOutcome(outcome);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException or System.Management.ManagementException)
        {
            _log.Error("Security scan failed unexpectedly", exception);
            // Here the Windows Security suggestion is shown, unlike the MRT failure path, because
            // Defender's own history holds the result.
            Finish(
                ScanOperationState.OutcomeUnavailable,
                "Scan outcome unavailable.",
                "PC Care ran into a problem while waiting for Microsoft Defender. " +
                "Open Windows Security to see Microsoft Defender's result.",
                note: null,
                OutcomeTone.Problem,
                suggestWindowsSecurity: true,
                canRetry: false);
        }
    }

    private Task RetryWithApprovalAsync()
    {
        if (_lastRequestWasUpdate)
        {
            return UpdateAsync(withApproval: true);
        }

        // With no earlier scan or update there is nothing to repeat, so the retry does nothing.
        if (_lastScanRequest is not { } request)
        {
            return Task.CompletedTask;
        }

        return ScanAsync(request.Kind, request.Folder, withApproval: true);
    }

    /// <summary>
    /// Takes the person to Windows Security. Offered when Microsoft Defender
    /// Antivirus is not running, which is the common case on a PC that uses a
    /// different antivirus product.
    /// </summary>
    public void OpenWindowsSecurity()
    {
        if (!_shell.OpenWindowsSecurity())
        {
            _status.Announce("Windows Security couldn't be opened. Open the Start menu and type Windows Security.");
        }
    }

    /// <summary>
    /// Called when PC Care starts. If a Microsoft tool was still running when
    /// PC Care last closed, keeps the gate held and tells the person what is
    /// still running, rather than forgetting about it.
    /// </summary>
    public void ResumeAfterRestart()
    {
        var (lease, orphan) = _gate.ResumeAfterRestart();

        // Without a lease, or with no recorded tool process id, there is nothing to watch; any
        // lease obtained is released so the gate does not stay held.
        if (lease is null || orphan?.ToolProcessId is not { } toolPid)
        {
            lease?.Dispose();
            if (_gate.State.LastOperation is { } last)
            {
                LastOperationText =
                    $"Last result from a Microsoft tool started in PC Care ({DefenderStatusText.When(last.StartedAt)}): " +
                    $"{last.Headline} {last.Detail}";
            }

            return;
        }

        // No scanner process or window exists in this session, so PC Care does
        // not pretend to track progress, point at a window, or offer to stop it:
        // none of those have anywhere to act into. The tool is Microsoft's to
        // keep running, and the gate stays held until it exits.
        Begin(
            $"{Capitalize(SecurityOperationGate.Describe(orphan.Kind))} that PC Care started before " +
            "it was closed is still running.",
            "Microsoft Defender Antivirus");
        // Moves straight to Running, since the tool had already started before this session.
        MarkRunning();
        // Set after Begin, which stamps the current time, so elapsed time counts from the tool's
        // own start.
        _startedAt = orphan.StartedAt;

        // Not awaited: ResumeAfterRestart returns at once while the watch lasts as long as the
        // tool runs.
        _ = WatchOrphanAsync(lease, orphan, toolPid);
    }

    private async Task WatchOrphanAsync(
        SecurityOperationLease lease,
        ActiveSecurityOperation orphan,
        int toolPid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which the catch
            // treats as already exited.
            using var process = Process.GetProcessById(toolPid);
            await process.WaitForExitAsync();
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Exited between the check and here, or access was denied; either
            // way there is nothing left to wait on.
        }

        // The record keeps the tool's own start time rather than this process's.
        var headline = SecurityOperationGate.OutcomeUnavailableHeadline(orphan.Kind);
        // Completed before Dispose so the gate keeps this result as the last operation before it
        // is released.
        lease.Complete(new SecurityOperationRecord(
            orphan.Kind, orphan.StartedAt, DateTimeOffset.UtcNow, headline,
            "PC Care was restarted while it ran, so it couldn't read the result. " +
            "Open Windows Security to see what Microsoft's tool reported."));
        lease.Dispose();

        // The watch may resume off the UI thread after the await, so Finish is marshalled.
        OnUi(() => Finish(
            ScanOperationState.OutcomeUnavailable,
            headline,
            "PC Care was restarted while it ran, so it couldn't read the result. " +
            "Open Windows Security to see what Microsoft's tool reported.",
            note: null,
            OutcomeTone.Neutral,
            suggestWindowsSecurity: true,
            canRetry: false));
    }

    /// <summary>
    /// The result and what ran, as plain text lines, for report export.
    /// </summary>
    /// <remarks>
    /// Includes Defender's findings and earlier detections, and MRT's summary
    /// and return code, rather than carrying them only on screen.
    /// </remarks>
    public IReadOnlyList<string> ReportLines()
    {
        if (!HasOutcome)
        {
            // Without a result of this session, only the restored last-operation text is exported,
            // or nothing.
            return LastOperationText is { } last ? [last] : [];
        }

        var lines = new List<string>
        {
            $"{SourceText}, {StateText}"
                + (FinishedAt is { } finished ? $" ({DefenderStatusText.When(finished)})" : "")
                + ":",
            "  " + OutcomeHeadline!,
        };

        if (OutcomeDetail is not null)
        {
            lines.Add("  " + OutcomeDetail);
        }

        lines.AddRange(Findings.Select(f => $"  Finding: {f.Name} | {f.State} | {f.DetectedAt} | {f.Source}"));

        if (EarlierDetectionsText is not null)
        {
            lines.Add("  " + EarlierDetectionsText);
        }

        lines.AddRange(MrtSummaryLines.Select(l => "  MRT: " + l));
        if (MrtReturnCodeText is not null)
        {
            lines.Add("  " + MrtReturnCodeText);
        }

        if (OutcomeNote is not null)
        {
            lines.Add("  " + OutcomeNote);
        }

        return lines;
    }

    /// <summary>
    /// Shows what the last scan found and how it ended.
    /// </summary>
    private void ShowScanOutcome(DefenderScanOutcome outcome)
    {
        // Cleared first so a second call does not append to rows from an earlier scan.
        Findings.Clear();

        foreach (var finding in outcome.FindingsDuringScan)
        {
            Findings.Add(new FindingRow(
                finding.ThreatName,
                finding.StateText,
                finding.DetectedAt is { } d ? DefenderStatusText.When(d) : "Time not reported",
                finding.Source,
                finding.IsUnresolved));
        }

        // Example: a count of 1 reads "1 earlier detection"; 1200 reads "1,200 earlier
        // detections".
        EarlierDetectionsText = outcome.EarlierDetectionCount > 0
            ? $"Microsoft Defender's history also lists {outcome.EarlierDetectionCount:N0} earlier " +
              $"detection{(outcome.EarlierDetectionCount == 1 ? "" : "s")} that aren't from this scan."
            : null;

        var (state, tone) = outcome.Kind switch
        {
            ScanOutcomeKind.NoThreatsReported => (ScanOperationState.Completed, OutcomeTone.Good),
            ScanOutcomeKind.CompletedNeedsAttention
                or ScanOutcomeKind.ThreatsReported => (ScanOperationState.Completed, OutcomeTone.Attention),
            ScanOutcomeKind.CouldNotStart => (ScanOperationState.Failed, OutcomeTone.Problem),
            _ => (ScanOperationState.OutcomeUnavailable, OutcomeTone.Neutral),
        };

        Finish(
            state,
            outcome.Headline,
            outcome.Detail,
            note: outcome.Completed
                ? "This covers only what Microsoft Defender checked in this scan. It isn't a guarantee that your PC is free of harmful software."
                : null,
            tone,
            outcome.SuggestWindowsSecurity,
            outcome.AdministratorApprovalMayHelp,
            keepExtras: true);
    }

    /// <summary>
    /// Shows what this MRT run recorded, or clears it. MRT's own summary lines and
    /// exit code are shown rather than merged into Defender's result, since
    /// neither claims to know anything about Defender.
    /// </summary>
    private void ShowMrtRun(MrtRun? run)
    {
        MrtSummaryLines.Clear();
        MrtRunLabel = null;
        MrtReturnCodeText = null;

        if (run is null)
        {
            return;
        }

        MrtRunLabel = "What MRT recorded for the run you just started:";

        foreach (var line in run.SummaryLines)
        {
            MrtSummaryLines.Add(line);
        }

        var detail = new List<string>();
        if (run.ToolVersion is not null)
        {
            detail.Add($"MRT version {run.ToolVersion}");
        }

        if (run.RunMode is not null)
        {
            detail.Add($"run mode: {run.RunMode}");
        }

        // The code is described only for a complete run and only when a meaning is known;
        // otherwise it is left out.
        if (run.IsComplete && MrtReturnCodes.Describe(run.ReturnCode) is { } meaning)
        {
            detail.Add($"return code {run.ReturnCode} (Microsoft's description: \"{meaning}\")");
        }

        // Example: version and run mode alone give "MRT version X; run mode: Y."
        MrtReturnCodeText = detail.Count == 0 ? null : string.Join("; ", detail) + ".";
    }

    private void Begin(string operation, string source)
    {
        OutcomeHeadline = null;
        OutcomeDetail = null;
        OutcomeNote = null;
        // Findings and MRT lines are cleared at the start, so a failed run never shows the
        // previous run's rows.
        Findings.Clear();
        MrtSummaryLines.Clear();
        MrtRunLabel = null;
        MrtReturnCodeText = null;
        EarlierDetectionsText = null;
        CanRetryWithApproval = false;
        LastOperationText = null;
        SourceText = source;
        CurrentOperation = operation;
        _startedAt = DateTimeOffset.UtcNow;
        // State is set after the texts so bindings that react to Starting already see the new
        // operation.
        State = ScanOperationState.Starting;
        UpdateElapsed();
        _clock.Start();
        _status.Announce("Starting: " + operation);
    }

    private void MarkRunning()
    {
        // Only a Starting run moves forward; a late callback after Finish leaves the final state
        // untouched.
        if (State == ScanOperationState.Starting)
        {
            State = ScanOperationState.Running;
            _status.Announce("Running: " + CurrentOperation);
        }
    }

    private void Finish(
        ScanOperationState state,
        string headline,
        string detail,
        string? note,
        OutcomeTone tone,
        bool suggestWindowsSecurity,
        bool canRetry,
        bool keepExtras = false)
    {
        // Stopped first so no tick rewrites ElapsedText after it is cleared below.
        _clock.Stop();

        // keepExtras is for the paths that have findings or MRT lines to show;
        // the others leave them cleared.
        if (!keepExtras)
        {
            Findings.Clear();
            EarlierDetectionsText = null;
            MrtSummaryLines.Clear();
            MrtRunLabel = null;
            MrtReturnCodeText = null;
        }
        CurrentOperation = null;
        ElapsedText = null;

        OutcomeTone = tone;
        OutcomeDetail = detail;
        OutcomeNote = note;
        OutcomeSuggestsWindowsSecurity = suggestWindowsSecurity;
        CanRetryWithApproval = canRetry;
        FinishedAt = DateTimeOffset.UtcNow;

        // Last so the visible state, outcome, and findings all change together
        // rather than the header briefly pairing a new state with old findings.
        OutcomeHeadline = headline;
        State = state;
        // Runs after State leaves busy, so a run held by another window is shown again.
        RefreshOtherOperation();

        _status.Announce($"{StateText}. {headline} {detail}");
        // Raised last, once every property shows the final outcome.
        OperationFinished?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateElapsed()
    {
        // Outside a run the text is cleared, so a tick that lands after Finish cannot bring it
        // back.
        if (_startedAt is not { } started || !(IsBusy || State == ScanOperationState.Idle))
        {
            ElapsedText = null;
            return;
        }

        // Measured from PC Care's start rather than Defender's, so it is an
        // honest 'time spent waiting here' figure rather than one derived from
        // locale-dependent history fields.
        var elapsed = DateTimeOffset.UtcNow - started;
        // Example: 59 seconds reads "less than a minute"; 61 reads "1 minute"; 150 reads "2
        // minutes", since minutes are truncated.
        ElapsedText = elapsed.TotalMinutes < 1
            ? "Running for less than a minute."
            : $"Running for {(int)elapsed.TotalMinutes:N0} minute{((int)elapsed.TotalMinutes == 1 ? "" : "s")}.";
    }

    /// <summary>
    /// An empty string is returned unchanged, so text[0] is never read out of range.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application, or already on the UI thread, the action runs at once; otherwise it
        // is queued, not waited for.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // BeginInvoke returns without waiting, so the caller continues before the action has
            // run.
            dispatcher.BeginInvoke(action);
        }
    }
}
