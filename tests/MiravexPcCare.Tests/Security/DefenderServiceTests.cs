/*
 * Checks how DefenderService turns a scan or a definition update into an outcome, using the
 * SecurityRig fakes. InterpretScanAsync is called directly with a ToolRunResult, start and finish
 * times and the status before the scan. That lets tool output, detection history and elevation
 * vary without running anything. ScanAsync, UpdateDefinitionsAsync and the MRT launch are then
 * checked for what happens before any tool runs: verification, the plan lock and release of the
 * verifier's hold.
 */
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Security.Defender;
using Miravex.PcCare.Security.Execution;
using Miravex.PcCare.Security.Mrt;

namespace Miravex.PcCare.Tests.Security;

public sealed class DefenderServiceTests : IDisposable
{
    /// <summary>
    /// Started and Finished bracket a five-minute scan window. Detections are sorted into
    /// found-during-the-scan or earlier by comparing their time against it.
    /// </summary>
    private static readonly DateTimeOffset Started = SecurityRig.Now;
    private static readonly DateTimeOffset Finished = SecurityRig.Now.AddMinutes(5);

    private readonly SecurityRig _rig = new();

    public void Dispose() => _rig.Dispose();

    private static DetectionHistory History(params DefenderDetection[] detections) => new(true, detections, null);

    /// <summary>
    /// Only the threat name and the detection time vary; the other fields stay fixed.
    /// </summary>
    private static DefenderDetection Detection(string name, DateTimeOffset? at) =>
        new("d-" + name, 1, name, 3, false, 3, at, null, 1);

    // Exit code 2 means "needs attention"; a located HRESULT overrides it; anything but 0 or 2 isn't trusted.
    [Theory]
    [InlineData(ToolRunStatus.Exited, 0, "", false, ScanOutcomeKind.NoThreatsReported, true, false)]
    [InlineData(ToolRunStatus.Exited, 2, "", false, ScanOutcomeKind.CompletedNeedsAttention, true, false)]
    [InlineData(ToolRunStatus.Exited, 2, "", true, ScanOutcomeKind.OutcomeUnavailable, false, false)]
    [InlineData(ToolRunStatus.Exited, 2, "Scan failed hr = 0x80070005", false, ScanOutcomeKind.CouldNotStart, false, true)]
    [InlineData(ToolRunStatus.Exited, 2, "ERROR [0x80508018]", false, ScanOutcomeKind.OutcomeUnavailable, false, false)]
    [InlineData(ToolRunStatus.Exited, 7, "", false, ScanOutcomeKind.OutcomeUnavailable, false, false)]
    [InlineData(ToolRunStatus.ElevationDeclined, null, "", true, ScanOutcomeKind.CouldNotStart, false, false)]
    public async Task A_scans_exit_code_and_output_map_to_its_outcome(ToolRunStatus status, int? exitCode, string output,
        bool elevated, ScanOutcomeKind expected, bool completed, bool approvalMayHelp)
    {
        // The fake runner is never used here, because the run result goes straight to
        // InterpretScanAsync. In the rows, exit code 2 counts as needing attention only when the
        // scan wasn't elevated. An "hr = " code in the output becomes CouldNotStart with the
        // approval hint, while a bracketed error code does not. A declined elevation could not
        // start and gets no approval hint.
        var service = _rig.Defender(new FakeDefender(FakeDefender.Active(), History()), new FakeVerifier(true), new FakeRunner(new(status)));

        var outcome = await service.InterpretScanAsync(DefenderScanKind.Quick, null,
            new ToolRunResult(status, exitCode, output), Started, Finished, FakeDefender.Active(), elevated);

        Assert.Equal(expected, outcome.Kind);
        Assert.Equal(completed, outcome.Completed);
        Assert.Equal(approvalMayHelp, outcome.AdministratorApprovalMayHelp);
    }

    [Fact]
    public async Task A_threat_found_during_the_scan_is_reported_and_an_unreadable_history_is_never_clean()
    {
        // The first detection falls one minute into the scan window; the second falls a year
        // before it.
        var history = History(Detection("Trojan:Win32/Now", Started.AddMinutes(1)), Detection("Old", Started.AddYears(-1)));
        var service = _rig.Defender(new FakeDefender(FakeDefender.Active(), history), new FakeVerifier(true), new FakeRunner(new(ToolRunStatus.Exited)));

        var outcome = await service.InterpretScanAsync(DefenderScanKind.Full, null,
            new ToolRunResult(ToolRunStatus.Exited, 0), Started, Finished, FakeDefender.Active(), false);

        Assert.Equal(ScanOutcomeKind.ThreatsReported, outcome.Kind);
        Assert.Equal("Trojan:Win32/Now", Assert.Single(outcome.FindingsDuringScan).ThreatName);
        // The old detection is only counted, not listed.
        Assert.Equal(1, outcome.EarlierDetectionCount);

        // This history is marked unreadable and carries a reason. Even exit code 0 then yields
        // CompletedResultUnavailable rather than a clean result.
        var unread = _rig.Defender(new FakeDefender(FakeDefender.Active(), new DetectionHistory(false, [], "Denied.")),
            new FakeVerifier(true), new FakeRunner(new(ToolRunStatus.Exited)));
        var blind = await unread.InterpretScanAsync(DefenderScanKind.Quick, null,
            new ToolRunResult(ToolRunStatus.Exited, 0), Started, Finished, FakeDefender.Active(), false);
        Assert.Equal(ScanOutcomeKind.CompletedResultUnavailable, blind.Kind);
    }

