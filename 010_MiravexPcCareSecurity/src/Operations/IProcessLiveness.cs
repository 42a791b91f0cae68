namespace Miravex.PcCare.Security.Operations;

/// <summary>
/// Reports whether a process is alive, identified by its process ID and start time.
/// </summary>
public interface IProcessLiveness
{
    /// <summary>
    /// The start time keeps a reused process ID from being taken for the original process.
    /// </summary>
    bool IsAlive(int processId, DateTimeOffset? startedAt);

    /// <summary>The current process's own identity.</summary>
    (int ProcessId, DateTimeOffset? StartedAt) Current { get; }
}
