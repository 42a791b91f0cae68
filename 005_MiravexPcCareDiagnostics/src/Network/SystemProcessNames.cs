using System.Collections.Generic;
using System.Diagnostics;

namespace Miravex.PcCare.Diagnostics.Network;

/// <summary>
/// Windows' process table, read through the Process API.
/// </summary>
public sealed class SystemProcessNames : IProcessNameSource
{
    /// <summary>
    /// Maps process ID to name at the moment of the call. A process that exits mid-enumeration is
    /// left out rather than failing the whole snapshot.
    /// </summary>
    public IReadOnlyDictionary<int, string> Snapshot()
    {
        Dictionary<int, string> snapshot = new();

        foreach (Process process in Process.GetProcesses())
        {
            // Each Process object holds a handle, so it is disposed even when reading its name
            // throws.
            using (process)
            {
                try
                {
                    // The indexer overwrites instead of throwing on a duplicate ID.
                    snapshot[process.Id] = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    // Gone between enumerating and asking — not an error.
                }
            }
        }

        return snapshot;
    }
}
