namespace Miravex.PcCare.Browsers;

/// <summary>
/// The two application-data roots every browser location is built from, and nothing else.
/// </summary>
/// <param name="LocalAppData">%LOCALAPPDATA%: Chromium profiles and the caches.</param>
/// <param name="RoamingAppData">%APPDATA%: Firefox and Opera profiles.</param>
public sealed record BrowserEnvironment(string LocalAppData, string RoamingAppData)
{
    /// <summary>The signed-in user's own roots.</summary>
    public static BrowserEnvironment Current() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
}
