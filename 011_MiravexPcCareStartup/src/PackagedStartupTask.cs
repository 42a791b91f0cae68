namespace Miravex.PcCare.Startup;

/// <summary>One startup task of a packaged app, as listed by Settings → Apps → Startup.</summary>
public sealed record PackagedStartupTask(
    string PackageFamilyName,
    string TaskId,
    string DisplayName,
    string? Publisher,
    string? ExecutablePath,
    int? State,
    bool IsWindowsComponent);
