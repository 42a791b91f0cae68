namespace Miravex.PcCare.Browsers;

/// <summary>
/// One supported browser: where its data lives, how its executable is recognised, and what to
/// tell a person when it keeps running in the background.
/// </summary>
public sealed record BrowserDefinition
{
    /// <summary>Our own id, e.g. "chrome" or "firefox".</summary>
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required BrowserEngine Engine { get; init; }

    /// <summary>The executable's file name, e.g. "chrome.exe".</summary>
    public required string ProcessName { get; init; }

    /// <summary>Path fragments one of which the executable's path must contain. Empty accepts any path.</summary>
    public IReadOnlyList<string> PathMarkers { get; init; } = [];

    /// <summary>Path fragments the executable's path must not contain.</summary>
    public IReadOnlyList<string> PathExclusions { get; init; } = [];

    /// <summary>The folder holding the profiles (Chromium's "User Data", Firefox's profiles.ini folder).</summary>
    public required string DataRoot { get; init; }

    /// <summary>Where the caches mirror the data layout under the local root, when it differs from <see cref="DataRoot"/>.</summary>
    public string? LocalDataRoot { get; init; }

    /// <summary>The browser keeps one profile only, in "Default" or in the data root itself.</summary>
    public bool SingleProfile { get; init; }

    /// <summary>What to do when the browser stays running without a window.</summary>
    public required string BackgroundHelp { get; init; }
}
