namespace Miravex.PcCare.Diagnostics.Network;

/// <summary>
/// Something on this PC waiting for another device to connect to it.
/// </summary>
public sealed record ListeningRow(
    string ProcessName,
    int ProcessId,
    bool ProcessNameKnown,
    string LocalAddress,
    int LocalPort,
    bool IsIpv6)
{
    /// <summary>
    /// One line per listener. ProcessNameKnown is false when the name shown is a placeholder.
    /// </summary>
    public override string ToString() =>
        $"{ProcessName}, process ID {ProcessId}, listening on {LocalAddress}, port {LocalPort}";
}
