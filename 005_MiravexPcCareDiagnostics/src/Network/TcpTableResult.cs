using System.Net;
using System.Net.Sockets;

namespace Miravex.PcCare.Diagnostics.Network;

/// <summary>
/// One address family's TCP table. When Windows didn't return it, Succeeded is false, ErrorCode
/// holds the Windows error and Rows is empty.
/// </summary>
public sealed record TcpTableResult(bool Succeeded, int ErrorCode, IReadOnlyList<TcpTableRow> Rows);

/// <summary>
/// One connection or listener as the TCP table holds it, ports in host order.
/// </summary>
public sealed record TcpTableRow(
    AddressFamily Family,
    IPAddress LocalAddress,
    int LocalPort,
    IPAddress RemoteAddress,
    int RemotePort,
    TcpConnectionState State,
    int ProcessId);
