using System.Globalization;
using System.Text;
using Miravex.PcCare.Diagnostics.Events;
using Miravex.PcCare.Diagnostics.Network;

namespace Miravex.PcCare.Diagnostics.Report;

/// <summary>Builds the plain text diagnostics report from what this session has already read.</summary>
/// <remarks>
/// Building the report reads nothing of its own: it is given the event and network views PC Care
/// already produced, so what is in the file is what was on screen. The account's contact details and
/// any email address are removed whatever was chosen.
/// </remarks>
public static class DiagnosticsReportBuilder
{
    /// <summary>The caution shown whenever anything is redacted.</summary>
    public const string RedactionWarning =
        "Automatic redaction can miss sensitive information (for example names inside event messages). Review the report before sharing it.";

    /// <summary>Build the report.</summary>
    public static string Build(ReportInput input, ReportSelection selection, Redactor redactor)
    {
        var text = new StringBuilder();
        text.AppendLine($"{input.ProductName} diagnostics report");
        text.AppendLine($"Created: {Stamp(input.GeneratedAt)} (PC Care {input.AppVersion})");
        text.AppendLine("Read-only diagnostics. This report was created on this PC and hasn't been sent anywhere.");
        text.AppendLine("Windows warnings are diagnostic records, not proof of malware.");

        // The description doubles as the test for whether anything was redacted, so the "none
        // chosen" text here must stay equal to what Describe returns for no options.
        var chose = Describe(selection.Redaction);
        text.AppendLine($"Redaction: {chose}. Email addresses and your PC Care account's contact details are always removed.");
        if (chose != "none chosen")
        {
            // The honest caveat about automatic redaction travels with the redacted file.
            text.AppendLine(RedactionWarning);
        }

        text.AppendLine();

        if (selection.Events)
        {
            AppendEvents(text, input);
        }

        if (selection.Connections)
        {
            AppendNetwork(text, input);
        }

        if (selection.ScanResults)
        {
            text.AppendLine("== Scan results (reported by Microsoft's tools) ==");
            // An empty scan list still gets its heading, a line saying so and the separation note,
            // so the section is never blank.
            if (input.ScanResultLines.Count == 0)
            {
                text.AppendLine("No scan result is available in this PC Care session.");
            }

            foreach (var line in input.ScanResultLines)
            {
                text.AppendLine(line);
            }

            text.AppendLine("Scan results are separate from the Windows event records above; "
                            + "a completed scan doesn't change or explain those events.");
            text.AppendLine();
        }

        // Without this line a report with no sections would end right after the redaction line and
        // look cut off.
        if (!selection.Events && !selection.Connections && !selection.ScanResults)
        {
            text.AppendLine("(Nothing selected.)");
        }

        // Redaction runs once over the finished text, so headings, limitations and rows are all
        // covered, and only text appended before this call is redacted.
        return redactor.Redact(text.ToString(), selection.Redaction);
    }

    private static void AppendEvents(StringBuilder text, ReportInput input)
    {
        text.AppendLine("== Recent Windows events ==");
        text.AppendLine($"Filters: {input.EventFilter.Describe()}");

        var view = input.Events;
        // A null view means the events were never read; EventsProblem explains why when set,
        // otherwise the default wording is used.
        if (view is null)
        {
            text.AppendLine($"Not available: {input.EventsProblem ?? "the events haven't been read yet."}");
            text.AppendLine();
            return;
        }

        text.AppendLine($"Collected: {(view.CollectedAt is { } collected ? Stamp(collected) : "unknown")}");

        // The counts are said in a fixed order, and only for levels that were selected (a level that
        // was not asked for is not counted, even though the view carries a number for it).
        var counts = new[]
        {
            (Severity: EventSeverity.Critical, Count: view.CriticalCount),
            (Severity: EventSeverity.Error, Count: view.ErrorCount),
            (Severity: EventSeverity.Warning, Count: view.WarningCount)
        }
        .Where(c => input.EventFilter.Severities.Contains(c.Severity))
        .Select(c => $"{c.Severity} {view.CountText(c.Count)}")
        .ToList();
        // The empty check matters when the filter selects no level at all, e.g. only Information,
        // so the line never ends with a bare "Counts: ".
        text.AppendLine($"Counts: {(counts.Count == 0 ? "no levels selected" : string.Join(", ", counts))}");

        foreach (var limitation in view.Limitations)
        {
            text.AppendLine($"Limitation: {limitation}");
        }

        // Other states add no line here; their rows, if any, follow.
        switch (view.State)
        {
            case EventViewState.Unavailable:
                text.AppendLine("Unable to read events.");
                break;
            case EventViewState.NoMatchingEvents:
                text.AppendLine("No matching events.");
                break;
            case EventViewState.NoMatchingEventsInReadableLogs:
                text.AppendLine("No matching events in the logs that could be read.");
                break;
        }

        foreach (var entry in view.Rows)
        {
            text.AppendLine($"{(entry.TimeCreated is { } when ? Stamp(when) : "time not recorded")} | " +
                            $"{entry.Severity} | {entry.Log} | {entry.Provider} | " +
                            $"Event ID {entry.EventId} | {entry.ShortDescription}");
        }

        text.AppendLine();
    }

    private static void AppendNetwork(StringBuilder text, ReportInput input)
    {
        text.AppendLine("== Network connections (TCP, a snapshot) ==");

        var network = input.Network;
        // A snapshot that failed is reported the same way as one never taken, so half-read
        // connections are never listed.
        if (network is null || !network.Succeeded)
        {
            text.AppendLine($"Not available: {input.NetworkProblem ?? "the connections haven't been read yet."}");
            text.AppendLine();
            return;
        }

        text.AppendLine($"Collected: {Stamp(network.CollectedAt)}. Connections change all the time.");
        foreach (var limitation in network.Problems)
        {
            text.AppendLine($"Limitation: {limitation}");
        }

        // State the caveat in the file, so a report read later is still interpreted correctly.
        text.AppendLine("Remote address means the other end of a connection. It does not mean a hacker or an overseas location.");

        // N0 gives group separators, e.g. 1234 rows prints as "1,234"; the label's count comes
        // from the list printed below it.
        text.AppendLine($"Connections ({network.Connections.Count:N0}):");
        foreach (ConnectionRow row in network.Connections)
        {
            text.AppendLine($"  {row.ProcessName} | PID {row.ProcessId} | {row.RemoteAddress} | port {row.RemotePort} | {row.State}");
        }

        text.AppendLine($"Listening on this PC ({network.Listening.Count:N0}):");
        foreach (ListeningRow row in network.Listening)
        {
            text.AppendLine($"  {row.ProcessName} | PID {row.ProcessId} | {row.LocalAddress} | port {row.LocalPort}");
        }

        text.AppendLine();
    }

    /// <summary>
    /// Parts follow a fixed order, e.g. only user names and IP addresses gives "user names, IP
    /// addresses replaced".
    /// </summary>
    private static string Describe(RedactionOptions r)
    {
        var parts = new List<string>();
        if (r.Usernames) parts.Add("user names");
        if (r.PersonalPaths) parts.Add("personal folder paths");
        if (r.ComputerNames) parts.Add("computer names");
        if (r.IpAddresses) parts.Add("IP addresses");
        return parts.Count == 0 ? "none chosen" : string.Join(", ", parts) + " replaced";
    }

    // Local time, because this report is something the user reads and saves.
    private static string Stamp(DateTimeOffset time) =>
        time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
}
