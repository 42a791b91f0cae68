using Miravex.PcCare.Browsers.Cleaners;
using Miravex.PcCare.Core;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Browsers;

/// <summary>
/// Browser cleanup, end to end: what's installed, what's running, what's there
/// to remove, and what was removed.
///
/// It never closes a browser itself - it asks one to close, reports how many windows
/// it asked, and works on whatever is there afterwards.
/// The analysis and the cleanup are two different methods: analyzing changes nothing,
/// and the cleanup pass checks the browser's state again rather than trusting the analysis.
/// </summary>
public sealed class BrowserCleanupService
{
    private readonly BrowserEnvironment _environment;
    private readonly IBrowserProcesses _processes;
    private readonly IAppLog _log;
    private readonly TimeProvider _time;
    private readonly IToolAccess _access;

    public BrowserCleanupService(BrowserEnvironment environment, IBrowserProcesses processes, IAppLog log, TimeProvider? time = null, IToolAccess? toolAccess = null)
    {
        _environment = environment;
        _processes = processes;
        _log = log;
        // With no clock given, the system clock and local time zone are used.
        _time = time ?? TimeProvider.System;
        // With no access policy given, nothing is restricted, so Demand never blocks.
        _access = toolAccess ?? ToolAccess.Unrestricted;
    }

    /// <summary>What's installed and present, and which profiles exist.</summary>
    public IReadOnlyList<DetectedBrowser> Detect() => BrowserCatalog.Detect(_environment);

    /// <summary>Whether the browser is running right now for the given profiles.</summary>
    public BrowserRunState GetState(BrowserDefinition browser, IReadOnlyList<BrowserProfile> profiles)
        => _processes.GetState(browser, profiles)!;

    /// <summary>Asks the browser's windows to close, and reports how many it asked.</summary>
    /// <param name="browser">The browser whose windows to ask.</param>
    /// <returns>How many windows were asked to close.</returns>
    public int RequestClose(BrowserDefinition browser)
    {
        var asked = _processes.RequestClose(browser);
        _log.Info($"Browser cleanup: asked {asked} {browser.Name} window(s) to close, at the person's request.");
        return asked;
    }

    /// <summary>
    /// History is the only category whose format differs by engine. Cache and cookies share one
    /// cleaner each for every browser.
    /// </summary>
    private IDataCleaner Cleaner(DataCategory category, BrowserEngine engine) => category switch
    {
        DataCategory.Cache => _cache,
        DataCategory.Cookies => _cookies,
        DataCategory.History => engine == BrowserEngine.Firefox ? _firefoxHistory : _chromiumHistory,
        _ => throw new ArgumentOutOfRangeException(nameof(category))
    };

    // In a fixed order, not the order the flags were combined in, so the report reads the same every time.
    internal static IEnumerable<DataCategory> Each(DataCategory categories)
        => new[] { DataCategory.Cache, DataCategory.Cookies, DataCategory.History }.Where(c => categories.HasFlag(c));

    private readonly CacheCleaner _cache = new();
    private readonly CookieCleaner _cookies = new();
    private readonly ChromiumHistoryCleaner _chromiumHistory = new();
    private readonly FirefoxHistoryCleaner _firefoxHistory = new();

    public AnalysisReport Analyze(CleanupSelection selection, CancellationToken cancellationToken = default)
    {
        // Checked before anything is read, so a denied area does no analysis at all.
        _access.Demand(ToolArea.BrowserCleanup);

        // One moment is read once and used both to resolve the range and to stamp the report. The
        // range boundaries and the report time then agree, even across a midnight or DST change
        // during the run.
        var now = _time.GetLocalNow();
        // The range is resolved here only. Clean reuses the analysis range rather than resolving
        // it again, so a later run removes exactly the period that was shown.
        var range = selection.Range.Resolve(now, _time.LocalTimeZone);
        var running = new Dictionary<string, BrowserRunState>();
        var profiles = new List<ProfileAnalysis>();

        foreach (var profile in selection.Profiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The group is built for every profile but used only for the first one of each
            // browser. The state is cached per browser id, so each browser's processes are queried
            // once per analysis.
            var group = selection.Profiles.Where(p => p.Browser.Id == profile.Browser.Id).ToList();
            if (!running.TryGetValue(profile.Browser.Id, out var state))
                state = running[profile.Browser.Id] = _processes.GetState(profile.Browser, group)!;

            var categories = new List<CategoryAnalysis>();
            foreach (var category in Each(selection.Categories))
                categories.Add(SafeAnalyze(profile, category, range, cancellationToken));

            // The lock is checked per profile, separately from the per-browser run state. The
            // profile analysis gets both values.
            profiles.Add(new ProfileAnalysis(profile, state, BrowserLocks.IsProfileLocked(profile), categories));
        }

        _log.Info(FormattableString.Invariant($"Browser cleanup analyzed {profiles.Count} profile(s): {profiles.Count(r => r.CanClean)} ready, {profiles.Count(r => r.BrowserRunning)} with the browser running. Range: {selection.Range.Label}."));

        return new AnalysisReport(range, selection.Categories, profiles, now);
    }

