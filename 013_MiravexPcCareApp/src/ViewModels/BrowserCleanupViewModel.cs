using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Browsers;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.History;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// Removes unwanted data from web browsers, one profile at a time: cached
/// files, cookies and, only if chosen, browsing history.
/// </summary>
/// <remarks>
/// Driven by <see cref="BrowserCleanupService"/>. Nothing is closed without
/// asking first, and nothing is removed until the owner has reviewed and
/// confirmed exactly what will go.
/// </remarks>
public sealed partial class BrowserCleanupViewModel : PageViewModel
{
    /// <inheritdoc />
    public override string Title => "Browser Cleanup";
    /// <inheritdoc />
    public override string Subtitle => "Clear temporary website files and, only if you choose, cookies or history.";
    /// <inheritdoc />
    public override string Glyph => "\uE774";
    /// <inheritdoc />
    public override string Group => "Clean and maintain";

    /// <summary>Label PC Care gives cached browser files.</summary>
    public const string CacheLabel = "Cached files";
    /// <summary>Label PC Care gives cookies.</summary>
    public const string CookiesLabel = "Cookies";
    /// <summary>Label PC Care gives browsing history.</summary>
    public const string HistoryLabel = "Browsing history";

    /// <summary>Explains what each kind of data is, without alarming the owner.</summary>
    public const string CacheHint = "Temporary website files.";
    /// <summary>See <see cref="CacheHint"/>.</summary>
    public const string CookiesHint = "May sign you out of websites.";
    /// <summary>See <see cref="CacheHint"/>.</summary>
    public const string HistoryHint = "Removes your record of visited pages.";

    /// <summary>
    /// Explains that the date range applies to browsing history only.
    /// </summary>
    public const string RangeNote =
        "The date range applies to browsing history only. Cached files and " +
        "cookies are always removed for all time, because browsers don't " +
        "reliably record when each was last used.";

    /// <summary>Shown wherever cookies are offered.</summary>
    public const string CookiesWarning =
        "Removing cookies signs you out of websites and removes website " +
        "preferences, such as language or items in a basket.";

    /// <summary>Shown wherever cookies or history are offered.</summary>
    public const string SyncNote =
        "If you're signed in to the browser with sync turned on, removing " +
        "history or cookies here can also remove them on your other devices, " +
        "or synced copies can come back from them. PC Care can't control sync.";

    /// <summary>Lists what cleaning never removes.</summary>
    public const string NeverTouched =
        "Always kept: saved passwords, bookmarks, autofill (addresses and form " +
        "entries), extensions, and downloaded files.";

    /// <summary>The number on the "All time" choice.</summary>
    private const int AllTimeChoice = 0;

    private readonly BrowserCleanupService _service;
    private readonly IHistoryStore _history;
    private readonly IDialogService _dialogs;
    private readonly IShellService _shell;
    private readonly StatusAnnouncer _status;
    private readonly IAppLog _log;

    private BrowserCleanupStep _step;
    private bool _includeCookies;
    private bool _includeHistory;
    private Choice<int> _historyChoice;
    private bool _isBusy;
    private AnalysisReport? _analysis;
    private string? _message;
    private bool _messageIsError;
    private BrowserOption? _detailBrowser;
    private bool _showTable;
    private bool _includeCache = true;
    private string _busyText = "";
    private string _defaultBrowserText = "";

    /// <summary>Gets the browsers found on the PC.</summary>
    public ObservableCollection<BrowserOption> Browsers { get; } = new();

    /// <summary>Gets one row per profile/data-type for the Review step.</summary>
    public ObservableCollection<ReviewRow> ReviewRows { get; } = new();

    /// <summary>Gets the browsers that must close before cleaning.</summary>
    public ObservableCollection<RunningBrowser> RunningBrowsers { get; } = new();

    /// <summary>Gets plain-English summary lines for the Review step.</summary>
    public ObservableCollection<string> ReviewLines { get; } = new();

