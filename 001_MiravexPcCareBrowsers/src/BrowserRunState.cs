namespace Miravex.PcCare.Browsers;

/// <summary>Whether a browser is running right now, and with which processes.</summary>
public sealed record BrowserRunState(BrowserDefinition Browser, bool IsRunning, IReadOnlyList<BrowserProcess> Processes)
{
    /// <summary>Running with no visible window, e.g. from the notification area.</summary>
    public bool OnlyInBackground => IsRunning && !Processes.Any(p => p.VisibleWindows > 0);
}

/// <summary>One running process of a browser and how many visible top-level windows it has.</summary>
public sealed record BrowserProcess(int ProcessId, int VisibleWindows);
