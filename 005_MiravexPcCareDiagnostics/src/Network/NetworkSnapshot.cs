using System.Linq;

namespace Miravex.PcCare.Diagnostics.Network;

/// <summary>
/// What this PC is talking to, and what is waiting for connections.
/// </summary>
public sealed record NetworkSnapshot(
    IReadOnlyList<ConnectionRow> Connections,
    IReadOnlyList<ListeningRow> Listening,
    DateTimeOffset CollectedAt,
    IReadOnlyList<string> Problems,
    bool Ipv4Read,
    bool Ipv6Read)
{
    /// <summary>
    /// True if either family was read, so one failed table still yields a usable snapshot; Problems
    /// says which one failed.
    /// </summary>
    public bool Succeeded => Ipv4Read || Ipv6Read;

    /// <summary>
    /// The established count. A service holding many listening ports says
    /// nothing about traffic, hence not counting the listeners.
    /// </summary>
    public int EstablishedCount => Connections.Count(c => c.RawState == TcpConnectionState.Established);
}
