/*
 * Builds the Home page's summary card by reading the metrics, history, plan, settings,
 * scheduled-task and Defender services and turning their data into display strings, and sends
 * every action to another page through NavigationRequests. The constructor subscribes to each
 * service's change event and routes the handler through OnUi, so background notifications refresh
 * only the part of the card they affect. OnNavigatedToAsync fills the whole card synchronously,
 * restarts the live CPU and memory timer, and then awaits the Defender reading, which is cached
 * for five minutes in _securityReadAt. OnNavigatedFrom stops the timer, so live sampling runs only
 * while the page is shown.
 */
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Core.Diagnostics;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.History;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Licensing;
using Miravex.PcCare.Reminders.Scheduling;
using Miravex.PcCare.Scheduling;
using Miravex.PcCare.Security.Defender;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// The Home page: a calm, at-a-glance summary card (greeting · date/time ·
/// storage with a visual gauge · live CPU/memory · last cleanup · security ·
/// next maintenance) followed by the headline actions. It reads and formats
/// data the services already provide, and it hands every action off to the
/// page that owns it.
/// </summary>
public sealed class OverviewViewModel : PageViewModel
{
    public const string ScanPcExplanation =
        "Looks for old temporary files in a short list of folders in your account. Nothing is deleted until you review the list and confirm. Security scans are separate: see Security.";

    /// <summary>The one phrasing for Cleanup, shared by every entry point to it.</summary>
    public const string CleanupLine = "Find old temporary files you can remove. You review everything before anything is deleted.";

    /// <summary>
    /// Saved security readings are reused for this long, so coming and going
    /// between tabs doesn't re-read Defender every time.
    /// </summary>
    private static readonly TimeSpan SecurityCacheLife = TimeSpan.FromMinutes(5);

    private readonly ISystemMetrics _metrics;
    private readonly IHistoryStore _history;
    private readonly PlanStatus _plan;
    private readonly AccountService _account;
    private readonly LicenseService _license;
    private readonly ISettingsStore _settings;
    private readonly IScheduledTaskService _tasks;
    private readonly DefenderService _defender;
    private readonly ScanCleanViewModel _scanClean;
    private readonly NavigationRequests _navigation;
    private readonly ReminderStore _reminders;
    private readonly IAppLog _log;
    /// <summary>
    /// Drives the live processor and memory line, and only runs between OnNavigatedToAsync and
    /// OnNavigatedFrom.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// When the last Defender reading was stored; null means there is no cached reading, so the
    /// next RefreshSecurityAsync call goes to Defender.
    /// </summary>
    private DateTimeOffset? _securityReadAt;

