using Miravex.PcCare.Core.Concurrency;
using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Security.Operations;

/// <summary>
/// At most one Defender / MRT operation runs at a time. The gate owns that rule rather than leaving
/// it to each caller: an operation takes a <see cref="SecurityOperationLease"/> from <see cref="TryBegin"/>
/// before it changes anything, and only the holder may end it.
///
/// <para>The in-process rule is backed by a named OS maintenance lock. Other maintenance actions,
/// such as the cleanup, take the same lock. A refused request gets a reason a person can read.</para>
///
/// <para>State survives the process that began an operation, so the gate records an owner process
/// and, once known, the tool process, and reads the state afresh on every call. An operation whose
/// owner and tool are both gone is ended on resume, and the result is recorded as unavailable.</para>
/// </summary>
public sealed class SecurityOperationGate : ISecurityActivity
{
    private readonly System.Threading.Lock _gate = new();
    private readonly LockedJsonFile<SecurityState> _state;
    private readonly IProcessLiveness _liveness;
    private readonly TimeProvider _time;
    private readonly string _lockName;
    private SecurityOperationLease? _current;

    public SecurityOperationGate(
        LockedJsonFile<SecurityState> state,
        IProcessLiveness liveness,
        TimeProvider? time = null,
        string lockName = "Local\\MiravexPcCare-Maintenance")
    {
        _state = state;
        _liveness = liveness;
        // With no provider given, the system clock is used.
        _time = time ?? TimeProvider.System;
        _lockName = lockName;
    }

    /// <summary>The state moved. Raised after an operation begins, is resumed, is ended, or is closed
    /// out on resume because it was interrupted.</summary>
    public event EventHandler? Changed;

    /// <summary>The security state as PC Care last recorded it.</summary>
    public SecurityState State => _state.Read();

    /// <summary>True while this process holds an operation, or a recorded one is still running.</summary>
    public bool IsSecurityOperationActive
    {
        get
        {
            lock (_gate)
            {
                // The in-memory lease answers first. The state file is read only when this process
                // holds nothing.
                if (_current is not null) return true;
            }
            // The file is read outside the gate lock so that slow storage access does not block
            // TryBegin or End.
            return IsRunning(_state.Read().Active);
        }
    }

    /// <summary>The last time a threat finding is known to have been reported.</summary>
    public DateTimeOffset? LastThreatReportedAt => _state.Read().LastThreatReportedAt;

    /// <summary>Which kind of operation is running, or <c>null</c> when none is.</summary>
    public SecurityOperationKind? CurrentKind
    {
        get
        {
            lock (_gate)
            {
                if (_current is not null) return _current.Kind;
            }
            var active = _state.Read().Active;
            // A record whose owner and tool are both gone counts as no operation, even before
            // ResumeAfterRestart closes it.
            return IsRunning(active) ? active!.Kind : null;
        }
    }

    /// <summary>
    /// Claims the space for one operation, or returns <c>null</c> with the reason a person should
    /// see. Refuses while another operation in this process is running, or while the named OS lock
    /// is held elsewhere.
    /// </summary>
    /// <remarks>
    /// The named OS lock is tried without waiting. When it is held, the reason names the recorded
    /// security operation if one is still running, and the cleanup otherwise. The lease holds the
    /// lock until it is disposed.
    /// </remarks>
    public SecurityOperationLease? TryBegin(SecurityOperationKind kind, out string? busyReason)
    {
        lock (_gate)
        {
            if (_current is not null)
            {
                busyReason = $"PC Care is already running {Describe(_current.Kind)}. Please wait for it to finish.";
                return null;
            }

            // Zero means the lock is tried once without waiting. A busy lock gives an immediate
            // refusal instead of a blocked caller.
            var osLock = MaintenanceLock.TryAcquire(TimeSpan.Zero, _lockName);
            if (osLock is null)
            {
                var running = _state.Read().Active;
                // When the lock is held but no recorded security operation is running, the holder
                // is taken to be the cleanup, since it shares the lock.
                busyReason = IsRunning(running)
                    ? $"PC Care is already running {Describe(running!.Kind)}. Please wait for it to finish."
                    : "PC Care is cleaning up files right now. Please wait for the cleanup to finish, then try again.";
                return null;
            }

            // The owner is recorded as process ID plus start time, so a reused process ID is not
            // mistaken for the owner.
            var (pid, startedAt) = _liveness.Current;
            // This timestamp later identifies the operation in AttachTool and End.
            var active = new ActiveSecurityOperation(kind, _time.GetUtcNow(), pid, startedAt, ToolProcessId: null, ToolStartedAt: null);
            _state.Update(s => s with { Active = active });
            _current = new SecurityOperationLease(this, kind, active.StartedAt, osLock);
            busyReason = null;
        }
        // Raised after leaving the gate lock so that handlers, which may read the properties
        // above, do not run while it is held.
        Changed?.Invoke(this, EventArgs.Empty);
        return _current;
    }

