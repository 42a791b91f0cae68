/*
 * Finds, checks and launches MRT, the Windows removal tool, and interprets its log. GetInfo and
 * LaunchAsync both locate the executable through the locator and check it with the verifier before
 * doing anything else. LaunchAsync then takes a lease from the shared operation gate, which can
 * refuse with a reason, and runs the tool elevated. When the process starts, it records the launch
 * time in the gate's state. GetLastRun later compares the newest log entry with that recorded
 * time, and Interpret matches log entries to the window between launch and close.
 */
using System.Globalization;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Security.Execution;
using Miravex.PcCare.Security.Operations;

namespace Miravex.PcCare.Security.Mrt;

public sealed class MrtService
{
    readonly TrustedToolLocator _locator;
    readonly IExecutableVerifier _verifier;
    readonly IToolRunner _runner;
    readonly SecurityOperationGate _gate;
    readonly ISystemLocations _system;
    readonly IAppLog _log;
    readonly TimeProvider _time;
    readonly IToolAccess _access;

    public MrtService(TrustedToolLocator locator, IExecutableVerifier verifier, IToolRunner runner, SecurityOperationGate gate, ISystemLocations system, IAppLog log, TimeProvider? time = null, IToolAccess? toolAccess = null)
    {
        _access = toolAccess ?? ToolAccess.Unrestricted;
        _locator = locator;
        _verifier = verifier;
        _runner = runner;
        _gate = gate;
        _system = system;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Tolerance for clock differences between PC Care's recorded times and the log's start times:
    /// with a launch at 10:00:00, a run logged at 9:59:30 still matches, but one logged at 9:58:59
    /// does not.
    /// </summary>
    internal static readonly TimeSpan MatchSkew = TimeSpan.FromMinutes(1);
    public const string OfficialPage = "https://support.microsoft.com/topic/remove-specific-prevalent-malware-with-windows-malicious-software-removal-tool-kb890830-ba51b71f-39cd-cdec-73eb-61979b0661e0";
    /// <summary>
    /// Points to mrt.log in the debug folder of the Windows directory; ReadLog parses it again on
    /// each call, and nothing is cached.
    /// </summary>
    public string LogPath => Path.Combine(_system.WindowsDirectory, "debug", "mrt.log");
    /// <summary>
    /// Reports whether MRT is present and verified, without launching it. The version and
    /// last-write time are filled only for a trusted file, and problem text is filled only when the
    /// file is missing or untrusted.
    /// </summary>
    public MrtInfo GetInfo()
    {
        ToolLocation location = _locator.FindMrt();
        if (location.Path == null)
        {
            return new(MrtAvailability.NotInstalled, null, null, location.Problem);
        }
        VerifiedExecutable verified = _verifier.Verify(location.Path, "mrt.exe");
        try
        {
            if (!verified.Identity.IsTrusted)
            {
                return new(MrtAvailability.NotVerified, null, null, "PC Care couldn't confirm that MRT.exe is Microsoft's genuine tool, so it won't start it. " + verified.Identity.Problem);
            }
            DateTimeOffset? lastUpdated = null;
            try
            {
                // GetLastWriteTime returns local time, so the offset becomes the machine's local
                // offset. An IO or access error leaves the date null instead of failing the whole
                // report.
                lastUpdated = new DateTimeOffset(File.GetLastWriteTime(location.Path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            return new(MrtAvailability.Available, ShortVersion(verified.Identity.FileVersion), lastUpdated, null);
        }
        finally
        {
            // Releases the verifier's hold on the file on every return path, including the early
            // NotVerified return.
            verified?.Dispose();
        }
    }

    internal static string ShortVersion(string fileVersion)
    {
        if (fileVersion == null)
        {
            return null;
        }
        string[] parts = fileVersion.Split(' ')[0].Split('.');
        if (parts.Length < 2)
        {
            return fileVersion;
        }
        return parts[0] + "." + parts[1];
    }

    public MrtLogResult ReadLog()
    {
        return MrtLogParser.Read(LogPath);
    }

    /// <summary>
    /// Returns the parsed log together with a view of its newest run, or a null view when the log
    /// has no latest run.
    /// </summary>
    public (MrtLogResult Log, MrtRunView Run) GetLastRun()
    {
        MrtLogResult log = ReadLog();
        MrtRun latest = log.Latest;
        if (latest == null)
        {
            return (log, null);
        }
        DateTimeOffset? lastLaunch = _gate.State.LastMrtLaunchAt;
        // A run counts as started from PC Care when it began no earlier than one MatchSkew before
        // the last recorded launch. There is no upper bound, so any later run also counts. A run
        // without a start time, or a state with no recorded launch, never counts.
        bool fromPcCare = lastLaunch.HasValue && latest.StartedAt is { } startedAt && startedAt >= lastLaunch.GetValueOrDefault() - MatchSkew;
        string when = ((!latest.StartedAt.HasValue) ? "an unknown time" : latest.StartedAt.GetValueOrDefault().LocalDateTime.ToString("d MMMM yyyy 'at' h:mm tt", CultureInfo.CurrentCulture));
        // The note about quiet monthly runs is added only to captions for runs not attributed to
        // PC Care.
        string caption = ((!fromPcCare) ? ("Previous run, recorded on " + when + " (not started from PC Care" + (IsQuiet(latest) ? "; Windows Update runs MRT quietly each month" : "") + ")") : ("Run you started from PC Care on " + when));
        return (log, new(latest, fromPcCare, caption));
    }

    static bool IsQuiet(MrtRun run)
    {
        return run.RunMode?.Contains("Quiet", StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Steps run in a fixed order: access check, locate, verify, then the gate lease. Each early
    /// failure disposes the verified file and returns CouldNotStart stamped with requestedAt, and
    /// no lease is held at that point.
    /// </summary>
    public async Task<MrtLaunchOutcome> LaunchAsync(CancellationToken stopWaiting, Action toolStarted = null)
    {
        _access.Demand(ToolArea.Security);
        DateTimeOffset requestedAt = _time.GetUtcNow();
        ToolLocation location = _locator.FindMrt();
        if (location.Path == null)
        {
            return new(MrtLaunchKind.CouldNotStart, requestedAt, "MRT could not start.", location.Problem, null, null);
        }
        VerifiedExecutable mrt = _verifier.Verify(location.Path, "mrt.exe");
        if (!mrt.Identity.IsTrusted)
        {
            _log.Warn("MRT rejected at " + location.Path + ": " + mrt.Identity.Problem);
            mrt.Dispose();
            return new(MrtLaunchKind.CouldNotStart, requestedAt, "MRT could not start.", "PC Care couldn't confirm that MRT.exe is Microsoft's genuine tool, so it didn't start it. " + mrt.Identity.Problem, null, null);
        }
        SecurityOperationLease lease = _gate.TryBegin(SecurityOperationKind.Mrt, out string busyReason);
        if (lease == null)
        {
            mrt.Dispose();
            return new(MrtLaunchKind.CouldNotStart, requestedAt, "MRT could not start.", busyReason, null, null);
        }
        using (lease)
        {
            // launchedAt is taken before the elevation prompt, so it comes before MRT's own start
            // time; Interpret and GetLastRun widen their windows by MatchSkew around it.
            DateTimeOffset launchedAt = _time.GetUtcNow();
            _log.Info("Opening Microsoft's Malicious Software Removal Tool (administrator approval requested by Windows).");
            ToolRunResult result = await _runner.RunElevatedAsync(new(mrt, Array.Empty<string>()), showWindow: true, delegate (ToolProcessInfo info)
            {
                // Ties the started process's id and start time to the lease, then records
                // launchedAt, which GetLastRun later compares against log runs.
                lease.AttachTool(info.ProcessId, info.StartedAt);
                _gate.RecordMrtLaunch(launchedAt);
                toolStarted?.Invoke();
            }, stopWaiting);
            // The log is read only when the process exited; any other status reaches Interpret
            // with a null log.
            MrtLaunchOutcome outcome = Interpret(result, launchedAt, _time.GetUtcNow(), (result.Status == ToolRunStatus.Exited) ? ReadLog() : null);
            // Only a matched run that reports infection marks threats in the gate state.
            if (outcome.Run?.ReportsInfection == true)
            {
                _gate.RecordThreatsReported();
            }
            // Completing the lease stores the outcome's headline and detail with the launch and
            // close times; the using block then disposes the lease.
            lease.Complete(new(SecurityOperationKind.Mrt, launchedAt, _time.GetUtcNow(), outcome.Headline, outcome.Detail));
            _log.Info($"MRT launch: {outcome.Kind}.");
            return outcome;
        }
    }

    /// <summary>
    /// Status checks come first, and only an exited run with a Found log is matched against log
    /// entries. Every outcome carries launchedAt, and a run is attached only when one falls inside
    /// the window.
    /// </summary>
    internal static MrtLaunchOutcome Interpret(ToolRunResult run, DateTimeOffset launchedAt, DateTimeOffset closedAt, MrtLogResult log)
    {
        if (run.Status == ToolRunStatus.ElevationDeclined)
        {
            return new(MrtLaunchKind.Declined, launchedAt, "MRT didn't open.", "Administrator approval was declined. MRT needs it to check your PC.", null, null);
        }
        if (run.Status == ToolRunStatus.FailedToStart)
        {
            string errorSuffix = run.Win32Error is int error ? $" (error {error})" : "";
            return new(MrtLaunchKind.CouldNotStart, launchedAt, "MRT could not start.", "Windows couldn't start MRT" + errorSuffix + ".", null, null);
        }
        if (run.Status == ToolRunStatus.StoppedWaiting)
        {
            return new(MrtLaunchKind.StoppedWaiting, launchedAt, "MRT result unavailable.", "PC Care stopped waiting for MRT. MRT shows its own result on its last screen.", null, null);
        }
        // A missing log or any status other than Found leaves the result undetermined; a null log
        // adds no problem text.
        if (log is null || log.Status != MrtLogStatus.Found)
        {
            return new(MrtLaunchKind.Closed, launchedAt, "MRT has closed.", "PC Care couldn't determine this run's result. " + log?.Problem + " MRT shows its result on its own last screen; if you missed it, you can open MRT again.", null, log?.Status);
        }
        // Picks the latest run whose start lies between launchedAt minus MatchSkew and closedAt
        // plus MatchSkew. With a launch at 10:00 and a close at 10:20, runs starting from 9:59 to
        // 10:21 qualify, and older entries from previous runs are ignored.
        MrtRun mrtRun = log.Runs
            .Where(r => r.StartedAt is { } startedAt && startedAt >= launchedAt - MatchSkew && startedAt <= closedAt + MatchSkew)
            .MaxBy(r => r.StartedAt);
        if (mrtRun == null)
        {
            return new(MrtLaunchKind.Closed, launchedAt, "MRT has closed.", "MRT didn't record a result for this run (for example, if it was closed before a scan finished). The log only has previous runs. MRT shows its result on its own last screen.", null, log.Status);
        }
        // A matched but incomplete record is still returned with the outcome, so callers can show
        // what was logged.
        if (!mrtRun.IsComplete)
        {
            return new(MrtLaunchKind.Closed, launchedAt, "MRT has closed.", "MRT's record of this run is incomplete, so PC Care can't tell what it found. MRT shows its result on its own last screen.", mrtRun, log.Status);
        }
        return new(MrtLaunchKind.Closed, launchedAt, "MRT finished.", "Here is what MRT recorded for this run. MRT checks only for specific, widespread malware; it isn't a full antivirus scan.", mrtRun, log.Status);
    }
}
