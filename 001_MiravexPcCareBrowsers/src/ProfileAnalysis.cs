namespace Miravex.PcCare.Browsers;

/// <summary>What cleaning would do to one profile.</summary>
public sealed record ProfileAnalysis(BrowserProfile Profile,
                                     BrowserRunState RunState,
                                     bool ProfileLocked,
                                     IReadOnlyList<CategoryAnalysis> Categories)
{
    /// <summary>Whether the browser's data cannot be touched right now.</summary>
    /// <remarks>
    /// Firefox is asked differently: a running instance holds a lock on its own profile,
    /// which is a reliable answer where process detection is not. For the rest, either a
    /// running browser or a locked profile counts as in use.
    /// </remarks>
    public bool BrowserRunning => Profile.Browser.Engine == BrowserEngine.Firefox ? ProfileLocked : (RunState.IsRunning || ProfileLocked);

    /// <summary>
    /// An empty category list means no work.
    /// </summary>
    public bool HasWork => Categories.Any(c => c.CanClean);
    /// <summary>
    /// A running browser blocks cleaning even when categories have work.
    /// </summary>
    public bool CanClean => !BrowserRunning && HasWork;

    /// <summary>
    /// Gives the default value when this category was not analysed for the profile.
    /// </summary>
    public CategoryAnalysis? For(DataCategory category) => Categories.FirstOrDefault(c => c.Category == category);

    /// <summary>A short status for the table, cleaning or not.</summary>
    public string Status => !BrowserRunning ? HasWork ? "Ready" : Categories.All(c => c.Status == CategoryStatus.Empty) ? "Nothing to remove" : "Can't be cleaned"
                          : Profile.Browser.Engine == BrowserEngine.Firefox ? "In use by Firefox" : RunState.OnlyInBackground ? Profile.Browser.Name + " is running in the background" : Profile.Browser.Name + " is open";
}

/// <summary>What cleaning would do, before anything is removed.</summary>
public sealed record AnalysisReport(ResolvedRange Range,
                                    DataCategory Categories,
                                    IReadOnlyList<ProfileAnalysis> Profiles,
                                    DateTimeOffset AnalyzedAt)
{
    /// <summary>The profiles that could be cleaned now.</summary>
    public IEnumerable<ProfileAnalysis> Ready => Profiles.Where(p => p.CanClean);

    /// <summary>
    /// Keeps the first profile's run state per browser id, so a browser with several in-use
    /// profiles is listed once. For Firefox the profile lock decides, so the kept state may not
    /// show it running.
    /// </summary>
    public IEnumerable<BrowserRunState> RunningBrowsers => Profiles.Where(p => p.BrowserRunning).Select(p => p.RunState).GroupBy(s => s.Browser.Id).Select(g => g.First());
}
