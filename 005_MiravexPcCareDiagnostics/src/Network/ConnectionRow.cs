namespace Miravex.PcCare.Diagnostics.Network;

/// <summary>
/// One connection with another device, in any state other than listening.
/// </summary>
public sealed record ConnectionRow(
    string ProcessName,
    int ProcessId,
    bool ProcessNameKnown,
    string RemoteAddress,
    int RemotePort,
    string State,
    TcpConnectionState RawState,
    string LocalAddress,
    int LocalPort,
    bool IsIpv6)
{
    /// <summary>
    /// Joins the display fields into one line. RawState, LocalAddress, LocalPort and IsIpv6 stay
    /// out of it and are kept for sorting and filtering.
    /// </summary>
    public override string ToString() =>
        $"{ProcessName}, process ID {ProcessId}, remote address {RemoteAddress}, port {RemotePort}, {State}";
}