    /// <summary>Gets the headline above the plain-English summary.</summary>
    public string ReviewHeadline { get; private set; } = "";

    /// <summary>Gets one row per profile/data-type for the Results step.</summary>
    public ObservableCollection<ResultRow> ResultRows { get; } = new();

    /// <summary>Gets the Results headline.</summary>
    public string ResultsHeadline { get; private set; } = "";

    /// <summary>Gets the grouped counts beneath the Results headline.</summary>
    public string ResultsCounts { get; private set; } = "";

    /// <summary>
    /// Creates the page.
    /// </summary>
    public BrowserCleanupViewModel(
        BrowserCleanupService service,
        IHistoryStore history,
        IDialogService dialogs,
        IShellService shell,
        StatusAnnouncer status,
        IAppLog log)
    {
        _service = service;
        _history = history;
        _dialogs = dialogs;
        _shell = shell;
        _status = status;
        _log = log;

        HistoryChoices = new[]
        {
            new Choice<int>("Last day", 1),
            new Choice<int>("Last 7 days", 7),
            new Choice<int>("Last 10 days", 10),
            new Choice<int>("All time", AllTimeChoice),
        };
        // Defaults to "Last 7 days", so a first visit never offers all-time history.
        _historyChoice = HistoryChoices[1];

        RefreshCommand = new RelayCommand(Refresh, () => !IsBusy && Step == BrowserCleanupStep.Browsers);
        NextCommand = new RelayCommand(() => Go(BrowserCleanupStep.Data),
            () => !IsBusy && SelectedProfileCount > 0);
        ReviewCommand = new AsyncRelayCommand(AnalyzeAsync, () => !IsBusy && CanAnalyze);
        BackCommand = new RelayCommand(Back,
            () => !IsBusy && Step is BrowserCleanupStep.Data or BrowserCleanupStep.Review);
        CleanCommand = new AsyncRelayCommand(CleanAsync, () => !IsBusy && ReadyCount > 0);
        StartOverCommand = new RelayCommand(StartOver, () => !IsBusy);
        RecheckCommand = new AsyncRelayCommand(AnalyzeAsync, () => !IsBusy);

        ShowBrowserDetailsCommand = new RelayCommand(
            p => DetailBrowser = p as BrowserOption,
            p => p is BrowserOption);
        CloseBrowserDetailsCommand = new RelayCommand(() => DetailBrowser = null);
        // The table is collapsed on every step change by Go, so it never carries over between
        // steps.
        ToggleTableCommand = new RelayCommand(() => ShowTable = !ShowTable);
        ManageDefaultBrowserCommand = new RelayCommand(() =>
            Report(_shell.OpenSettingsPage("ms-settings:defaultapps")
                ? "Opened Windows Settings, Default apps. Windows asks you there; PC Care never changes your default browser."
                : "Windows Settings couldn't be opened. Open Settings, then Apps, then Default apps."));

        // Fills the browser list at construction, so the first step has content before any
        // navigation.
        Refresh();
    }

    #region Steps ----------------------------------------------------------

    /// <summary>Gets which step is on screen.</summary>
    public BrowserCleanupStep Step
    {
        get => _step;
        private set
        {
            // Step visibility depends on both Step and IsBusy, so both setters re-raise the same
            // set of properties.
            if (!Set(ref _step, value)) return;
            RaiseSteps();
        }
    }

    /// <summary>True on the Browsers step.</summary>
    public bool IsBrowsersStep => Step == BrowserCleanupStep.Browsers && !IsBusy;

    /// <summary>True on the Data step.</summary>
    public bool IsDataStep => Step == BrowserCleanupStep.Data && !IsBusy;

    /// <summary>True on the Review step.</summary>
    public bool IsReviewStep => Step == BrowserCleanupStep.Review && !IsBusy;

    /// <summary>True on the Results step.</summary>
    public bool IsResultsStep => Step == BrowserCleanupStep.Results && !IsBusy;

    /// <summary>True where Back is offered: the Data and Review steps.</summary>
    public bool ShowBack => IsDataStep || IsReviewStep;

