using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Miravex.PcCare.Core.Entitlements;

namespace Miravex.PcCare.Diagnostics.Network;

/// <summary>
/// Reads this PC's network connections and the things listening for new
/// ones, naming each after the program that owns it.
/// </summary>
/// <remarks>
/// Reads only this machine's own network state through <see cref="ITcpTableSource"/>.
/// A failed read is surfaced as a problem rather than an
/// empty list, because "nothing is connected" and "we could not look" are
/// otherwise indistinguishable — and the two have different meanings.
/// </remarks>
public sealed class NetworkSnapshotService(
    ITcpTableSource tables,
    IProcessNameSource processes,
    TimeProvider? time = null,
    IToolAccess? toolAccess = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly IToolAccess _access = toolAccess ?? ToolAccess.Unrestricted;

    public Task<NetworkSnapshot> CollectAsync()
    {
        // Checks access on the caller's thread before any work is queued, so a denial throws here
        // rather than inside the returned task.
        _access.Demand(ToolArea.Diagnostics);

        return Task.Run(Collect);
    }

    internal NetworkSnapshot Collect()
    {
        // The process table is read on both sides of the table reads. An owner ID can then be
        // checked against both, which catches processes that exit or IDs that get reused during
        // the read.
        IReadOnlyDictionary<int, string> before = processes.Snapshot();
        TcpTableResult ipv4 = tables.Read(AddressFamily.InterNetwork);
        TcpTableResult ipv6 = tables.Read(AddressFamily.InterNetworkV6);
        IReadOnlyDictionary<int, string> after = processes.Snapshot();

        List<string> problems = [];

        if (!ipv4.Succeeded)
        {
            problems.Add($"Windows didn't return the IPv4 connection table (error {ipv4.ErrorCode}).");
        }

        if (!ipv6.Succeeded)
        {
            problems.Add($"Windows didn't return the IPv6 connection table (error {ipv6.ErrorCode}).");
        }

        List<ConnectionRow> connections = [];
        List<ListeningRow> listening = [];

        // IPv4 rows come first, but the final order is set by the sorts below, so this order does
        // not reach the caller.
        foreach (TcpTableRow row in ipv4.Rows.Concat(ipv6.Rows))
        {
            (string name, bool known) = ResolveName(row.ProcessId, before, after);
            bool isIpv6 = row.Family == AddressFamily.InterNetworkV6;

            // Listen is the only state routed to the listening list, so ConnectionRow never
            // carries Listen.
            if (row.State == TcpConnectionState.Listen)
            {
                listening.Add(new ListeningRow(
                    name, row.ProcessId, known, FormatLocal(row.LocalAddress), row.LocalPort, isIpv6));
            }
            else
            {
                connections.Add(new ConnectionRow(
                    name, row.ProcessId, known, FormatRemote(row.RemoteAddress), row.RemotePort,
                    DescribeState(row.State), row.State,
                    FormatLocal(row.LocalAddress), row.LocalPort, isIpv6));
            }
        }

        // Established connections sort first, then by name (case-insensitive, current culture),
        // then by ID, so one program's connections stay grouped.
        return new NetworkSnapshot(
            Connections: connections
                .OrderBy(c => c.RawState == TcpConnectionState.Established ? 0 : 1)
                .ThenBy(c => c.ProcessName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(c => c.ProcessId)
                .ToList(),
            Listening: listening
                .OrderBy(l => l.ProcessName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(l => l.LocalPort)
                .ToList(),
            CollectedAt: _time.GetUtcNow(),
            Problems: problems,
            Ipv4Read: ipv4.Succeeded,
            Ipv6Read: ipv6.Succeeded);
    }

    public const string NameUnavailable = "Not available (the program may have closed)";

    internal static (string Name, bool Known) ResolveName(
        int pid,
        IReadOnlyDictionary<int, string> before,
        IReadOnlyDictionary<int, string> after)
    {
        // IDs 0 and 4 are named directly and never looked up in the process table.
        return pid switch
        {
            0 => ("System Idle Process", true),
            4 => ("System", true),
            _ => ResolveOwner(pid, before, after),
        };
    }

    /// <summary>
    /// The name changing between the two snapshots means the ID was reused
    /// for a different program while reading, so neither name is used.
    /// </summary>
    private static (string Name, bool Known) ResolveOwner(
        int pid,
        IReadOnlyDictionary<int, string> before,
        IReadOnlyDictionary<int, string> after)
    {
        // Four cases. Seen in both snapshots: the names must match. Seen only before: the process
        // has exited. Seen in neither: no name. Seen only after: the process started during the
        // read.
        bool seenBefore = before.TryGetValue(pid, out string? previous);
        bool seenAfter = after.TryGetValue(pid, out string? current);

        if (seenBefore && seenAfter)
        {
            // A name that differs between the two snapshots is a reused ID,
            // not a fact about either program, so it is never reported as one.
            return string.Equals(previous, current, StringComparison.OrdinalIgnoreCase)
                ? (previous!, true)
                : ("Not available (the process ID changed)", false);
        }

        if (seenBefore)
        {
            // Still marked known, because the name was real when the connection was read.
            return (previous + " (has since closed)", true);
        }

        if (!seenAfter)
        {
            return (NameUnavailable, false);
        }

        // Not in the first snapshot but in the second, so the process started during the read and
        // its name is taken.
        return (current!, true);
    }

    /// <summary>
    /// Plain words rather than the network's own vocabulary, which assumes
    /// the reader already knows what a TCP handshake is.
    /// </summary>
    public static string DescribeState(TcpConnectionState state) => state switch
    {
        TcpConnectionState.Established => "Connected (Established)",
        TcpConnectionState.SynSent => "Connecting (SYN sent)",
        TcpConnectionState.SynReceived => "Connecting (SYN received)",
        TcpConnectionState.FinWait1 => "Closing (FIN wait 1)",
        TcpConnectionState.FinWait2 => "Closing (FIN wait 2)",
        TcpConnectionState.CloseWait => "Closing (Close wait)",
        TcpConnectionState.Closing => "Closing",
        TcpConnectionState.LastAck => "Closing (Last ACK)",
        TcpConnectionState.TimeWait => "Recently closed (Time wait)",
        TcpConnectionState.DeleteTcb => "Closing (Delete TCB)",
        TcpConnectionState.Closed => "Closed",
        TcpConnectionState.Listen => "Listening",
        _ => "Unknown state",
    };

    public static string FormatRemote(IPAddress address)
    {
        return IPAddress.IsLoopback(address) ? $"{address} (this PC)" : address.ToString();
    }

    public static string FormatLocal(IPAddress address)
    {
        // Only the all-zero wildcard addresses get the tag. A specific local address is shown as
        // it is.
        return address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)
            ? $"{address} (all addresses)"
            : address.ToString();
    }
}