    /// <summary>
    /// Picks an operation back up after PC Care restarted. This process becomes the owner of a
    /// recorded operation whose owner is gone but whose tool process is still running.
    /// </summary>
    /// <remarks>
    /// Returns no lease and no record when nothing is recorded or its owner is still alive. When the
    /// owner is gone and no recorded tool process is alive, the operation is ended with an
    /// "unavailable" result and returned without a lease. Otherwise the operation is adopted, unless
    /// this process already holds one or the named OS lock cannot be taken.
    /// </remarks>
    public (SecurityOperationLease? Lease, ActiveSecurityOperation? Active) ResumeAfterRestart()
    {
        var active = _state.Read().Active;
        // A live owner means the record belongs to a running process, possibly another PC Care
        // instance, so it is not this process's to take over or close.
        if (active is null || _liveness.IsAlive(active.OwnerProcessId, active.OwnerStartedAt))
        {
            return (null, null);
        }

        // No tool ID means the owner died before a tool process was attached. That counts the same
        // as a tool that has exited.
        if (active.ToolProcessId is not { } tool || !_liveness.IsAlive(tool, active.ToolStartedAt))
        {
            // The record is cleared without the named OS lock or the gate lock. Nothing is left
            // running that could still write a result.
            _state.Update(s => s with
            {
                Active = null,
                LastOperation = new SecurityOperationRecord(
                    active.Kind,
                    active.StartedAt,
                    FinishedAt: null,
                    Headline: OutcomeUnavailableHeadline(active.Kind),
                    Detail: "PC Care was closed before it finished, so it couldn't read the result. "
                            + "Open Windows Security to see what Microsoft's tool reported."),
            });
            // A closed-out operation is still reported, so listeners see that the recorded state
            // moved.
            Changed?.Invoke(this, EventArgs.Empty);
            return (null, active);
        }

        // The liveness checks above run outside the gate lock. Only the check of _current and the
        // adoption need it.
        lock (_gate)
        {
            if (_current is not null)
            {
                // Another surface in this process resumed first.
                return (null, active);
            }

            // One short wait only: a long wait inside the gate lock would shut out everything
            // else that takes it.
            var osLock = MaintenanceLock.TryAcquire(TimeSpan.FromSeconds(1), _lockName);
            if (osLock is null)
            {
                return (null, active);
            }

            var (pid, startedAt) = _liveness.Current;
            // StartedAt is kept unchanged. The new lease's StartedAt must match the record so that
            // AttachTool and End recognise it as this lease's operation.
            var adopted = active with { OwnerProcessId = pid, OwnerStartedAt = startedAt };
            _state.Update(s => s with { Active = adopted });
            _current = new SecurityOperationLease(this, active.Kind, active.StartedAt, osLock);
        }
        // As in TryBegin, the event is raised outside the gate lock.
        Changed?.Invoke(this, EventArgs.Empty);
        return (_current, active);
    }

    /// <summary>Records that a threat finding was reported now.</summary>
    public void RecordThreatsReported() =>
        _state.Update(s => s with { LastThreatReportedAt = _time.GetUtcNow() });