    private CategoryAnalysis SafeAnalyze(BrowserProfile profile, DataCategory category, ResolvedRange range, CancellationToken cancellationToken)
    {
        try
        {
            return Cleaner(category, profile.Browser.Engine).Analyze(profile, range, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // One category that couldn't be read is marked unavailable rather than failing the whole run.
            _log.Warn($"Browser cleanup: {profile.Browser.Id}/{profile.Id} {category} couldn't be analyzed ({exception.GetType().Name}).");
            return new CategoryAnalysis { Category = category, Status = CategoryStatus.Unavailable, Summary = "Couldn't be checked" };
        }
    }

    /// <summary>
    /// Removes what was decided on, checking the browser's state again now rather than
    /// acting on what it was when the analysis ran. A profile whose browser was opened
    /// since is left untouched.
    /// </summary>
    public CleanupReport Clean(AnalysisReport analysis, CancellationToken cancellationToken = default)
    {
        // Demanded again rather than trusting that Analyze ran under the same rights.
        _access.Demand(ToolArea.BrowserCleanup);

        // UTC is used for the start and end stamps, so the duration is unaffected by local clock
        // changes during the cleanup.
        var started = _time.GetUtcNow();
        var profiles = new List<ProfileResult>();

        foreach (var analyzed in analysis.Profiles)
        {
            // Cancellation is only polled here. A token cancelled mid-profile reaches SafeClean,
            // which turns it into PartiallyCompleted for that category. The remaining profiles
            // then get the "Stopped" result.
            if (cancellationToken.IsCancellationRequested)
            {
                // Stopping is between profiles, never inside one: what's left wasn't started.
                profiles.Add(new ProfileResult(analyzed.Profile, Array.Empty<CategoryResult>(), "Stopped before this profile."));
                continue;
            }

            var profile = analyzed.Profile;

            // This is the state from the analysis. A browser already running then is skipped
            // without a new check, even if it has closed since. Only profiles that were closed at
            // analysis time get the fresh check below.
            if (analyzed.BrowserRunning)
            {
                profiles.Add(new ProfileResult(profile, Array.Empty<CategoryResult>(), $"{profile.Browser.Name} was running, so nothing was changed in this profile."));
                continue;
            }

            // Firefox is judged by its profile lock alone; other browsers by their processes or the lock.
            var state = _processes.GetState(profile.Browser, analysis.Profiles.Where(p => p.Profile.Browser.Id == profile.Browser.Id).Select(p => p.Profile).ToList())!;
            if (profile.Browser.Engine == BrowserEngine.Firefox
                ? BrowserLocks.IsProfileLocked(profile)
                : state.IsRunning
                    || BrowserLocks.IsProfileLocked(profile))
            {
                // An analysis can outlive the browser that produced it.
                profiles.Add(new ProfileResult(profile, Array.Empty<CategoryResult>(), $"{profile.Browser.Name} was opened again after the check, so nothing was changed in this profile."));
                continue;
            }

            var results = new List<CategoryResult>();
            foreach (var category in analyzed.Categories)
            {
                // Ready and Empty come from the analysis and are not re-checked. An Empty category
                // is reported as Completed without touching the profile. Unavailable or any other
                // status is reported as skipped, with the analysis summary as its reason.
                results.Add(category.Status switch
                {
                    CategoryStatus.Ready => SafeClean(profile, category.Category, analysis.Range, cancellationToken),

                    CategoryStatus.Empty => new CategoryResult { Category = category.Category, Outcome = CleanupOutcome.Completed, Summary = "Nothing to remove." },

                    _ => new CategoryResult { Category = category.Category, Outcome = CleanupOutcome.Skipped, Summary = category.Summary.EndsWith('.') ? category.Summary : $"{category.Summary}." }
                });
            }

            profiles.Add(new ProfileResult(profile, results, null));

            // One line per category the profile attempted.
            foreach (var result in results)
                _log.Info(FormattableString.Invariant($"Browser cleanup: {profile.Browser.Id}/{profile.Id} {result.Category}: {result.Outcome}, {result.ItemsRemoved} item(s), {result.BytesRecovered} bytes recovered, {result.Notes.Count} note(s)."));
        }

        return new CleanupReport(analysis.Range, analysis.Categories, profiles, started, _time.GetUtcNow());
    }

    private CategoryResult SafeClean(BrowserProfile profile, DataCategory category, ResolvedRange range, CancellationToken cancellationToken)
    {
        try
        {
            return Cleaner(category, profile.Browser.Engine).Clean(profile, range, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return new CategoryResult { Category = category, Outcome = CleanupOutcome.PartiallyCompleted, Summary = "Stopped part-way. What was already removed stays removed." };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _log.Warn($"Browser cleanup: {profile.Browser.Id}/{profile.Id} {category} failed ({exception.GetType().Name}).");
            return new CategoryResult { Category = category, Outcome = CleanupOutcome.Failed, Summary = "This couldn't be completed because Windows reported an error. Nothing more was changed." };
        }
    }
}