    public OverviewViewModel(
        ISystemMetrics metrics, IHistoryStore history, PlanStatus plan,
        AccountService account, LicenseService license, ISettingsStore settings, IScheduledTaskService tasks,
        DefenderService defender, SecurityScanController scans,
        ScanCleanViewModel scanClean, NavigationRequests navigation,
        MessageCardViewModel message, PlacementsViewModel placements,
        ReminderStore reminders,
        IAppLog log)
    {
        _reminders = reminders;
        Message = message;
        Placements = placements;
        _metrics = metrics;
        _history = history;
        _plan = plan;
        _account = account;
        _license = license;
        _settings = settings;
        _tasks = tasks;
        _defender = defender;
        _scanClean = scanClean;
        _navigation = navigation;
        _log = log;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The first tick comes one second after the page opens, then each tick sets the interval
        // to two seconds. OnNavigatedToAsync puts it back to one second, so every visit starts
        // with a quick first sample.
        _timer.Tick += (_, _) => { _timer.Interval = TimeSpan.FromSeconds(2); SampleLive(); };

        // Enabled only while the Scan & Clean page isn't already busy, so Home can't start a
        // second scan on top of a running one.
        ScanPcCommand = new AsyncRelayCommand(ScanPcAsync, () => !_scanClean.IsBusy);
        GoToHistoryCommand = new RelayCommand(navigation.Go<HistoryViewModel>);
        GoToSecurityCommand = new RelayCommand(navigation.Go<SecurityToolsViewModel>);
        GoToScheduleCommand = new RelayCommand(navigation.Go<ScheduleViewModel>);
        ViewPlansCommand = new RelayCommand(navigation.Go<SubscriptionViewModel>);
        StartTrialOrSubscribeCommand = new RelayCommand(navigation.Go<SubscriptionViewModel>);
        // The card isn't hidden here. Dismissing changes the license state, and the license
        // Changed event then reaches RefreshPlan, which raises ShowTrialEndedNotice.
        DismissTrialNoticeCommand = new RelayCommand(() => _license.DismissTrialNotice());
        // Same pattern as the trial notice: the reminders SettingsChanged handler below raises
        // ShowQuietHoursNotice once the dismissal is stored.
        DismissQuietHoursNoticeCommand = new RelayCommand(() => _reminders.DismissQuietHoursNotice());
        // GoToSettings raises the tab request before it switches pages, so Settings already knows
        // to open the Notifications tab at the Timing section when it appears.
        ReviewDoNotDisturbCommand = new RelayCommand(
            () => navigation.GoToSettings(tab: SettingsHelpViewModel.NotificationsTab, section: SettingsHelpViewModel.TimingSection));
        _reminders.SettingsChanged += (_, _) => OnUi(() => Raise(nameof(ShowQuietHoursNotice)));
        // Clearing the timestamp means the next security read skips the five-minute cache.
        // RefreshAll itself doesn't read Defender.
        RefreshCommand = new RelayCommand(() => { _securityReadAt = null; RefreshAll(); });

        // These events can arrive off the UI thread, so each refresh is posted through OnUi before
        // it touches bound properties.
        _history.Changed += (_, _) => OnUi(RefreshHistory);
        _plan.Changed += (_, _) => OnUi(RefreshPlan);
        _account.Changed += (_, _) => OnUi(RefreshPlan);
        _license.Changed += (_, _) => OnUi(RefreshPlan);
        // Any finished Defender operation (a scan just from this page, or a
        // signature update from the Security tab) makes the reading stale.
        scans.OperationFinished += (_, _) => OnUi(() => { _securityReadAt = null; _ = RefreshSecurityAsync(); });
    }

    public override bool RequiresToolAccess => false;
    public override string Title => "Overview";
    public override string Subtitle => "Your computer at a glance.";
    public override string Glyph => "\uE80F";
    public override string Group => "Home";
    public override bool ShowHeader => false;
    public override ICommand RefreshCommand { get; }

    /// <summary>The rotating in-app message card shown at the top.</summary>
    public MessageCardViewModel Message { get; }

    /// <summary>Featured placements loaded for Home.</summary>
    public PlacementsViewModel Placements { get; }

    public PlanStatus Plan => _plan;
    /// <summary>
    /// The three states in which tools are locked. ShowTrialEndedNotice checks this so the lock
    /// card and the trial-ended notice never show together.
    /// </summary>
    public bool ShowLockCard => _plan.State is PlanState.NotActivated
        or PlanState.Expired
        or PlanState.RegisteredElsewhere;
    /// <summary>Home's card button matches what the lock message actually says.</summary>
    public string LockCardButton => _plan.State switch
    {
        PlanState.NotActivated => "Start my 7-day trial",
        PlanState.RegisteredElsewhere => "See details",
        _ => "See plans"
    };
    public ICommand StartTrialOrSubscribeCommand { get; }

    // ── Summary card ─────────────────────────────────────────────────────

    public string Greeting
    {
        get;
        private set => Set(ref field, value);
    } = "";
    public string TodayText
    {
        get;
        private set => Set(ref field, value);
    } = "";