    [Fact]
    public async Task An_unverified_tool_is_not_run_and_its_hold_is_released()
    {
        // Adding the MpCmdRun path under 64-bit Program Files to the fake file set lets the
        // locator find the tool. The verifier is then reached and refuses it.
        _rig.Locations.Files.Add(Path.Combine(_rig.Locations.ProgramFiles64!, "Windows Defender", TrustedToolLocator.MpCmdRunFileName));
        var verifier = new FakeVerifier(trusted: false);
        var runner = new FakeRunner(new(ToolRunStatus.Exited, 0));
        var service = _rig.Defender(new FakeDefender(FakeDefender.Active(), History()), verifier, runner);

        var outcome = await service.ScanAsync(DefenderScanKind.Quick, null, false, CancellationToken.None);

        Assert.Equal(ScanOutcomeKind.CouldNotStart, outcome.Kind);
        Assert.Contains("isn't signed by Microsoft", outcome.Detail);
        // The tool was verified once and its hold disposed once. The runner never ran, and no
        // operation stays open in the gate.
        Assert.Single(verifier.Verified);
        Assert.Equal(1, verifier.HoldsReleased);
        Assert.Empty(runner.Runs);
        Assert.Null(_rig.Gate.State.Active);
    }

    [Fact]
    public async Task A_locked_plan_is_refused_before_any_tool_is_looked_at()
    {
        var verifier = new FakeVerifier(true);
        var runner = new FakeRunner(new(ToolRunStatus.Exited, 0));
        // The same locked access is given to both services.
        var locked = LockedPlan.Access;
        var defender = _rig.Defender(new FakeDefender(FakeDefender.Active(), History()), verifier, runner, locked);
        var mrt = _rig.Mrt(verifier, runner, locked);

        var scan = await Assert.ThrowsAsync<ToolsLockedException>(() => defender.ScanAsync(DefenderScanKind.Full, null, false, CancellationToken.None));
        await Assert.ThrowsAsync<ToolsLockedException>(() => defender.UpdateDefinitionsAsync(false, CancellationToken.None));
        await Assert.ThrowsAsync<ToolsLockedException>(() => mrt.LaunchAsync(CancellationToken.None));

        Assert.Equal(ToolArea.Security, scan.Area);
        // The lock is checked first, so nothing was verified or run.
        Assert.Empty(verifier.Verified);
        Assert.Empty(runner.Runs);
    }

    [Fact]
    public void A_definition_update_is_judged_by_the_version_Defender_reports_afterwards()
    {
        // Builds a normal-mode status whose only extra value is the signature version.
        static DefenderStatus Signature(string version) => DefenderStatusInterpreter.Interpret(
            new Dictionary<string, object?> { ["AMRunningMode"] = "Normal", ["AntivirusSignatureVersion"] = version },
            StatusQueryProblem.None);
        var exited = new ToolRunResult(ToolRunStatus.Exited, 0);

        // The update is judged by comparing signature versions before and after. A change means
        // Updated and the same version means NoNewerVersion. An unreadable after-status gives
        // CompletedUnverified, even though the tool exited 0.
        Assert.Equal(UpdateOutcomeKind.Updated, DefenderService.InterpretUpdate(exited, Signature("1.1"), Signature("1.2")).Kind);
        Assert.Equal(UpdateOutcomeKind.NoNewerVersion, DefenderService.InterpretUpdate(exited, Signature("1.1"), Signature("1.1")).Kind);
        Assert.Equal(UpdateOutcomeKind.CompletedUnverified, DefenderService.InterpretUpdate(exited, Signature("1.1"), null).Kind);

        // An "hr = " code in the output overrides exit code 2. The update counts as failed, the
        // code is copied out as ErrorCode, and administrator approval is suggested.
        var denied = DefenderService.InterpretUpdate(new ToolRunResult(ToolRunStatus.Exited, 2, "hr = 0x80070005"), Signature("1.1"), null);
        Assert.Equal(UpdateOutcomeKind.Failed, denied.Kind);
        Assert.Equal("0x80070005", denied.ErrorCode);
        Assert.True(denied.AdministratorApprovalMayHelp);
    }
}
