using System.ComponentModel;
using System.Diagnostics;
using Miravex.PcCare.Security.Execution;

namespace Miravex.PcCare.Security.Operations;

/// <summary>
///     Real liveness and start-time checks, backed by the .NET Process API.
/// </summary>
public sealed class SystemProcessLiveness : IProcessLiveness
{
    /// <inheritdoc />
    public (int ProcessId, DateTimeOffset? StartedAt) Current
    {
        get
        {
            using Process self = Process.GetCurrentProcess();
            return (self.Id, ToolRunner.TryStartTime(self));
        }
    }

    /// <inheritdoc />
    public bool IsAlive(int processId, DateTimeOffset? startedAt)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            // An exited process can still be opened by ID, so check before trusting it.
            if (process.HasExited)
            {
                return false;
            }

            DateTimeOffset? actual = ToolRunner.TryStartTime(process);
            if (startedAt is not null && actual is not null)
            {
                // A recorded PID only counts as the same process if its start time is within 2
                // seconds of the recorded one; a larger gap means the ID was reused.
                return (actual.Value - startedAt.Value).Duration()
                    < TimeSpan.FromSeconds(2);
            }

            // Start time unreadable from outside: liveness alone decides.
            return true;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has this ID.
            return false; // no such process
        }
        catch (Win32Exception)
        {
            // Win32Exception means the process exists but cannot be inspected, so it is kept as
            // alive rather than risk dropping a live lock.
            return true; // access denied — exists but not ours to inspect
        }
        catch (InvalidOperationException)
        {
            return true; // state unreadable — treated as still running
        }
    }
}