    public bool IsPremium => _plan.HasAccess;
    /// <summary>
    /// Only meaningful while IsPremium is true; the text depends on nothing but IsTrial.
    /// </summary>
    public string PremiumBadgeText => _plan.IsTrial ? "7-day trial" : "Subscribed";
    /// <summary>The badge's long spoken form: trial-ending is surfaced, not hidden by the short label.</summary>
    public string PremiumBadgeName => _plan.IsTrial && _plan.TrialEndsAt is { } ends
        ? "7-day trial, ends " + Format.ShortDate(ends)
        : "Subscription active";
    /// <summary>
    /// The trial-ended notice gives way to the lock card whenever the lock card is showing.
    /// </summary>
    public bool ShowTrialEndedNotice => _license.View.ShowTrialEndedNotice && !ShowLockCard;
    /// <summary>The lock card's full body, state-aware like the other Access surfaces.</summary>
    public string LockCardText => _plan.State == PlanState.Expired && _plan.IsTrialExpired
        ? "Subscribe to keep using the tools. Your settings are saved and nothing was charged."
        : _plan.LockMessage;
    /// <summary>
    /// If the license view has no end date, the " on …" part is left out, giving "Your 7-day trial
    /// ended. Subscribe…".
    /// </summary>
    public string TrialEndedText => "Your 7-day trial ended"
        + (_license.View.TrialEndsAt is { } trialEnd ? " on " + Format.ShortDate(trialEnd) : "")
        + ". Subscribe to continue using Miravex PC Care's tools. Your settings have been saved, and nothing was charged.";
    public ICommand ViewPlansCommand { get; }
    public ICommand DismissTrialNoticeCommand { get; }

    /// <summary>
    /// Stays visible for as long as the reminder settings hold a quiet-hours notice.
    /// </summary>
    public bool ShowQuietHoursNotice => _reminders.Settings.QuietHoursNotice is not null;
    public ICommand DismissQuietHoursNoticeCommand { get; }
    public ICommand ReviewDoNotDisturbCommand { get; }
    public const string QuietHoursNoticeText =
        "Quiet hours have been replaced by Do Not Disturb. Because you had set your own quiet hours, it's on: optional reminder pop-ups and promotional notifications are held.";

    public string DriveTitle
    {
        get;
        private set => Set(ref field, value);
    } = "";
    public string DriveFreeText
    {
        get;
        private set => Set(ref field, value);
    } = "";
    public string DriveTotalText
    {
        get;
        private set => Set(ref field, value);
    } = "";
    /// <summary>The gauge's fill, 0–100, bound straight into the bar's width.</summary>
    public double DriveUsedPercent
    {
        // Uses the explicit backing field declared at the end of the class.
        get => _driveUsedPercent;
        private set => Set(ref _driveUsedPercent, value);
    }
    public bool IsDriveLow
    {
        get => _isDriveLow;
        private set => Set(ref _isDriveLow, value);
    }
    /// <summary>
    /// "Storage on Drive C (OS): 416 GB used, 528 GB free, of 928 GB" — the whole
    /// block as one sentence, with the reading time, for assistive tech.
    /// </summary>
    public string DriveAccessibleName => $"Storage on {DriveTitle}: {DriveUsedText}, {DriveFreeShort}, {DriveTotalText}. {DriveReadAt}";
    public string DriveUsedText
    {
        get;
        private set => Set(ref field, value);
    } = "";
    public string DriveFreeShort
    {
        get;
        private set => Set(ref field, value);
    } = "";
    public string DriveReadAt
    {
        get;
        private set => Set(ref field, value);
    } = "";
    public string DriveLowText => "Space is low. Cleanup can help.";

    /// <summary>"Last cleanup today · 4.2 GB recovered", or the at-zero phrasing.</summary>
    public string LastCleanupLine => CleanupWhen == "Not yet"
        ? "No cleanup yet"
        : $"Last cleanup {CleanupWhen.ToLowerInvariant()} · {CleanupDetail}";

    public string LiveText
    {
        get;
        private set => Set(ref field, value);
    } = "";

    /// <summary>
    /// LastCleanupLine compares this value with "Not yet", so the text RefreshHistory assigns for
    /// "no cleanup" must stay exactly the same.
    /// </summary>
    public string CleanupWhen
    {
        get;
        private set => Set(ref field, value);
    } = "";
    public string CleanupDetail
    {
        get;
        private set => Set(ref field, value);
    } = "";

    /// <summary>
    /// Shows "Checking…" until the first RefreshSecurityAsync finishes. That method always assigns
    /// a headline, even when Defender fails.
    /// </summary>
    public string SecurityHeadline
    {
        get;
        private set => Set(ref field, value);
    } = "Checking…";
    public string SecurityDetail
    {
        get;
        private set => Set(ref field, value);
    } = "";

