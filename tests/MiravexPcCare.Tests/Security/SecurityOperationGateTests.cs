/*
 * Checks that SecurityOperationGate keeps its data in the shared state file, so a new gate on the
 * same file sees it. Also checks how ResumeAfterRestart treats a recorded operation, depending on
 * whether processes 7 and 8 are alive.
 */
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Security.Operations;

namespace Miravex.PcCare.Tests.Security;

// TryBegin and the adoption in ResumeAfterRestart take a named OS semaphore, which exists only on Windows.
public sealed class SecurityOperationGateTests : IDisposable
{
    private readonly SecurityRig _rig = new();

    public void Dispose() => _rig.Dispose();

    /// <summary>
    /// Writes the active operation straight into the state file, the way an earlier run would have
    /// left it.
    /// </summary>
    private void Record(ActiveSecurityOperation active) => _rig.State.Update(s => s with { Active = active });

    [Fact]
    public void The_throttle_times_survive_a_restart_through_the_state_file()
    {
        var launched = SecurityRig.Now.AddHours(-1);
        _rig.Gate.RecordMrtLaunch(launched);
        _rig.Gate.RecordThreatsReported();

        // The new gate has no clock, yet it reads the threat time that the rig's fixed clock
        // stored.
        var restarted = new SecurityOperationGate(new LockedJsonFile<SecurityState>(_rig.Temp.File("security.json")), new FakeLiveness());

        Assert.Equal(launched, restarted.State.LastMrtLaunchAt);
        Assert.Equal(SecurityRig.Now, restarted.LastThreatReportedAt);
    }

    [Fact]
    public void An_operation_whose_owner_and_tool_are_gone_is_closed_as_unavailable_on_restart()
    {
        // Neither process 7 nor process 8 is in the fake's alive set.
        var stale = new ActiveSecurityOperation(SecurityOperationKind.FullScan, SecurityRig.Now.AddHours(-2), 7, null, 8, null);
        Record(stale);
        var changed = 0;
        _rig.Gate.Changed += (_, _) => changed++;

        Assert.False(_rig.Gate.IsSecurityOperationActive);
        Assert.Null(_rig.Gate.CurrentKind);

        // Resuming closes the operation as unavailable with no finish time. It returns the
        // operation without a lease and raises Changed once.
        var (lease, active) = _rig.Gate.ResumeAfterRestart();

        Assert.Null(lease);
        Assert.Equal(stale, active);
        var state = _rig.Gate.State;
        Assert.Null(state.Active);
        Assert.Equal("Scan outcome unavailable.", state.LastOperation!.Headline);
        Assert.Equal(stale.StartedAt, state.LastOperation.StartedAt);
        Assert.Null(state.LastOperation.FinishedAt);
        Assert.Equal(1, changed);
    }

    [Fact]
    public void A_live_owner_or_tool_keeps_its_operation()
    {
        var running = new ActiveSecurityOperation(SecurityOperationKind.Mrt, SecurityRig.Now, 7, null, 8, null);
        Record(running);

        // Process 8 being alive is enough on its own for the operation to count as active.
        _rig.Liveness.Alive.Add(8);
        Assert.True(_rig.Gate.IsSecurityOperationActive);
        Assert.Equal(SecurityOperationKind.Mrt, _rig.Gate.CurrentKind);

        _rig.Liveness.Alive.Add(7);
        // With both processes alive there is nothing to resume or close, and the record stays as
        // it was.
        var (lease, active) = _rig.Gate.ResumeAfterRestart();
        Assert.Null(lease);
        Assert.Null(active);
        Assert.Equal(running, _rig.Gate.State.Active);
    }
}
