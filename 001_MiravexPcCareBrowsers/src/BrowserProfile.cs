namespace Miravex.PcCare.Browsers;

/// <summary>One profile of a browser, with where its data and its cache live.</summary>
public sealed record BrowserProfile
{
    public required BrowserDefinition Browser { get; init; }

    /// <summary>The profile's folder name ("Default", "Profile 2"), or Firefox's Path from profiles.ini.</summary>
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required string DataDirectory { get; init; }

    public required string CacheDirectory { get; init; }

    /// <summary>The same profile's identity across detections, e.g. "chrome/Profile 2".</summary>
    public string Key => $"{Browser.Id}/{Id}";
}
