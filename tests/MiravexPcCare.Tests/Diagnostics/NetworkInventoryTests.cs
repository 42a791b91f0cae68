/*
 * Tests the TCP connection snapshot and the PC inventory services. NetworkSnapshotService reads
 * the IPv4 and IPv6 tables through FakeTcpTables and names each owning process from a before
 * snapshot and an after snapshot. The first test checks how it orders and labels connections and
 * splits them from listeners. The inventory tests check that collection passes the caller's token
 * through to the source, that a locked plan is refused, and how InventoryText writes each fact,
 * with Unavailable where a value is missing.
 */
using System.Net;
using System.Net.Sockets;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Diagnostics.Inventory;
using Miravex.PcCare.Diagnostics.Network;

namespace Miravex.PcCare.Tests.Diagnostics;

public sealed class NetworkSnapshotTests
{
    private static TcpTableRow V4(string local, int localPort, string remote, int remotePort, TcpConnectionState state, int pid) =>
        new(AddressFamily.InterNetwork, IPAddress.Parse(local), localPort, IPAddress.Parse(remote), remotePort, state, pid);

    [Fact]
    public async Task Splits_connections_from_listeners_and_names_each_owner_from_both_process_snapshots()
    {
        // Rows mix states and owners: a closed row whose process is gone, a listener on PID 4, a
        // normal connection, a loopback connection whose PID maps to another name afterwards, and
        // a PID found in neither snapshot.
        var ipv4 = new TcpTableResult(true, 0,
        [
            V4("10.0.0.5", 50001, "203.0.113.9", 443, TcpConnectionState.TimeWait, 300),
            V4("0.0.0.0", 445, "0.0.0.0", 0, TcpConnectionState.Listen, 4),
            V4("10.0.0.5", 50002, "203.0.113.9", 443, TcpConnectionState.Established, 100),
            V4("127.0.0.1", 50003, "127.0.0.1", 9000, TcpConnectionState.Established, 200),
            V4("10.0.0.5", 50004, "198.51.100.1", 80, TcpConnectionState.SynSent, 999),
        ]);
        var before = new Dictionary<int, string> { [100] = "browser", [200] = "updater", [300] = "old" };
        var after = new Dictionary<int, string> { [100] = "browser", [200] = "other" };
        var service = new NetworkSnapshotService(
            new FakeTcpTables(ipv4, new TcpTableResult(false, 5, [])), new FakeProcessNames(before, after));

        var snapshot = await service.CollectAsync();

        Assert.True(snapshot.Succeeded);
        Assert.False(snapshot.Ipv6Read);
        Assert.Equal(["Windows didn't return the IPv6 connection table (error 5)."], snapshot.Problems);
        // Only the two Established rows count; the SynSent and TimeWait rows don't.
        Assert.Equal(2, snapshot.EstablishedCount);
        // Expected order is established, then connecting, then recently closed, unlike the table
        // order; PID 200 named differently before and after gets the changed-ID text, PID 300
        // found only before is marked closed, and PID 999 gets NameUnavailable.
        Assert.Equal(
            ["browser|203.0.113.9|Connected (Established)",
             "Not available (the process ID changed)|127.0.0.1 (this PC)|Connected (Established)",
             $"{NetworkSnapshotService.NameUnavailable}|198.51.100.1|Connecting (SYN sent)",
             "old (has since closed)|203.0.113.9|Recently closed (Time wait)"],
            snapshot.Connections.Select(c => $"{c.ProcessName}|{c.RemoteAddress}|{c.State}"));
        var listener = Assert.Single(snapshot.Listening);
        // PID 4 is in neither snapshot yet is named System, and the any-address local address is
        // described as all addresses.
        Assert.Equal(("System", "0.0.0.0 (all addresses)", 445), (listener.ProcessName, listener.LocalAddress, listener.LocalPort));
    }

