using System.Net.Sockets;

namespace Miravex.PcCare.Diagnostics.Network;

/// <summary>
/// Snapshots one address family's TCP connection table, including the
/// owning process id of each connection.
/// </summary>
public interface ITcpTableSource
{
    /// <summary>
    /// Reads the table for one address family.
    /// </summary>
    TcpTableResult Read(AddressFamily family);
}

/// <summary>
/// The TCP connection states, by their numeric codes.
/// </summary>
public enum TcpConnectionState
{
    /// <summary>A code that is not documented — shown as a raw number,
    /// never guessed.</summary>
    Unknown = 0,

    /// <summary>
    /// Members 1 to 12 carry the numeric state codes of the TCP table. Any other code maps to
    /// Unknown, which is shown as a raw number.
    /// </summary>
    Closed = 1,
    Listen = 2,
    SynSent = 3,
    SynReceived = 4,
    Established = 5,
    FinWait1 = 6,
    FinWait2 = 7,
    CloseWait = 8,
    Closing = 9,
    LastAck = 10,
    TimeWait = 11,
    DeleteTcb = 12,
}
