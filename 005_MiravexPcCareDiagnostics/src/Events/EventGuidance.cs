namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// Plain-words guidance for one known kind of event (its <see cref="WindowsEventEntry.Key"/>),
/// shown beside the event as Windows recorded it.
/// </summary>
public sealed record EventGuidance(string Summary, IReadOnlyList<GuidanceLink> Links);

/// <summary>A Microsoft help page about the event.</summary>
public sealed record GuidanceLink(string Title, string Url);

/// <summary>
/// The events PC Care can explain, by provider and event ID. Any other event has no guidance and is
/// shown exactly as Windows recorded it.
/// </summary>
public static class KnownEvents
{
    private static readonly GuidanceLink UnexpectedRestart = new(
        "Windows Kernel event ID 41: the system rebooted without cleanly shutting down first",
        "https://learn.microsoft.com/troubleshoot/windows-client/performance/event-id-41-restart");

    private static readonly GuidanceLink StopErrors = new(
        "Troubleshooting stop errors (blue screens)",
        "https://learn.microsoft.com/troubleshoot/windows-client/performance/stop-code-error-troubleshooting");

    private static readonly GuidanceLink CheckDisk = new(
        "chkdsk: check a disk for errors",
        "https://learn.microsoft.com/windows-server/administration/windows-commands/chkdsk");

    private static readonly Dictionary<(string Provider, int EventId), EventGuidance> Guidance = new()
    {
        [("Microsoft-Windows-Kernel-Power", 41)] = new(
            "Windows started again without shutting down cleanly first: the PC stopped responding, lost power or was "
            + "switched off. Once after a power cut is nothing to worry about; if it keeps happening, check the power "
            + "supply, overheating and recent driver updates.", [UnexpectedRestart]),
        [("EventLog", 6008)] = new(
            "The previous shutdown was unexpected. Windows records this after a crash, a power cut or holding the "
            + "power button.", [UnexpectedRestart]),
        [("Microsoft-Windows-WER-SystemErrorReporting", 1001)] = new(
            "Windows recovered from a stop error (a blue screen). The event names the stop code; repeated stop "
            + "errors usually come from a driver or from faulty hardware.", [StopErrors]),
        [("disk", 7)] = new(
            "Windows found a damaged area (a bad block) on a disk. Back up your files and check the disk for errors.",
            [CheckDisk]),
        [("disk", 51)] = new(
            "Windows had trouble writing to a disk. Once is usually harmless; if it repeats, check the disk and its cable.",
            [CheckDisk]),
        [("disk", 153)] = new(
            "A disk took too long to answer and Windows retried. If it repeats, the disk or its connection may be failing.",
            [CheckDisk]),
        [("Application Error", 1000)] = new(
            "A program closed unexpectedly. The event names the program and the part that failed; if it keeps "
            + "happening, update or reinstall that program.", []),
        [("Application Hang", 1002)] = new(
            "A program stopped responding and was closed. The event names the program.", []),
        [("Service Control Manager", 7000)] = new(
            "A Windows service couldn't start. The event names the service and the reason.", []),
        [("Service Control Manager", 7031)] = new(
            "A Windows service stopped unexpectedly; Windows may have restarted it. The event names the service.", []),
        [("Service Control Manager", 7034)] = new(
            "A Windows service stopped unexpectedly. The event names the service.", []),
    };

    /// <summary>The guidance for this event, or null when PC Care has none.</summary>
    public static EventGuidance? For(WindowsEventEntry entry) =>
        Guidance.GetValueOrDefault(entry.Key);
}