    /// <summary>Records when the MRT was launched.</summary>
    public void RecordMrtLaunch(DateTimeOffset at) =>
        _state.Update(s => s with { LastMrtLaunchAt = at });

    /// <summary>
    /// Records the tracked tool process on the recorded operation, as long as that is still the
    /// lease's own operation.
    /// </summary>
    internal void AttachTool(SecurityOperationLease lease, int processId, DateTimeOffset? startedAt)
    {
        // StartedAt serves as the operation's identity. If a peer has since recorded its own
        // operation, the StartedAt values differ and the state is left unchanged.
        _state.Update(s => s.Active is { } active && active.StartedAt == lease.StartedAt
            ? s with { Active = active with { ToolProcessId = processId, ToolStartedAt = startedAt } }
            : s);
    }

    /// <summary>Ends this process's operation. Only its own recorded one — never a peer's.</summary>
    internal void End(SecurityOperationLease lease, SecurityOperationRecord? record)
    {
        _state.Update(s => s with
        {
            Active = s.Active is { } active && active.StartedAt == lease.StartedAt ? null : s.Active,
            LastOperation = record ?? s.LastOperation,
        });
        lock (_gate)
        {
            // A lease disposed after another lease has replaced it must not clear the newer one.
            if (ReferenceEquals(_current, lease)) _current = null;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Whether a recorded operation is still going: its owner process is alive, or the tool process
    /// it recorded is.
    /// </summary>
    private bool IsRunning(ActiveSecurityOperation? active)
    {
        // Either process alone keeps the operation running. A scan can outlive the PC Care process
        // that launched it.
        return active is not null
               && (_liveness.IsAlive(active.OwnerProcessId, active.OwnerStartedAt)
                   || (active.ToolProcessId is { } tool && _liveness.IsAlive(tool, active.ToolStartedAt)));
    }

    public static string Describe(SecurityOperationKind kind) => kind switch
    {
        SecurityOperationKind.QuickScan => "a Microsoft Defender quick scan",
        SecurityOperationKind.FullScan => "a Microsoft Defender full scan",
        SecurityOperationKind.FolderScan => "a Microsoft Defender folder scan",
        SecurityOperationKind.DefinitionUpdate => "a Microsoft Defender definition update",
        _ => "Microsoft's Malicious Software Removal Tool",
    };

    /// <summary>The headline for an operation that ended without PC Care reading the result.</summary>
    public static string OutcomeUnavailableHeadline(SecurityOperationKind kind) => kind switch
    {
        SecurityOperationKind.DefinitionUpdate => "Update outcome unavailable.",
        SecurityOperationKind.Mrt => "MRT result unavailable.",
        _ => "Scan outcome unavailable.",
    };
}

/// <summary>
/// The right to run one security operation until disposed. It holds the named OS lock and ends the
/// recorded operation when it is disposed.
/// </summary>
public sealed class SecurityOperationLease : IDisposable
{
    private readonly SecurityOperationGate _gate;
    private readonly MaintenanceLock _lock;
    private SecurityOperationRecord? _record;
    private bool _ended;

    internal SecurityOperationLease(SecurityOperationGate gate, SecurityOperationKind kind, DateTimeOffset startedAt, MaintenanceLock maintenanceLock)
    {
        _gate = gate;
        Kind = kind;
        StartedAt = startedAt;
        _lock = maintenanceLock;
    }

    public SecurityOperationKind Kind { get; }

    public DateTimeOffset StartedAt { get; }

    /// <summary>Records the tracked tool child's PID on the recorded operation.</summary>
    public void AttachTool(int processId, DateTimeOffset? startedAt) => _gate.AttachTool(this, processId, startedAt);

    /// <summary>Carries the end-state result. Without one the operation just records that it ended.</summary>
    public void Complete(SecurityOperationRecord record) => _record = record;

    public void Dispose()
    {
        // The operation is ended only once.
        if (_ended) return;
        // The flag is set before End runs, so a second Dispose returns at once.
        _ended = true;
        _gate.End(this, _record);
        // Only after the record says it is over: releasing the lock any earlier would let another
        // operation start before the record is written.
        _lock.Dispose();
    }
}
