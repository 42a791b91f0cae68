namespace Miravex.PcCare.Browsers;

/// <summary>The running browsers, as Windows sees them.</summary>
public interface IBrowserProcesses
{
    /// <summary>Whether the browser is running for the given profiles.</summary>
    BrowserRunState GetState(BrowserDefinition browser, IReadOnlyList<BrowserProfile> profiles);

    /// <summary>Asks the browser's windows to close, never forcing it, and returns how many were asked.</summary>
    int RequestClose(BrowserDefinition browser);
}
