using System.Net.Sockets;
using Miravex.PcCare.Diagnostics.Events;
using Miravex.PcCare.Diagnostics.Inventory;
using Miravex.PcCare.Diagnostics.Network;

namespace Miravex.PcCare.Tests.Diagnostics;

/// <summary>Stands for the Windows event logs: per log name, the records or the error Windows gives.</summary>
internal sealed class FakeEventLogs : IEventLogSource
{
    public Dictionary<string, Func<IEnumerable<RawEventRecord>>> Logs { get; } = new();
    public List<(string Log, TimeSpan Period)> Asked { get; } = [];

    public IEnumerable<RawEventRecord> ReadNewestFirst(string logName, TimeSpan period, CancellationToken cancellationToken)
    {
        Asked.Add((logName, period));
        return Logs.TryGetValue(logName, out var read) ? read() : [];
    }

    public static RawEventRecord Raw(int level, int minutesAgo, long id, string text = "Something happened") => new(
        "Provider" + id, 1000 + (int)id, level, DateTimeOffset.UtcNow.AddMinutes(-minutesAgo), id, "PC", 42,
        () => text, () => ["data"], () => "");

    /// <summary>Yields the records, then throws as a log that breaks part-way.</summary>
    public static IEnumerable<RawEventRecord> ThenThrow(Exception error, params RawEventRecord[] records)
    {
        foreach (var record in records) yield return record;
        throw error;
    }
}

internal sealed class FakeTcpTables(TcpTableResult ipv4, TcpTableResult ipv6) : ITcpTableSource
{
    public TcpTableResult Read(AddressFamily family) => family == AddressFamily.InterNetworkV6 ? ipv6 : ipv4;
}

/// <summary>Hands out one process table per call, so the before and after snapshots can differ.</summary>
internal sealed class FakeProcessNames(params Dictionary<int, string>[] snapshots) : IProcessNameSource
{
    private int _call;
    public IReadOnlyDictionary<int, string> Snapshot() => snapshots[Math.Min(_call++, snapshots.Length - 1)];
}

internal sealed class FakeInventory(PcInventory inventory) : IInventorySource
{
    public CancellationToken Token { get; private set; }
    public PcInventory Read(CancellationToken cancellationToken)
    {
        Token = cancellationToken;
        return inventory;
    }
}