    /// <summary>Gets the progress indicator items, one per step.</summary>
    public IReadOnlyList<StepItem> Steps
    {
        get
        {
            string[] names = { "Browsers", "What to clean", "Review", "Clean" };
            int current = (int)Step;
            // Step numbers map onto the four names by index. Results is step 4, which is past the
            // last name, so its index is marked Done explicitly instead of Current.
            return names.Select((n, i) => new StepItem(
                    i + 1, n,
                    i < current || (Step == BrowserCleanupStep.Results && i == 3)
                        ? StepState.Done
                        : i == current ? StepState.Current : StepState.Upcoming,
                    names.Length))
                .ToList();
        }
    }

    /// <summary>Re-raises all step visibility at once.</summary>
    private void RaiseSteps()
    {
        Raise(nameof(IsBrowsersStep), nameof(IsDataStep), nameof(IsReviewStep),
            nameof(IsResultsStep), nameof(ShowBack), nameof(Steps),
            nameof(ShowBrowserCards), nameof(ShowBrowserDetails));
        // Command availability depends on Step, IsBusy and selection, none of which WPF tracks, so
        // commands are re-queried by hand.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Gets whether work is in progress.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            RaiseSteps();
        }
    }

    /// <summary>Gets the text shown while work is in progress.</summary>
    public string BusyText
    {
        get => _busyText;
        private set => Set(ref _busyText, value);
    }

    /// <summary>Gets the message shown to the owner, if any.</summary>
    public string? Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    /// <summary>Gets whether <see cref="Message"/> reports a problem.</summary>
    public bool MessageIsError
    {
        get => _messageIsError;
        private set => Set(ref _messageIsError, value);
    }

    #endregion

    #region Step 1: Browsers -----------------------------------------------

    /// <inheritdoc />
    public override ICommand RefreshCommand { get; }

    /// <summary>Gets the command that moves to the Data step.</summary>
    public ICommand NextCommand { get; }

    /// <summary>Gets the command that opens Windows' Default apps settings page.</summary>
    public ICommand ManageDefaultBrowserCommand { get; }

    /// <summary>
    /// Rebuilds the profile lists from what is on disk, keeping every profile
    /// the owner has already chosen.
    /// </summary>
    private void Refresh()
    {
        // Remember the profiles already chosen, so pressing Refresh, or
        // arriving back from the Review step, never resets what the owner
        // picked.
        var chosen = Browsers.SelectMany(b => b.Profiles)
            .Where(p => p.IsSelected)
            .Select(p => p.Profile.Key)
            .ToHashSet();

        string defaultId = BrowserLocator.DefaultBrowserId();

        Browsers.Clear();
        foreach (DetectedBrowser detected in _service.Detect())
        {
            string? executable = BrowserLocator.FindExecutable(detected.Definition);
            var option = new BrowserOption(
                detected,
                executable,
                detected.Definition.Id == defaultId,
                _shell,
                Report);

            foreach (ProfileOption profile in option.Profiles)
            {
                // A profile that has disappeared from disk is simply not restored. A newly found
                // profile starts unchosen.
                profile.IsSelected = chosen.Contains(profile.Profile.Key);
                // Any change to a profile's selection re-evaluates the counts, hints and command
                // states. The handler is attached to new objects on each rebuild.
                profile.PropertyChanged += (_, _) => RaiseSelection();
            }

            // Checks the running state now, on the Browsers step, so the owner learns before
            // reviewing that a browser will need to close.
            BrowserRunState state = _service.GetState(detected.Definition, detected.Profiles);
            option.IsRunning = state.IsRunning;
            option.State = !state.IsRunning
                ? "Closed"
                : state.OnlyInBackground
                    ? "Running in the background. It needs to close before cleaning; PC Care will ask first."
                    : "Open. It needs to close before cleaning; PC Care will ask first.";

            Browsers.Add(option);
        }

        // If no detected browser matches the Windows default, the text points to Settings instead
        // of naming a browser.
        BrowserOption? defaultOption = Browsers.FirstOrDefault(b => b.IsDefault);
        DefaultBrowserText = defaultOption == null
            ? "Your default browser is chosen in Windows Settings."
            : $"Your default browser: {defaultOption.Name}.";
        Raise(nameof(NoBrowsers));
        RaiseSelection();
    }

    /// <summary>Gets whether any browser was found.</summary>
    public bool NoBrowsers => Browsers.Count == 0;

    /// <summary>Gets plain-English text about the PC's default browser.</summary>
    public string DefaultBrowserText
    {
        get => _defaultBrowserText;
        private set => Set(ref _defaultBrowserText, value);
    }

    /// <summary>Gets how many profiles the owner has chosen.</summary>
    public int SelectedProfileCount =>
        Browsers.Sum(b => b.Profiles.Count(p => p.IsSelected));

    /// <summary>Gets a hint under the profile lists: "1 browser(s) chosen." or why not.</summary>
    public string SelectionHint => SelectedProfileCount == 0
        ? "Choose at least one browser."
        : $"{Browsers.Count(b => b.Profiles.Any(p => p.IsSelected)):N0} browser(s) chosen.";

    /// <summary>
    /// Gets whether the Browsers step is showing the card grid rather than one
    /// browser's detail page.
    /// </summary>
    public bool ShowBrowserCards => IsBrowsersStep && DetailBrowser == null;

    /// <summary>Gets whether a browser's detail page is showing.</summary>
    public bool ShowBrowserDetails => IsBrowsersStep && DetailBrowser != null;

    /// <summary>Gets or sets the browser whose detail page is showing; null shows the cards.</summary>
    public BrowserOption? DetailBrowser
    {
        get => _detailBrowser;
        private set
        {
            if (!Set(ref _detailBrowser, value)) return;
            Raise(nameof(ShowBrowserCards), nameof(ShowBrowserDetails));
        }
    }

    /// <summary>Gets the command that opens a browser's detail page.</summary>
    public ICommand ShowBrowserDetailsCommand { get; }

    /// <summary>Gets the command that returns to the card grid.</summary>
    public ICommand CloseBrowserDetailsCommand { get; }

    /// <summary>Gets whether the details table behind the summary is expanded.</summary>
    public bool ShowTable
    {
        get => _showTable;
        set
        {
            if (!Set(ref _showTable, value)) return;
            Raise(nameof(TableButtonText));
        }
    }

    /// <summary>Gets the text for the toggle that shows or hides the details table.</summary>
    public string TableButtonText => ShowTable ? "Hide details" : "Details";

    /// <summary>Gets the command that shows or hides the details table.</summary>
    public ICommand ToggleTableCommand { get; }

    #endregion

    #region Step 2: What to clean --------------------------------------------

    /// <summary>Gets or sets whether to include cached files.</summary>
    public bool IncludeCache
    {
        get => _includeCache;
        set { if (Set(ref _includeCache, value)) RaiseSelection(); }
    }

    /// <summary>Gets or sets whether to include cookies.</summary>
    public bool IncludeCookies
    {
        get => _includeCookies;
        set { if (Set(ref _includeCookies, value)) RaiseSelection(); }
    }

    /// <summary>Gets or sets whether to include browsing history.</summary>
    public bool IncludeHistory
    {
        get => _includeHistory;
        set { if (Set(ref _includeHistory, value)) RaiseSelection(); }
    }

    /// <summary>Gets the date-range choices offered for browsing history.</summary>
    public IReadOnlyList<Choice<int>> HistoryChoices { get; }

    /// <summary>Gets or sets the date range chosen for browsing history.</summary>
    public Choice<int> HistoryChoice
    {
        get => _historyChoice;
        set { if (Set(ref _historyChoice, value)) RaiseSelection(); }
    }

    /// <summary>Gets the range the owner's choice resolves to for browsing history.</summary>
    public HistoryRange Range => HistoryChoice.Value == AllTimeChoice
        ? HistoryRange.AllTime
        : HistoryRange.LastDays(HistoryChoice.Value);

    /// <summary>
    /// Gets a plain-English statement of the range the owner will clean.
    /// </summary>
    public string RangePreview => Range.Resolve(DateTimeOffset.Now).Description;

    /// <summary>Gets the categories the owner has chosen.</summary>
    private DataCategory Categories =>
        (IncludeCache ? DataCategory.Cache : 0)
        | (IncludeCookies ? DataCategory.Cookies : 0)
        | (IncludeHistory ? DataCategory.History : 0);

    /// <summary>True once there is something to analyze.</summary>
    private bool CanAnalyze => SelectedProfileCount > 0 && Categories != 0;

    /// <summary>Gets the hint shown on the Data step.</summary>
    public string DataHint => Categories == 0
        ? "Choose at least one kind of data."
        : "Next, PC Care checks what's there. Nothing is removed yet.";

    /// <summary>Gets the command that moves from the Data step to the Review step.</summary>
    public ICommand ReviewCommand { get; }

    /// <summary>Gets the command that goes back a step.</summary>
    public ICommand BackCommand { get; }

    /// <summary>Re-raises everything that depends on the choice.</summary>
    private void RaiseSelection()
    {
        Raise(nameof(SelectedProfileCount), nameof(SelectionHint),
            nameof(DataHint), nameof(Range), nameof(RangePreview));
        CommandManager.InvalidateRequerySuggested();
    }

    #endregion

    #region Step 3: Review ---------------------------------------------------

    /// <summary>Gets whether any chosen browser is still open.</summary>
    public bool HasRunningBrowsers => RunningBrowsers.Count > 0;

    /// <summary>Gets how many profiles will be cleaned.</summary>
    public int ReadyCount => _analysis?.Ready.Count() ?? 0;

    /// <summary>Gets whether the warning about cookies should be shown.</summary>
    public bool ShowCookieWarning => _analysis?.Categories.HasFlag(DataCategory.Cookies) == true;

    /// <summary>Gets whether the warning about sync should be shown.</summary>
    public bool ShowSyncNote => _analysis != null &&
        (_analysis.Categories.HasFlag(DataCategory.History) ||
         _analysis.Categories.HasFlag(DataCategory.Cookies));

    /// <summary>Gets the command that performs the cleanup.</summary>
    public ICommand CleanCommand { get; }

    /// <summary>Gets the command that re-analyzes the chosen profiles.</summary>
    public ICommand RecheckCommand { get; }

    /// <summary>
    /// Measures what each chosen profile holds.
    /// </summary>
    private async Task AnalyzeAsync()
    {
        List<BrowserProfile> profiles = Browsers
            .SelectMany(b => b.Profiles)
            .Where(p => p.IsSelected)
            .Select(p => p.Profile)
            .ToList();

        // "Re-check" from Review keeps the data types and range that were
        // analysed before.
        CleanupSelection selection = Step == BrowserCleanupStep.Review && _analysis != null
            ? new CleanupSelection(profiles, _analysis.Categories, _analysis.Range.Range)
            : new CleanupSelection(profiles, Categories, Range);

        Message = null;
        BusyText = "Checking the chosen browsers. This only reads; nothing is removed…";
        IsBusy = true;
        _status.Announce("Checking browser data…");
        try
        {
            // The analysis runs off the UI thread. It reads only; nothing is removed here.
            _analysis = await Task.Run(() => _service.Analyze(selection, CancellationToken.None));
            ShowAnalysis(_analysis);
            Go(BrowserCleanupStep.Review);
            _status.Announce(ReviewHeadline);
        }
        catch (ToolsLockedException)
        {
            ShowLocked();
        }
        finally
        {
            // Cleared in finally, so the page leaves its busy state even if Analyze throws an
            // exception that isn't caught here.
            IsBusy = false;
        }
    }

    /// <summary>Fills the Review step in plain English.</summary>
    private void ShowAnalysis(AnalysisReport analysis)
    {
        ReviewRows.Clear();
        foreach (ProfileAnalysis profile in analysis.Profiles)
            ReviewRows.Add(new ReviewRow(
                profile.Profile.Browser.Name,
                profile.Profile.DisplayName,
                profile.Status,
                Cell(profile, DataCategory.Cache),
                Cell(profile, DataCategory.Cookies),
                Cell(profile, DataCategory.History),
                profile.CanClean));

        RunningBrowsers.Clear();
        foreach (BrowserRunState running in analysis.RunningBrowsers)
        {
            BrowserDefinition definition = running.Browser;
            // A browser counts as open only if one of its processes has a visible window.
            // Otherwise it is running in the background, and closing its windows won't stop it.
            bool open = running.Processes.Any(p => p.VisibleWindows > 0);

            // Firefox can hold a profile lock with no matching browser process, for example when
            // another program has the profile open. In that case there is no window to name, so
            // the reason says so.
            string reason = definition.Engine == BrowserEngine.Firefox && running.Processes.Count == 0
                ? "A chosen Firefox profile is in use by another program or a Firefox window."
                : open
                    ? $"{definition.Name} is open. Close it to clean it."
                    : $"{definition.Name} is running in the background (no windows are open).";

            RunningBrowsers.Add(new RunningBrowser(
                definition, reason, open, definition.BackgroundHelp,
                new AsyncRelayCommand(() => CloseBrowserAsync(definition), () => !IsBusy)));
        }

        List<ProfileAnalysis> ready = analysis.Ready.ToList();
        ReviewLines.Clear();
        if (analysis.Categories.HasFlag(DataCategory.Cache))
        {
            // Only profiles that can be cleaned, and only categories marked CanClean, count
            // towards the totals. A null byte count adds 0, so the figure never overstates what
            // will go.
            long bytes = ready.Sum(p => p.For(DataCategory.Cache) is { CanClean: true, ReclaimableBytes: { } b } ? b : 0);
            ReviewLines.Add($"{CacheLabel}: {Format.Bytes(bytes)} can be removed.");
        }
        if (analysis.Categories.HasFlag(DataCategory.Cookies))
        {
            long items = ready.Sum(p => p.For(DataCategory.Cookies) is { CanClean: true, Items: { } i } ? i : 0);
            ReviewLines.Add($"{CookiesLabel}: {items:N0} can be removed. You'll be signed out of websites.");
        }
        if (analysis.Categories.HasFlag(DataCategory.History))
        {
            long items = ready.Sum(p => p.For(DataCategory.History) is { CanClean: true, Items: { } i } ? i : 0);
            // Items counts visits and Groups counts distinct pages. For example, 120 visits to 35
            // pages gives "120 visits to 35 pages".
            long groups = ready.Sum(p => p.For(DataCategory.History) is { CanClean: true, Groups: { } g } ? g : 0);
            ReviewLines.Add($"{HistoryLabel} ({analysis.Range.Range.Label}): {items:N0} visits to {groups:N0} pages can be removed. {analysis.Range.Description}.");
        }
        ReviewHeadline = ready.Count == 0
            ? "Nothing can be cleaned right now. See below for why."
            : $"Ready to clean {ready.Count:N0} profile{(ready.Count == 1 ? "" : "s")}:";

        Raise(nameof(ReviewHeadline), nameof(ReadyCount), nameof(HasRunningBrowsers),
            nameof(ShowCookieWarning), nameof(ShowSyncNote));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>What a plan says about one kind of data, as a sentence.</summary>
    private static string Cell(ProfileAnalysis profile, DataCategory category)
    {
        CategoryAnalysis? item = profile.For(category);
        return item == null ? "Not chosen" : item.Summary;
    }

    /// <summary>
    /// Asks a running browser to close. Never forces it - the browser itself
    /// asks whether to save unsaved work. Confirms first.
    /// </summary>
    private async Task CloseBrowserAsync(BrowserDefinition browser)
    {
        bool confirmed = _dialogs.Confirm(
            $"Close {browser.Name}?",
            $"PC Care will ask {browser.Name} to close its windows, just like clicking the " +
            $"Close button. If a page has unsaved work, {browser.Name} may ask you what to do " +
            $"first. Nothing is forced to close.\n\nClose {browser.Name} now?");
        if (!confirmed) return;

        BusyText = $"Waiting for {browser.Name} to close…";
        IsBusy = true;
        string? stillRunning = null;
        try
        {
            int asked = _service.RequestClose(browser);
            List<BrowserProfile> profiles = Browsers
                .Where(b => b.Definition.Id == browser.Id)
                .SelectMany(b => b.Profiles)
                .Select(p => p.Profile)
                .ToList();

            bool closed = false;
            // Polls every 500 ms, up to 40 times, so a browser gets about 20 seconds to close. The
            // loop stops as soon as the state check reports it is no longer running, and it never
            // forces the browser to close.
            for (int i = 0; i < 40 && !closed; i++)
            {
                await Task.Delay(500);
                closed = !_service.GetState(browser, profiles).IsRunning;
            }

            // A zero from RequestClose means no window was asked to close, so the browser can only
            // be running in the background. Any other count means windows were asked, and they may
            // be waiting on the owner.
            if (!closed)
                stillRunning = asked == 0
                    ? $"{browser.Name} has no open window to close. {browser.BackgroundHelp}"
                    : $"{browser.Name} is still running. It may be asking you about open tabs or unsaved work, or it keeps running in the background. {browser.BackgroundHelp}";
        }
        finally
        {
            IsBusy = false;
        }

        // Re-analyses even when the browser didn't close, so the Review step always shows the
        // current running state. This call clears Message, which is why the still-running text is
        // set afterwards.
        await AnalyzeAsync();

        // Said after re-analysing, so the message is not wiped by the refresh.
        if (stillRunning != null)
        {
            Message = stillRunning;
            MessageIsError = true;
            _status.Announce(stillRunning);
        }
    }

    #endregion

    #region Step 4: Clean and Results ----------------------------------------

    /// <summary>Gets the command that starts over: back to the Browsers step.</summary>
    public ICommand StartOverCommand { get; }

    /// <summary>Asks for confirmation, then cleans.</summary>
    private async Task CleanAsync()
    {
        // Copied to a local first, so the analysis that was confirmed is the one that gets
        // cleaned, even if the field changes while the dialog is open.
        AnalysisReport? analysis = _analysis;
        if (analysis == null) return;

        // The confirmation repeats the Review lines word for word, so the owner confirms the same
        // totals they reviewed.
        string summary = string.Join("\n",
            ReviewLines.Select(l => $"  • {l}"));

        bool confirmed = _dialogs.Confirm(
            "Clean now?",
            "PC Care will permanently remove:\n" +
            $"{summary}\n\nThis can't be undone. " +
            $"{NeverTouched}" +
            (ShowCookieWarning ? $"\n\n{CookiesWarning}" : "") +
            "\n\nClean now?");
        if (!confirmed) return;

        BusyText = "Cleaning. Please keep the browsers closed…";
        IsBusy = true;
        _status.Announce("Cleaning browser data…");

        CleanupReport report;
        try
        {
            // Cleans the reviewed analysis, not a new one. Whatever the Review step counted is
            // what gets removed.
            report = await Task.Run(() => _service.Clean(analysis, CancellationToken.None));
        }
        catch (ToolsLockedException)
        {
            ShowLocked();
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Runs only after a successful clean. ShowResults fills the headline before Go switches
        // steps, and the headline is announced after that.
        ShowResults(report);
        Record(report);
        Go(BrowserCleanupStep.Results);
        _status.Announce(ResultsHeadline);
    }

    /// <summary>Fills the Results step.</summary>
    private void ShowResults(CleanupReport report)
    {
        ResultRows.Clear();
        foreach (ProfileResult profile in report.Profiles)
        {
            // A skipped profile gets one row covering all chosen data, because none of its
            // categories were attempted.
            if (profile.SkippedReason != null)
            {
                ResultRows.Add(new ResultRow(
                    profile.Profile.Browser.Name, profile.Profile.DisplayName,
                    "All chosen data", "Skipped", profile.SkippedReason));
                continue;
            }

            foreach (Browsers.CategoryResult outcome in profile.Categories)
            {
                string category = outcome.Category switch
                {
                    DataCategory.Cache => CacheLabel,
                    DataCategory.Cookies => CookiesLabel,
                    _ => HistoryLabel,
                };
                string detail = outcome.Notes.Count == 0
                    ? outcome.Summary
                    : $"{outcome.Summary} {string.Join(" ", outcome.Notes)}";
                ResultRows.Add(new ResultRow(
                    profile.Profile.Browser.Name, profile.Profile.DisplayName,
                    category, OutcomeText(outcome.Outcome), detail));
            }
        }

        List<Browsers.CategoryResult> all = report.Profiles.SelectMany(p => p.Categories).ToList();
        int failed = all.Count(c => c.Outcome is CleanupOutcome.Failed or CleanupOutcome.Blocked);
        // A skipped profile has a SkippedReason and no per-category results. It is counted once
        // here so it still shows in the totals. For example, one skipped profile plus two skipped
        // categories gives 3.
        int skipped = all.Count(c => c.Outcome == CleanupOutcome.Skipped) +
                      report.Profiles.Count(p => p.SkippedReason != null);

        ResultsHeadline = $"Done. Space recovered: {Format.Bytes(report.BytesRecovered)}.";
        ResultsCounts = skipped + failed == 0
            ? "Everything you chose was cleaned."
            : $"Some items weren't cleaned: {skipped:N0} skipped, {failed:N0} failed. See More details.";
        Raise(nameof(ResultsHeadline), nameof(ResultsCounts));
    }

    /// <summary>Locked; nothing was done.</summary>
    private void ShowLocked()
    {
        // Sets MessageIsError and announces the text for screen readers, as other messages do.
        Message = "Browser Cleanup needs an active trial or subscription. Nothing was removed.";
        MessageIsError = true;
        _status.Announce(Message);
    }

    private static string OutcomeText(CleanupOutcome outcome) => outcome switch
    {
        CleanupOutcome.Completed => "Completed",
        CleanupOutcome.PartiallyCompleted => "Partially completed",
        CleanupOutcome.Skipped => "Skipped",
        _ => "Failed",
    };

    #endregion

    private void Go(BrowserCleanupStep step)
    {
        // Every step change closes any browser detail page and collapses the table, so a step
        // never opens on a leftover view.
        DetailBrowser = null;
        ShowTable = false;
        Step = step;
        // Raised again even when Step hasn't changed, because the setter only raises on an actual
        // change.
        RaiseSteps();
    }

    /// <summary>
    /// Back from Review goes to Data. From Data it goes to Browsers, and the command allows Back
    /// only on those two steps.
    /// </summary>
    private void Back() => Go(Step == BrowserCleanupStep.Review
        ? BrowserCleanupStep.Data
        : BrowserCleanupStep.Browsers);

    private void StartOver()
    {
        // Clearing the analysis disables Clean and the Review warnings until a new analysis runs.
        // The chosen profiles are kept by Refresh.
        _analysis = null;
        Message = null;
        Refresh();
        Go(BrowserCleanupStep.Browsers);
    }

    private void Report(string message)
    {
        Message = message;
        MessageIsError = false;
        _status.Announce(message);
    }

    /// <inheritdoc />
    public override Task OnNavigatedToAsync()
    {
        // Rescans on arrival only on the Browsers step, so an in-progress review or result is
        // never rebuilt underneath the owner.
        if (Step == BrowserCleanupStep.Browsers && !IsBusy) Refresh();
        return Task.CompletedTask;
    }
}