    public string NextMaintenance
    {
        get;
        private set => Set(ref field, value);
    } = "";
    public string NextMaintenanceDetail
    {
        get;
        private set => Set(ref field, value);
    } = "";

    /// <summary>
    /// RefreshHistory passes in at most 12 entries, so four to a page gives no more than three
    /// pages.
    /// </summary>
    public PagedList<RecentActivity> Recent { get; } = new(pageSize: 4);

    /// <summary>
    /// Both are computed from Recent, so RefreshHistory raises them by hand after Reset.
    /// </summary>
    public bool HasRecent => Recent.TotalCount > 0;
    public bool HasNoRecent => Recent.TotalCount == 0;

    // ── Actions ──────────────────────────────────────────────────────────

    public AsyncRelayCommand ScanPcCommand { get; }
    public ICommand GoToHistoryCommand { get; }
    public ICommand GoToSecurityCommand { get; }
    public ICommand GoToScheduleCommand { get; }

    public override async Task OnNavigatedToAsync()
    {
        // Done before the await, so every synchronous part of the card is filled before the slower
        // Defender call begins.
        RefreshAll();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Start();
        Message.SetVisible(true);
        // Skipped while a reading less than five minutes old is cached.
        await RefreshSecurityAsync();
    }

    public override void OnNavigatedFrom()
    {
        // Stopping here means the two-second sampling costs nothing while another page is shown.
        _timer.Stop();
        Message.SetVisible(false);
    }

    private async Task ScanPcAsync()
    {
        // Switches pages first, so the scan's progress appears on its own page. If the scan
        // command can't run (for example, it is already busy), the user simply lands on that page.
        _navigation.Go<ScanCleanViewModel>();
        if (_scanClean.ScanCommand.CanExecute(null))
        {
            await _scanClean.ScanCommand.ExecuteAsync(null);
        }
    }

    // ── Refresh ──────────────────────────────────────────────────────────

    private void RefreshAll()
    {
        // Uses the user's culture for names and order, e.g. "Monday, May 18" in English.
        TodayText = DateTime.Now.ToString("dddd, MMMM d", CultureInfo.CurrentCulture);

        RefreshPlan();
        RefreshDrives();
        _metrics.SampleCpuPercent(); // prime the delta so the next tick is real
        SampleLive();
        RefreshHistory();
        RefreshSchedule();
    }

    private void RefreshPlan()
    {
        // Rebuilt here because it depends on the time of day, the profile name and whether the
        // user has access.
        Greeting = Greetings.For(DateTime.Now, _account.Profile?.Name, _plan.HasAccess);
        Raise(
            nameof(IsPremium),
            nameof(PremiumBadgeText),
            nameof(PremiumBadgeName),
            nameof(ShowTrialEndedNotice),
            nameof(TrialEndedText),
            nameof(ShowLockCard),
            nameof(LockCardButton),
            nameof(LockCardText));
        // The maintenance line depends on the plan too, and can change the
        // moment the trial ends, hence this being here and not just on refresh.
        RefreshSchedule();
    }

