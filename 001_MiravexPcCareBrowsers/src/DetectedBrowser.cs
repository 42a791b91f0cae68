namespace Miravex.PcCare.Browsers;

/// <summary>
/// One installed browser and the profiles found for it. <paramref name="Problem"/> explains an
/// empty list, or a list of profile names that couldn't be read.
/// </summary>
public sealed record DetectedBrowser(BrowserDefinition Definition, IReadOnlyList<BrowserProfile> Profiles, string? Problem);
