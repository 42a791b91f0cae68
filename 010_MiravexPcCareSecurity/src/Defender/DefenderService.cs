using System.Globalization;
using System.IO;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Security.Execution;
using Miravex.PcCare.Security.Operations;

namespace Miravex.PcCare.Security.Defender;

/// <summary>
/// Quick, Full and Folder scans and security intelligence updates, through Microsoft Defender
/// Antivirus's MpCmdRun.exe. Every result is presented as Microsoft Defender Antivirus's own.
///
/// Executable policy: MpCmdRun.exe is found, then verified, and only a verified copy is run.
///
/// No verdict is inferred from a missing value: "no records" must not read as "no threats" when the
/// detection history might be unavailable.
/// </summary>
public sealed class DefenderService
{
    private readonly IDefenderStatusSource _status;
    private readonly IDefenderDetectionSource _detections;
    private readonly TrustedToolLocator _locator;
    private readonly IExecutableVerifier _verifier;
    private readonly IToolRunner _runner;
    private readonly SecurityOperationGate _gate;
    private readonly IAppLog _log;
    private readonly TimeProvider _time;
    private readonly IToolAccess _access;

    public DefenderService(IDefenderStatusSource status, IDefenderDetectionSource detections,
        TrustedToolLocator locator, IExecutableVerifier verifier, IToolRunner runner,
        SecurityOperationGate gate, IAppLog log, TimeProvider? time = null, IToolAccess? toolAccess = null)
    {
        _access = toolAccess ?? ToolAccess.Unrestricted;
        _status = status;
        _detections = detections;
        _locator = locator;
        _verifier = verifier;
        _runner = runner;
        _gate = gate;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>PC Care's own reading of this PC's Microsoft Defender Antivirus. Nothing is changed.</summary>
    public Task<DefenderStatus> GetStatusAsync()
        => Task.Run(_status.ReadStatus);

    /// <summary>
    /// PC Care's own read of Microsoft Defender Antivirus's detection history. Nothing is changed.
    /// </summary>
    public Task<DetectionHistory> GetDetectionHistoryAsync()
        => Task.Run(_detections.ReadDetections);

    /// <summary>
    /// Checks a chosen folder before it is handed to MpCmdRun. The displayed path and the scanned path
    /// must not differ: this returns the normalized path, and callers show and scan that same value.
    /// A drive root is the one place where removing the trailing separator would change what is scanned,
    /// so a root keeps its separator.
    /// </summary>
    public static FolderCheck CheckFolder(string folder)
    {
        // Checks run cheapest first, and each returns a user-facing reason with no path. Null,
        // empty and whitespace-only input all stop here.
        if (string.IsNullOrWhiteSpace(folder))
            return new FolderCheck(false, null, "Choose a folder to scan.");

        // Device and extended-length prefixes are refused on the text as typed. They are checked
        // again after GetFullPath, because normalization could produce them.
        if (folder.StartsWith(@"\\?\", StringComparison.Ordinal)
            || folder.StartsWith(@"\\.\", StringComparison.Ordinal))
            return new FolderCheck(false, null,
                "That kind of folder location isn't supported. Choose a folder on one of this PC's drives.");

        // A quote or line break in the path could change how the argument reads on MpCmdRun's
        // command line. The wildcards and other characters listed here are also not allowed in
        // Windows folder names.
        if (folder.IndexOfAny(['"', '\0', '\r', '\n', '*', '?', '<', '>', '|']) >= 0)
            return new FolderCheck(false, null,
                "That folder name contains characters Windows doesn't allow in folder names.");

        // Relative paths and drive-relative forms such as "C:folder" are refused. GetFullPath
        // would otherwise resolve them against the process's current directory.
        if (!Path.IsPathFullyQualified(folder))
            return new FolderCheck(false, null,
                "Choose a folder by its full location, for example C:\\Users\\You\\Downloads.");

        string normalized;
        try
        {
            // GetFullPath collapses "." and ".." segments and repeated separators. The path that
            // gets scanned is this result, never the input.
            normalized = Path.GetFullPath(folder);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
            or PathTooLongException)
        {
            return new FolderCheck(false, null, "That folder location isn't valid.");
        }

        if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal)
            || normalized.StartsWith(@"\\.\", StringComparison.Ordinal))
            return new FolderCheck(false, null,
                "That kind of folder location isn't supported. Choose a folder on one of this PC's drives.");

        // Existence is checked on the normalized path. The folder can still vanish before MpCmdRun
        // starts, and the tool's own error then reports that.
        if (!Directory.Exists(normalized))
            return new FolderCheck(false, null,
                "That folder doesn't exist any more. It may have been moved, renamed or disconnected.");

        // Only a path ending in a directory separator can change meaning here: a drive root "C:\" must
        // keep its separator, but "C:\Users\" and "C:\Users" are the same scan and must read the same.
        var root = Path.GetPathRoot(normalized);
        // Example: "C:\" equals its root and is kept as is, while "C:\Users\" becomes "C:\Users".
        // The comparison ignores case because drive letters and Windows paths are
        // case-insensitive.
        var displayed = string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase)
            ? normalized
            : Path.TrimEndingDirectorySeparator(normalized);

        return new FolderCheck(true, displayed, null);
    }

    /// <summary>
    /// The arguments for a scan. Folder scans use -File (the documented Custom scan switch); the
    /// folder is always the normalized path CheckFolder returned, never the text as typed.
    /// </summary>
    public static IReadOnlyList<string> ScanArguments(DefenderScanKind kind, string? folder) => kind switch
    {
        DefenderScanKind.Quick => ["-Scan", "-ScanType", "1"],
        DefenderScanKind.Full => ["-Scan", "-ScanType", "2"],
        _ => ["-Scan", "-ScanType", "3", "-File", folder ?? throw new ArgumentNullException(nameof(folder))],
    };

    public static IReadOnlyList<string> UpdateArguments
        => ["-SignatureUpdate"];

    /// <summary>Starts a Quick, Full or Folder scan through Microsoft Defender Antivirus's MpCmdRun.exe.</summary>
    public async Task<DefenderScanOutcome> ScanAsync(DefenderScanKind kind, string? folder,
        bool withAdministratorApproval, CancellationToken stopWaiting, Action? toolStarted = null)
    {
        // Access is demanded before anything else. Folder scans and updates are both governed by
        // ToolArea.Security.
        _access.Demand(ToolArea.Security);
        var requestedAt = _time.GetUtcNow();
        string? scanFolder = null;

        // The folder is validated and normalized before anything runs, and the normalized path is what
        // MpCmdRun receives: the text as typed is never rejoined into the command line or the display.
        if (kind == DefenderScanKind.Folder)
        {
            // The null-forgiving operator relies on CheckFolder rejecting null with a message
            // rather than throwing.
            var check = CheckFolder(folder!);
            if (!check.IsValid)
                return CouldNotStart(kind, requestedAt, check.Problem);

            scanFolder = check.NormalizedPath;
        }

        // The status is read before locating or running the tool, and this same reading is later
        // used for the passive-mode note.
        var status = await GetStatusAsync();
        if (!status.CanScan)
            return CouldNotStart(kind, requestedAt,
                status.Problem ?? "Microsoft Defender Antivirus isn't available on this PC.",
                suggestWindowsSecurity: true);

        // Steps run in the order find, verify, then claim the gate. The gate is taken only after
        // the tool is known to be runnable, so a failed check never blocks other operations.
        var location = _locator.FindMpCmdRun();
        if (location.Path is null)
            return CouldNotStart(kind, requestedAt, location.Problem, suggestWindowsSecurity: true);

        // PC Care runs only the copy of MpCmdRun it has just verified.
        var verified = _verifier.Verify(location.Path, "MpCmdRun.exe");
        if (!verified.Identity.IsTrusted)
        {
            _log.Warn($"MpCmdRun rejected at {location.Path}: {verified.Identity.Problem}");
            // Each early return disposes the verified handle. Once a ToolCommand is built, the
            // handle is held until the run ends.
            verified.Dispose();
            return CouldNotStart(kind, requestedAt,
                "PC Care couldn't confirm that Microsoft Defender's tool is genuine, so it didn't run "
                + $"it. {verified.Identity.Problem}", suggestWindowsSecurity: true);
        }

        // TryBegin returns null when another security operation holds the gate. The declined text
        // is then shown as the reason.
        var operation = _gate.TryBegin(ToOperationKind(kind), out var declined);
        if (operation is null)
        {
            verified.Dispose();
            return CouldNotStart(kind, requestedAt, declined);
        }

        using (operation)
        {
            var started = _time.GetUtcNow();
            var command = new ToolCommand(verified, ScanArguments(kind, scanFolder));
            _log.Info($"Starting Microsoft Defender {kind} scan"
                + (withAdministratorApproval ? " with administrator approval." : "."));

            void OnStarted(ToolProcessInfo info)
            {
                // The tool's process and start time are attached to the operation as soon as the
                // runner reports the start, before the run finishes.
                operation.AttachTool(info.ProcessId, info.StartedAt);
                toolStarted?.Invoke();
            }

            var run = withAdministratorApproval
                ? await _runner.RunElevatedAsync(command, onStarted: OnStarted, stopWaiting: stopWaiting)
                : await _runner.RunAsync(command, onStarted: OnStarted, stopWaiting: stopWaiting);

            var finished = _time.GetUtcNow();
            // Outcome times are measured around the run itself. A CouldNotStart result from
            // interpretation uses started as its time.
            var interpreted = await InterpretScanAsync(kind, scanFolder, run, started, finished,
                status, withAdministratorApproval);
            _log.Info($"Microsoft Defender {kind} scan: {interpreted.Kind}"
                + (interpreted.ErrorCode is null ? "" : $" ({interpreted.ErrorCode})") + ".");

            // Only a ThreatsReported outcome is recorded with the gate. Needs-attention and
            // unavailable outcomes are not.
            if (interpreted.Kind == ScanOutcomeKind.ThreatsReported)
                _gate.RecordThreatsReported();

            // The recorded line is the headline and the detail the user was shown, plus when it ran.
            operation.Complete(new SecurityOperationRecord(ToOperationKind(kind), started,
                finished, interpreted.Headline, interpreted.Detail));
            return interpreted;
        }
    }

    /// <summary>
    /// Turns what MpCmdRun reported into a scan outcome. An error code found in the tool's output either
    /// means the scan didn't start or leaves the outcome unavailable; exit codes other than 0 and 2 are
    /// not recognised. Otherwise the detection history is read back and sorted by the scan's start and
    /// finish, so only detections from this scan are reported as its findings.
    /// </summary>
    internal async Task<DefenderScanOutcome> InterpretScanAsync(DefenderScanKind kind, string? folder,
        ToolRunResult run, DateTimeOffset started, DateTimeOffset finished, DefenderStatus before,
        bool elevated)
    {
        switch (run.Status)
        {
            case ToolRunStatus.ElevationDeclined:
                return CouldNotStart(kind, started,
                    "Administrator approval was declined, so the scan didn't start.");
            case ToolRunStatus.FailedToStart:
                return CouldNotStart(kind, started,
                    $"Windows couldn't start Microsoft Defender's tool{(run.Win32Error is int failed ? $" (error {failed})" : "")}.",
                    suggestWindowsSecurity: true);
            case ToolRunStatus.StoppedWaiting:
                return new DefenderScanOutcome(ScanOutcomeKind.OutcomeUnavailable, kind, started,
                    null, "Scan outcome unavailable.",
                    "PC Care stopped waiting for the scan. Open Windows Security to see Microsoft "
                    + "Defender's result.", [], SuggestWindowsSecurity: true);
        }

        // Once a folder has passed CheckFolder its path can be echoed in MpCmdRun's output, so it
        // is removed before the output is searched for an error code. A folder name that contains
        // something shaped like an error code then can't be read as the tool's own error.
        var output = folder is null ? run.Output : run.Output.Replace(folder, "", StringComparison.OrdinalIgnoreCase);

        // A code found in the output is only acted on when the exit code isn't 0. A clean exit
        // whose text happens to contain a matching pattern still goes on to the detection history.
        var locatedError = run.ExitCode is MpCmdRunResult.Success ? null : MpCmdRunResult.FindError(output);
        if (locatedError is uint error)
        {
            var errorCode = MpCmdRunResult.Format(error);
            // Only access denied (0x80070005) on a run without approval suggests trying again with
            // administrator approval. If the run already had approval, asking again would not
            // help, so the flag stays false.
            var suggestElevation = error == MpCmdRunResult.AccessDenied && !elevated;
            // The split decides the wording. A start failure is reported as "could not start" with
            // no finish time. Every other located code means the tool ran, so the outcome is
            // unavailable instead of "no threats".
            if (MpCmdRunResult.IsStartFailure(error))
                return CouldNotStart(kind, started, MpCmdRunResult.Explain(error)
                    + $" (Microsoft Defender error {errorCode})", suggestElevation, suggestWindowsSecurity: true,
                    errorCode: errorCode);

            return new DefenderScanOutcome(ScanOutcomeKind.OutcomeUnavailable, kind, started, finished,
                "Scan outcome unavailable.",
                $"{MpCmdRunResult.Explain(error)} (Microsoft Defender error {errorCode}) Open Windows Security "
                + "to see what Microsoft Defender recorded.", [], ErrorCode: errorCode,
                SuggestWindowsSecurity: true);
        }

        // After the error search, only 0 and 2 are trusted. A null exit code also lands here and
        // is shown as "unknown" rather than as a number.
        if (run.ExitCode is not (MpCmdRunResult.Success or MpCmdRunResult.AttentionOrError))
            return new DefenderScanOutcome(ScanOutcomeKind.OutcomeUnavailable, kind, started, finished,
                "Scan outcome unavailable.",
                $"Microsoft Defender's tool ended without a recognised result (exit code "
                + $"{run.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}). Open Windows "
                + "Security to see what Microsoft Defender recorded.", [], SuggestWindowsSecurity: true);

        // Whether the result list describes this scan is decided by reading it back once the tool has
        // exited and sorting every entry by whether it falls inside or outside this scan.
        var detections = await GetDetectionHistoryAsync();
        // An unreadable history must not turn into "no threats". The headline still says the scan
        // completed, because the tool exited with 0 or 2, but the detail says the outcome is
        // unavailable.
        if (!detections.Available)
            return new DefenderScanOutcome(ScanOutcomeKind.CompletedResultUnavailable, kind, started,
                finished, "Microsoft Defender scan completed.",
                $"Scan outcome unavailable. {detections.Problem} Open Windows Security "
                + "to see what this scan found.", [], SuggestWindowsSecurity: true);

        // Detections are split by the scan's own start and finish, both taken from TimeProvider
        // around the run. Entries from before the scan count toward EarlierDetectionCount and are never
        // listed as this scan's findings.
        var split = DefenderDetectionRules.Split(detections.Detections, started, finished);
        // Passive mode is read from the status taken before the scan, so the note reflects the
        // state the scan ran under.
        var passiveModeNote = before.RemediatesThreats
            ? ""
            : " Microsoft Defender is in passive mode here, so it doesn't remove what it finds; "
              + "your main antivirus decides.";

        // Only detections inside the scan's time window are reported as what the scan found.
        if (split.DuringScan.Count > 0)
            return new DefenderScanOutcome(ScanOutcomeKind.ThreatsReported, kind, started, finished,
                "Microsoft Defender scan completed.",
                "Microsoft Defender reported threats. Open Windows Security to review actions."
                + passiveModeNote, split.DuringScan, EarlierDetectionCount: split.Earlier.Count,
                SuggestWindowsSecurity: true);

        // Detections inside the window take priority over exit code 2, so threats are reported
        // even when the tool also flagged attention. With administrator approval the details
        // behind exit code 2 are treated as unreadable, so no cause is offered.
        if (run.ExitCode is MpCmdRunResult.AttentionOrError && elevated)
            return new DefenderScanOutcome(ScanOutcomeKind.OutcomeUnavailable, kind, started, finished,
                "Scan outcome unavailable.",
                "Microsoft Defender's tool reported a problem or something that needs attention, and PC "
                + "Care can't read the details from a scan run with administrator approval. Open "
                + "Windows Security to review.", [], EarlierDetectionCount: split.Earlier.Count,
                SuggestWindowsSecurity: true);

        // Exit code 2 without approval, and with no dated detections in the window, is reported as
        // needing attention with example causes only, never as clean.
        if (run.ExitCode is MpCmdRunResult.AttentionOrError)
            return new DefenderScanOutcome(ScanOutcomeKind.CompletedNeedsAttention, kind, started,
                finished, "Microsoft Defender scan completed.",
                "Microsoft Defender reported that something needs attention, for example a threat "
                + "that wasn't removed or files it couldn't scan. Open Windows Security to "
                + "review.", [], EarlierDetectionCount: split.Earlier.Count,
                SuggestWindowsSecurity: true);

        // Undated entries might belong to this scan. For that reason "no threats" is held back
        // when any exist, even though none were dated inside the window.
        if (split.HasUndatedDetections)
            return new DefenderScanOutcome(ScanOutcomeKind.CompletedResultUnavailable, kind, started,
                finished, "Microsoft Defender scan completed.",
                "Scan outcome unavailable. Microsoft Defender's history has entries without dates, so "
                + "PC Care can't tell whether any are from this scan. Open Windows Security to "
                + "review.", [], EarlierDetectionCount: split.Earlier.Count, SuggestWindowsSecurity: true);

        // Reached only on exit code 0 or 2 with history available and no dated or undated
        // detections in question. Exit code 2 never reaches here, because the two checks above
        // always return for it.
        return new DefenderScanOutcome(ScanOutcomeKind.NoThreatsReported, kind, started, finished,
            "Microsoft Defender scan completed.", "Microsoft Defender reported no threats in this scan.",
            [], EarlierDetectionCount: split.Earlier.Count);
    }

    /// <summary>Updates Microsoft Defender's security intelligence files through MpCmdRun.exe.</summary>
    public async Task<DefinitionUpdateOutcome> UpdateDefinitionsAsync(bool withAdministratorApproval,
        CancellationToken stopWaiting, Action? toolStarted = null)
    {
        _access.Demand(ToolArea.Security);
        // An update follows the same find, verify and gate order as a scan. The "before" version
        // is kept for every outcome so the user always sees what was in use.
        var before = await GetStatusAsync();
        if (!before.CanUpdateDefinitions)
            return new DefinitionUpdateOutcome(UpdateOutcomeKind.CouldNotStart, "Update could not start.",
                before.Problem ?? "Microsoft Defender Antivirus isn't available on this PC.",
                before.SignatureVersion.Value, null, null, false);

        var location = _locator.FindMpCmdRun();
        if (location.Path is null)
            return new DefinitionUpdateOutcome(UpdateOutcomeKind.CouldNotStart, "Update could not start.",
                location.Problem, before.SignatureVersion.Value, null, null, false);

        // PC Care runs only the copy of MpCmdRun it has just verified.
        var verified = _verifier.Verify(location.Path, "MpCmdRun.exe");
        if (!verified.Identity.IsTrusted)
        {
            verified.Dispose();
            return new DefinitionUpdateOutcome(UpdateOutcomeKind.CouldNotStart, "Update could not start.",
                "PC Care couldn't confirm that Microsoft Defender's tool is genuine, so it didn't run "
                + $"it. {verified.Identity.Problem}", before.SignatureVersion.Value, null, null, false);
        }

        var operation = _gate.TryBegin(SecurityOperationKind.DefinitionUpdate, out var declined);
        if (operation is null)
        {
            verified.Dispose();
            return new DefinitionUpdateOutcome(UpdateOutcomeKind.CouldNotStart, "Update could not start.",
                declined, before.SignatureVersion.Value, null, null, false);
        }

        using (operation)
        {
            var started = _time.GetUtcNow();
            var command = new ToolCommand(verified, UpdateArguments);

            void OnStarted(ToolProcessInfo info)
            {
                operation.AttachTool(info.ProcessId, info.StartedAt);
                toolStarted?.Invoke();
            }

            var run = withAdministratorApproval
                ? await _runner.RunElevatedAsync(command, onStarted: OnStarted, stopWaiting: stopWaiting)
                : await _runner.RunAsync(command, onStarted: OnStarted, stopWaiting: stopWaiting);

            // Status is read again only after a completed run. Declined, failed or stopped runs
            // pass null, and InterpretUpdate returns for those before using it.
            var after = run.Status == ToolRunStatus.Exited ? await GetStatusAsync() : null;
            var outcome = InterpretUpdate(run, before, after);

            _log.Info($"Microsoft Defender definition update: {outcome.Kind}"
                + (outcome.ErrorCode is null ? "" : $" ({outcome.ErrorCode})") + ".");

            // The recorded line is the update's own outcome sentence and detail, as a short summary.
            operation.Complete(new SecurityOperationRecord(SecurityOperationKind.DefinitionUpdate, started,
                _time.GetUtcNow(), outcome.Headline, outcome.Detail));
            return outcome;
        }
    }

    /// <summary>
    /// Turns an update run into a carefully worded outcome. "Updated" is reported only when Microsoft
    /// Defender reports a security intelligence version different from the one in use before the update.
    /// </summary>
    internal static DefinitionUpdateOutcome InterpretUpdate(ToolRunResult run, DefenderStatus before,
        DefenderStatus? after)
    {
        var signatureBefore = before.SignatureVersion.Value;

        switch (run.Status)
        {
            case ToolRunStatus.ElevationDeclined:
                return new DefinitionUpdateOutcome(UpdateOutcomeKind.CouldNotStart, "Update could not start.",
                    "Administrator approval was declined, so nothing was updated.",
                    signatureBefore, null, null, false);
            case ToolRunStatus.FailedToStart:
                return new DefinitionUpdateOutcome(UpdateOutcomeKind.CouldNotStart, "Update could not start.",
                    "Windows couldn't start Microsoft Defender's tool.", signatureBefore, null, null, false);
            case ToolRunStatus.StoppedWaiting:
                return new DefinitionUpdateOutcome(UpdateOutcomeKind.CompletedUnverified,
                    "Update outcome unavailable.",
                    "PC Care stopped waiting for the update. Windows Security shows the current version.",
                    signatureBefore, null, null, false);
        }

        // Any non-zero exit is Failed. Unless the located code is access denied, the reason falls
        // back to a connectivity message, and the code is appended only when one was found.
        if (run.ExitCode != MpCmdRunResult.Success)
        {
            var located = MpCmdRunResult.FindError(run.Output);
            var code = located is null ? null : MpCmdRunResult.Format(located.Value);
            // A null located code compares unequal to 0x80070005, so AdministratorApprovalMayHelp is true only
            // for access denied.
            var reason = located == MpCmdRunResult.AccessDenied
                ? MpCmdRunResult.Explain(MpCmdRunResult.AccessDenied)
                : "Microsoft Defender couldn't download new security intelligence. Check that this PC is "
                  + "connected to the internet, then try again.";
            return new DefinitionUpdateOutcome(UpdateOutcomeKind.Failed, "The update didn't finish.",
                code is null ? reason : $"{reason} (Microsoft Defender error {code})", signatureBefore,
                null, code, located == MpCmdRunResult.AccessDenied);
        }

        // An after-version that is missing or marked unknown is treated as unread, so no claim is
        // made about the update.
        var signatureAfter = after?.SignatureVersion is { IsKnown: true } version ? version.Value : null;

        if (signatureAfter is null || signatureBefore is null)
            return new DefinitionUpdateOutcome(UpdateOutcomeKind.CompletedUnverified,
                "Microsoft Defender finished checking for updates.",
                "PC Care couldn't read the security intelligence version to confirm the result. "
                + "Windows Security shows the current version.", signatureBefore, signatureAfter, null, false);

        // The versions are compared as exact strings. Any difference counts as updated, with no
        // ordering check, so a version going backward would also read as updated.
        if (!string.Equals(signatureBefore, signatureAfter, StringComparison.Ordinal))
            return new DefinitionUpdateOutcome(UpdateOutcomeKind.Updated, "Security definitions updated.",
                $"Microsoft Defender now uses security intelligence version {signatureAfter} "
                + $"(was {signatureBefore}).", signatureBefore, signatureAfter, null, false);

        return new DefinitionUpdateOutcome(UpdateOutcomeKind.NoNewerVersion,
            "Microsoft Defender finished checking for updates.",
            $"No newer security intelligence was installed. Version {signatureAfter} is in use.",
            signatureBefore, signatureAfter, null, false);
    }

    private static DefenderScanOutcome CouldNotStart(DefenderScanKind kind, DateTimeOffset at, string? reason,
        bool elevationMayHelp = false, bool suggestWindowsSecurity = false, string? errorCode = null)
        => new(ScanOutcomeKind.CouldNotStart, kind, at, null, "Scan could not start.", reason,
            [], AdministratorApprovalMayHelp: elevationMayHelp, SuggestWindowsSecurity: suggestWindowsSecurity,
            ErrorCode: errorCode);

    public static SecurityOperationKind ToOperationKind(DefenderScanKind kind) => kind switch
    {
        DefenderScanKind.Quick => SecurityOperationKind.QuickScan,
        DefenderScanKind.Full => SecurityOperationKind.FullScan,
        _ => SecurityOperationKind.FolderScan,
    };
}