    [Fact]
    public void A_locked_plan_is_refused_before_the_tables_are_read()
    {
        // With null tables any read would fail, so getting ToolsLockedException shows the refusal
        // comes before the tables are read.
        var service = new NetworkSnapshotService(new FakeTcpTables(null!, null!), new FakeProcessNames(), toolAccess: LockedPlan.Access);
        Assert.Equal(ToolArea.Diagnostics, Assert.Throws<ToolsLockedException>(() => { _ = service.CollectAsync(); }).Area);
    }
}

public sealed class InventoryTests
{
    [Fact]
    public async Task Collects_through_the_source_and_refuses_a_locked_plan()
    {
        var inventory = new PcInventory { Model = "Desk 9" };
        var source = new FakeInventory(inventory);
        using var cts = new CancellationTokenSource();

        // The service returns the source's own object and passes the caller's token through to it.
        Assert.Same(inventory, await new SystemInventoryService(source).CollectAsync(cts.Token));
        Assert.Equal(cts.Token, source.Token);

        var locked = new SystemInventoryService(source, LockedPlan.Access);
        // The refusal is expected synchronously from the call, before any task could be awaited.
        Assert.Equal(ToolArea.CheckMyPc, Assert.Throws<ToolsLockedException>(() => { _ = locked.CollectAsync(default); }).Area);
    }

    [Fact]
    public void Summary_states_every_fact_and_says_unavailable_for_what_windows_withheld()
    {
        // 1 << 30 bytes is one GB as the summary counts it, so 512 * Gb prints as 512 GB.
        const long Gb = 1L << 30;
        var pc = new PcInventory
        {
            Manufacturer = "Maker", Model = "Desk 9", ComputerName = "DESK-42",
            Processor = "Chip X", Cores = 8, LogicalProcessors = 16, MemoryBytes = 16 * Gb,
            WindowsEdition = "Windows 11 Pro", WindowsBuild = "22631.4317", Architecture = "64-bit",
            Disks = [new StorageDevice("Fast Disk", 512 * Gb, "SSD", "NVMe")],
            Volumes =
            [
                new StorageVolume("C:", "System", "Local disk", "NTFS", 500 * Gb, 125 * Gb, 375 * Gb),
                new StorageVolume("E:", null, "Removable", null, null, null, null),
            ],
            FirmwareType = "UEFI", FirmwareVendor = "Vendor", FirmwareVersion = "1.2",
            Uptime = new TimeSpan(2, 0, 5, 30),
            Unavailable = ["graphics"],
        };

        var text = InventoryText.Summary(pc);
        Assert.Contains("Computer name: DESK-42", text);
        Assert.Contains("Processor: Chip X (8 cores, 16 logical processors)", text);
        Assert.Contains("Windows: Windows 11 Pro, build 22631.4317, 64-bit", text);
        Assert.Contains("Firmware: UEFI, Vendor 1.2", text);
        // An uptime of 2 days, 0 hours, 5 minutes and 30 seconds prints without the seconds.
        Assert.Contains("Time since restart: 2 days, 0 hours, 5 minutes", text);
        Assert.Contains("  Fast Disk: 512 GB, type SSD, connection NVMe", text);
        Assert.Contains("  C: \"System\" (Local disk, NTFS): 500 GB total, 125 GB used, 375 GB free", text);
        Assert.Contains("  E: (Removable, Unavailable): Unavailable total, Unavailable used, Unavailable free", text);
        // Graphics is listed in Unavailable, so its section holds only that word and the closing
        // line names it.
        Assert.Contains("Graphics:" + Environment.NewLine + "  Unavailable", text);
        Assert.Contains("Windows didn't provide: graphics.", text);

        // With includeComputerName false the name is replaced by (left out) and appears nowhere
        // else in the text.
        var withheld = InventoryText.Summary(pc, includeComputerName: false);
        Assert.Contains("Computer name: (left out)", withheld);
        Assert.DoesNotContain("DESK-42", withheld);
    }
}
