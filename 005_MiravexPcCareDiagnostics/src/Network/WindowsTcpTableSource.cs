using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Miravex.PcCare.Diagnostics.Network;

/// <summary>
/// Reads the TCP table with the owning process of each row, through iphlpapi's
/// GetExtendedTcpTable.
/// </summary>
public sealed class WindowsTcpTableSource : ITcpTableSource
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>The table grows while it is read, so the size is asked for again a few times.</summary>
    private const int Attempts = 5;

    /// <summary>MIB_TCPROW_OWNER_PID: six DWORDs.</summary>
    private const int Ipv4RowSize = 24;

    /// <summary>MIB_TCP6ROW_OWNER_PID: two 16-byte addresses and six DWORDs.</summary>
    private const int Ipv6RowSize = 56;

    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern int GetExtendedTcpTable(
        IntPtr table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order, int addressFamily, int tableClass, int reserved);

    public TcpTableResult Read(AddressFamily family)
    {
        var ipv6 = family == AddressFamily.InterNetworkV6;
        var addressFamily = ipv6 ? AfInet6 : AfInet;
        var size = 0;
        var error = GetExtendedTcpTable(IntPtr.Zero, ref size, false, addressFamily, TcpTableOwnerPidAll, 0);

        for (var attempt = 0; attempt < Attempts && error == ErrorInsufficientBuffer; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                error = GetExtendedTcpTable(buffer, ref size, false, addressFamily, TcpTableOwnerPidAll, 0);
                if (error == 0)
                {
                    return new TcpTableResult(true, 0, ipv6 ? ReadIpv6(buffer) : ReadIpv4(buffer));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return new TcpTableResult(false, error, []);
    }

    private static List<TcpTableRow> ReadIpv4(IntPtr table)
    {
        var count = Marshal.ReadInt32(table);
        var rows = new List<TcpTableRow>(count);
        for (var i = 0; i < count; i++)
        {
            // The rows follow the DWORD entry count.
            var row = table + 4 + i * Ipv4RowSize;
            rows.Add(new TcpTableRow(
                AddressFamily.InterNetwork,
                new IPAddress((uint)Marshal.ReadInt32(row, 4)),
                Port(Marshal.ReadInt32(row, 8)),
                new IPAddress((uint)Marshal.ReadInt32(row, 12)),
                Port(Marshal.ReadInt32(row, 16)),
                State(Marshal.ReadInt32(row, 0)),
                Marshal.ReadInt32(row, 20)));
        }

        return rows;
    }

    private static List<TcpTableRow> ReadIpv6(IntPtr table)
    {
        var count = Marshal.ReadInt32(table);
        var rows = new List<TcpTableRow>(count);
        for (var i = 0; i < count; i++)
        {
            var row = table + 4 + i * Ipv6RowSize;
            rows.Add(new TcpTableRow(
                AddressFamily.InterNetworkV6,
                Ipv6(row, 0, Marshal.ReadInt32(row, 16)),
                Port(Marshal.ReadInt32(row, 20)),
                Ipv6(row, 24, Marshal.ReadInt32(row, 40)),
                Port(Marshal.ReadInt32(row, 44)),
                State(Marshal.ReadInt32(row, 48)),
                Marshal.ReadInt32(row, 52)));
        }

        return rows;
    }

    private static IPAddress Ipv6(IntPtr row, int offset, int scopeId)
    {
        var bytes = new byte[16];
        Marshal.Copy(row + offset, bytes, 0, 16);
        return new IPAddress(bytes, (uint)scopeId);
    }

    /// <summary>The port sits in network byte order in the low two bytes of its DWORD.</summary>
    private static int Port(int value) => ((value & 0xFF) << 8) | ((value >> 8) & 0xFF);

    /// <summary>Codes 1 to 12 are the documented states; any other is Unknown.</summary>
    private static TcpConnectionState State(int value) =>
        value is >= 1 and <= 12 ? (TcpConnectionState)value : TcpConnectionState.Unknown;
}