    private void RefreshDrives()
    {
        IReadOnlyList<DriveSpace> drives = _metrics.GetFixedDrives();
        // Example: a system directory of C:\Windows\system32 gives the root "C:\", which is
        // trimmed to "C:" and then matched against each drive's Name without regard to case. If
        // nothing matches, the first drive reported is used.
        string systemRoot = (Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\');
        DriveSpace? system = drives.FirstOrDefault(d => d.Name.Equals(systemRoot, StringComparison.OrdinalIgnoreCase))
            ?? drives.FirstOrDefault();

        // No fixed drives were reported. Only the title, free, total and gauge values are
        // replaced; the used text, short free text, reading time and low flag keep their earlier
        // values.
        if (system == null)
        {
            DriveTitle = "Storage";
            DriveFreeText = "Not available";
            DriveTotalText = "Windows didn't report any drives.";
            DriveUsedPercent = 0;
            Raise(nameof(DriveAccessibleName));
            return;
        }

        string name = string.IsNullOrWhiteSpace(system.Label) ? "Local Disk" : system.Label;
        DriveTitle = $"Drive {system.Name} ({name})";
        DriveFreeText = $"{Format.Bytes(system.FreeBytes)} free";
        DriveTotalText = $"of {Format.Bytes(system.TotalBytes)}";
        // Clamped at zero so a drive that reports more free than total space never shows a
        // negative used amount.
        DriveUsedText = $"{Format.Bytes(Math.Max(0, system.TotalBytes - system.FreeBytes))} used";
        DriveFreeShort = $"{Format.Bytes(system.FreeBytes)} free";
        DriveReadAt = $"Read at {DateTime.Now:h:mm tt}";
        DriveUsedPercent = system.UsedFraction * 100;
        // Low means under 10 % free. For example, 80 GB free of 928 GB is about 8.6 %, which
        // counts as low. A drive reporting zero total size is never marked low.
        IsDriveLow = system.TotalBytes > 0 && (double)system.FreeBytes / system.TotalBytes < 0.10;
        Raise(nameof(DriveAccessibleName));
    }

    private void SampleLive()
    {
        // Returns null when there's no delta to measure yet. The last good value in _cpu is kept,
        // and "…" shows until the first real reading.
        double? cpu = _metrics.SampleCpuPercent();
        if (cpu.HasValue)
        {
            _cpu = cpu.Value.ToString("N0", CultureInfo.CurrentCulture) + "%";
        }

        MemorySnapshot? memory = _metrics.GetMemory();
        if (memory != null)
        {
            _memory = Format.Percent(memory.UsedFraction);
        }

        LiveText = $"Processor {_cpu ?? "…"} · memory {_memory ?? "…"} · "
            + DateTime.Now.ToString("h:mm:ss tt", CultureInfo.CurrentCulture);
    }

    private void RefreshHistory()
    {
        IReadOnlyList<HistoryEntry> history = _history.LoadAll();
        DateTimeOffset now = DateTimeOffset.Now;

        // Takes the first non-cancelled cleanup in the order LoadAll returns, so a cancelled
        // cleanup never counts as the last one.
        HistoryEntry? lastCleanup = history.FirstOrDefault(e => e.IsCleanup && !e.Cancelled);
        if (lastCleanup == null)
        {
            CleanupWhen = "Not yet";
            CleanupDetail = "Scan PC finds old temporary files you can remove.";
        }
        else
        {
            CleanupWhen = Format.Relative(lastCleanup.FinishedAt, now);
            string automatic = lastCleanup.Kind == HistoryEntryKind.ScheduledCleanup ? " (automatic)" : "";
            // A cleanup that freed zero bytes still counts as a cleanup, e.g. "Last cleanup today
            // · Nothing needed removing (automatic)".
            CleanupDetail = lastCleanup.BytesFreed > 0
                ? $"{Format.Bytes(lastCleanup.BytesFreed)} recovered{automatic}"
                : $"Nothing needed removing{automatic}";
        }
        Raise(nameof(LastCleanupLine));

        var activity = new List<RecentActivity>();
        // Caps the list at 12 entries, which is three pages of four.
        foreach (HistoryEntry item in history.Take(12))
        {
            // Entries that freed space report what was recovered. Other entries report what the
            // scan found, e.g. "1.2 GB of old files found", or "nothing to remove" when
            // EligibleFiles is zero.
            string detail = item.FreedSpace
                ? item.BytesFreed > 0 ? $"{Format.Bytes(item.BytesFreed)} recovered" : "nothing removed"
                : item.EligibleFiles > 0 ? $"{Format.Bytes(item.EligibleBytes)} of old files found" : "nothing to remove";
            activity.Add(new RecentActivity(
                item.KindDisplay + (item.Cancelled ? " (cancelled)" : ""),
                detail,
                Format.Relative(item.FinishedAt, now)));
        }
        Recent.Reset(activity);
        Raise(nameof(HasRecent), nameof(HasNoRecent));
    }

    private void RefreshSchedule()
    {
        // Without access the card says "Not scheduled" even when the schedule setting is on. The
        // detail line tells apart "no plan" and "turned off".
        if (!_plan.HasAccess || !_settings.Current.Schedule.Enabled)
        {
            NextMaintenance = "Not scheduled";
            NextMaintenanceDetail = _plan.HasAccess
                ? "Automatic cleanup is off."
                : "Needs an active trial or subscription.";
            return;
        }

        try
        {
            // Only these three exception types are caught and logged. Any other failure from the
            // task service propagates to the caller.
            DateTime? next = _tasks.GetStatus().NextRunTime;
            if (next is { } run)
            {
                DateTimeOffset local = new DateTimeOffset(run).ToLocalTime();
                NextMaintenance = local.ToString("ddd d MMM, h:mm tt", CultureInfo.CurrentCulture);
                NextMaintenanceDetail = "Automatic cleanup";
                return;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            _log.Warn("Schedule status couldn't be read: " + ex.Message);
        }

        // Reached when the task reports no next run time or its status couldn't be read: the
        // schedule is on, but no time can be shown.
        NextMaintenance = "Scheduled";
        NextMaintenanceDetail = "Windows didn't report the next run time.";
    }

    private async Task RefreshSecurityAsync()
    {
        // Example: a reading taken three minutes ago is reused, while one taken six minutes ago is
        // read again.
        if (_securityReadAt is { } read && DateTimeOffset.Now - read < SecurityCacheLife)
        {
            return;
        }

        DefenderStatus status;
        try
        {
            status = await _defender.GetStatusAsync();
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or InvalidOperationException or TimeoutException)
        {
            // A backstop so the Overview never sits on "Checking…".
            _log.Warn("Security status couldn't be read for the Overview: " + ex.Message);
            status = DefenderStatus.Unavailable("Microsoft Defender's status couldn't be read.");
        }

        // Stamped even when the status is Unavailable, so a failed read is also reused for five
        // minutes and not retried on every visit.
        _securityReadAt = DateTimeOffset.Now;
        var line = Describe(status);
        SecurityHeadline = line.Headline;
        SecurityDetail = line.Detail;
    }

    /// <summary>
    /// Home's security line: "Full scan · 18 May, 10:03 am" with
    /// "Scan provider: MS Defender Antivirus" beneath.
    /// </summary>
    internal static (string Headline, string Detail) Describe(DefenderStatus status)
    {
        // Both "not running" and "unreadable" give the same headline; only the detail says which
        // one it was.
        if (status.Availability is DefenderAvailability.NotRunning or DefenderAvailability.Unavailable)
        {
            return ("Not available", status.Availability == DefenderAvailability.NotRunning
                ? "Microsoft Defender isn't your active antivirus on this PC."
                : "Microsoft Defender's status couldn't be read.");
        }

        // Scan times Defender doesn't know about become null, so "never scanned" and "unknown" are
        // treated the same.
        DateTimeOffset? quick = status.LastQuickScanEnd.IsKnown ? status.LastQuickScanEnd.Value : null;
        DateTimeOffset? full = status.LastFullScanEnd.IsKnown ? status.LastFullScanEnd.Value : null;
        if (quick == null && full == null)
        {
            return ("Not available", "Microsoft Defender hasn't recorded a scan yet.");
        }

        // Whichever happened most recently is what "Last scan" means; the label
        // says which kind it was.
        bool fullIsLatest = full != null && (quick is not { } q || full.Value >= q);
        // Example: a quick scan on 18 May and a full scan on 17 May give "Quick scan · 18 May, …".
        // If both finished at the same instant, the full scan wins because of the >= comparison.
        DateTimeOffset when = (fullIsLatest ? full : quick)!.Value.ToLocalTime();
        string headline = $"{(fullIsLatest ? "Full scan" : "Quick scan")} · " + when.ToString("d MMM, h:mm tt", CultureInfo.CurrentCulture);
        return (headline, "Scan provider: MS Defender Antivirus");
    }

    // ── State ────────────────────────────────────────────────────────────

    private double _driveUsedPercent;
    /// <summary>
    /// Hold the last formatted readings between ticks, so a sample that returns null keeps the
    /// previous figure.
    /// </summary>
    private string? _cpu;
    private string? _memory;
    private bool _isDriveLow;
}
