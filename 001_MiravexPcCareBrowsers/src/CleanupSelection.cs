namespace Miravex.PcCare.Browsers;

/// <summary>
/// What one cleaning operation is allowed to touch.
/// </summary>
public sealed record CleanupSelection(
    IReadOnlyList<BrowserProfile> Profiles,
    DataCategory Categories,
    HistoryRange Range);
