/*
 * Tests the plain-text diagnostics report built from one shared input. The input holds an event
 * view with a single error record whose message carries a profile path, user name, computer name,
 * email and IPv4 address, along with a one-row network snapshot and one scan line. ReportSelection
 * picks the sections to include and the redactions to apply. Redactor carries the user names,
 * profile paths and machine names to replace.
 */
using System.Net;
using System.Net.Sockets;
using Miravex.PcCare.Diagnostics.Events;
using Miravex.PcCare.Diagnostics.Network;
using Miravex.PcCare.Diagnostics.Report;

namespace Miravex.PcCare.Tests.Diagnostics;

public sealed class ReportTests
{
    private static async Task<ReportInput> Input()
    {
        var logs = new FakeEventLogs();
        logs.Logs["Application"] = () =>
            [FakeEventLogs.Raw(2, 1, 7, @"C:\Users\jdoe\AppData\Local\tool.dll failed for JDoe on DESK-42; mail jane@example.org; peer 10.0.0.7.")];
        var filter = new EventFilter(
            new HashSet<EventLogKind> { EventLogKind.Application, EventLogKind.System }, new HashSet<EventSeverity> { EventSeverity.Error });
        var events = EventViewBuilder.Build(
            await new EventCollector(logs, new QuietLog()).CollectAsync(EventPeriod.Last24Hours, default), filter);

        var row = new TcpTableRow(AddressFamily.InterNetwork, IPAddress.Parse("192.168.1.20"), 50000,
            IPAddress.Parse("203.0.113.9"), 443, TcpConnectionState.Established, 100);
        var network = await new NetworkSnapshotService(
            new FakeTcpTables(new TcpTableResult(true, 0, [row]), new TcpTableResult(true, 0, [])),
            new FakeProcessNames(new Dictionary<int, string> { [100] = "browser" })).CollectAsync();

        // The scan line also carries the machine name and an email, which tests redaction outside
        // the events section.
        return new ReportInput("Miravex PC Care", "1.0", DateTimeOffset.Now, filter, events, null, network, null,
            ["Quick scan: no threats found by DESK-42, report to ops@example.org"]);
    }

    /// <summary>
    /// The user name is given in lower case, yet the report test expects its capitalized form in
    /// the message removed as well.
    /// </summary>
    private static readonly Redactor ThisPc = new(new RedactionContext(["jdoe"], [@"C:\Users\jdoe"], ["DESK-42"]));

    [Fact]
    public async Task Redacts_user_names_machine_name_email_addresses_and_profile_paths_in_the_chosen_sections_only()
    {
        var text = DiagnosticsReportBuilder.Build(await Input(),
            new ReportSelection(Events: true, Connections: true, ScanResults: false, RedactionOptions.All), ThisPc);

        Assert.Contains("Filters: Application and System logs; Error", text);
        // The whole profile path becomes %USERPROFILE%, and the remaining names and addresses
        // become their placeholders.
        Assert.Contains(@"%USERPROFILE%\AppData\Local\tool.dll failed for <user> on <computer>; mail <email address>; peer <IPv4 address>.", text);
        // The remote address in the connection row is redacted as well.
        Assert.Contains("browser | PID 100 | <IPv4 address> | port 443", text);
        Assert.Contains(DiagnosticsReportBuilder.RedactionWarning, text);
        // Scan results weren't selected, so even their section heading must be missing.
        foreach (var leak in new[] { "jdoe", "JDoe", "DESK-42", "jane@example.org", "203.0.113.9", "10.0.0.7", "== Scan results" })
        {
            Assert.DoesNotContain(leak, text);
        }
    }

    [Fact]
    public async Task Without_redaction_choices_only_email_addresses_are_removed()
    {
        var text = DiagnosticsReportBuilder.Build(await Input(),
            new ReportSelection(Events: false, Connections: false, ScanResults: true, RedactionOptions.None), ThisPc);

        // With RedactionOptions.None the machine name stays, but the email is still replaced.
        Assert.Contains("Quick scan: no threats found by DESK-42, report to <email address>", text);
        Assert.DoesNotContain("== Recent Windows events", text);
        Assert.DoesNotContain("== Network connections", text);
        Assert.DoesNotContain(DiagnosticsReportBuilder.RedactionWarning, text);

        var nothing = DiagnosticsReportBuilder.Build(await Input(), new ReportSelection(false, false, false, RedactionOptions.None), ThisPc);
        // With no section chosen, the report says so instead of coming out empty.
        Assert.Contains("(Nothing selected.)", nothing);
    }
}
