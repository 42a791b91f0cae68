/*
 * Runs the reminder check on a one-minute UI-thread timer. Each tick first raises any low-storage
 * alert, then builds a ReminderContext from the plan, the settings, the host's foreground and busy
 * callbacks and Windows notification availability. ReminderPolicy, working on the store's ledger,
 * returns at most one category to deliver plus the categories it held back. Held-back categories
 * are recorded as skipped. The delivered one becomes either a banner whose buttons later record
 * their own outcome, or a Windows notification that is recorded only once it was shown. Start must
 * be called on the UI thread, because the timer binds to the calling thread's dispatcher.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.ViewModels;
using Miravex.PcCare.Core.Concurrency;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Reminders.Maintenance;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Scheduling;
using Miravex.PcCare.Reminders.Upgrade;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// Delivers what <see cref="ReminderPolicy"/> decides: a banner in the window while it is in front,
/// otherwise a Windows notification. Every outcome goes to the ledger's outbox for the server. Low-storage
/// alerts are checked on the same beat.
/// </summary>
public sealed class ReminderHost : ObservableObject
{
    /// <summary>Cleanup slots stay open for an hour, so a check a minute never misses one.</summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Collaborators are set once in the constructor; _store both supplies the ledger for each
    /// decision and takes every recorded outcome.
    /// </summary>
    private readonly ReminderStore _store;
    private readonly PlanStatus _plan;
    private readonly SupportDirectory _support;
    private readonly INotificationSender _sender;
    private readonly NavigationRequests _navigation;
    private readonly SubscriptionViewModel _subscription;
    private readonly UpgradeReminderService _upgrade;
    private readonly LowStorageAlertService _alerts;
    private readonly ISecurityActivity _security;
    private readonly IAppLog _log;
    /// <summary>
    /// Backing field for Banner; each banner command except Settings clears it first, so the banner
    /// is gone before navigation or the store call.
    /// </summary>
    private ReminderBanner? _banner;
    /// <summary>
    /// Created on the first Start only, so calling Start again restarts the same timer instead of
    /// adding a second tick source.
    /// </summary>
    private DispatcherTimer? _timer;

    public ReminderHost(ReminderStore store, PlanStatus plan, SupportDirectory support, INotificationSender sender,
        NavigationRequests navigation, SubscriptionViewModel subscription, UpgradeReminderService upgrade,
        LowStorageAlertService alerts, ISecurityActivity security, IAppLog log)
    {
        _store = store;
        _plan = plan;
        _support = support;
        _sender = sender;
        _navigation = navigation;
        _subscription = subscription;
        _upgrade = upgrade;
        _alerts = alerts;
        _security = security;
        _log = log;
    }

    /// <summary>The reminder showing in the window, or null.</summary>
    public ReminderBanner? Banner
    {
        get => _banner;
        // Set reports a change only when the value differs, so HasBanner is raised just when a
        // banner appears, is replaced or goes away.
        private set { if (Set(ref _banner, value)) Raise(nameof(HasBanner)); }
    }

    public bool HasBanner => Banner is not null;

    /// <summary>Whether the window is in front. Unset (the notifications task) means it is not, so reminders go to Windows.</summary>
    public Func<bool>? IsForeground { get; set; }

    /// <summary>Whether a scan, cleanup or checkout is running, which holds reminders back.</summary>
    public Func<bool>? IsBusy { get; set; }

    /// <summary>Checks now and then once a minute on the UI thread.</summary>
    public void Start()
    {
        // Background priority lets input and rendering run before a tick;
        // Dispatcher.CurrentDispatcher ties the ticks to whichever thread calls Start.
        _timer ??= new DispatcherTimer(CheckEvery, DispatcherPriority.Background, (_, _) => Evaluate(), Dispatcher.CurrentDispatcher);
        _timer.Start();
        // The first check runs at once rather than a full minute after start.
        Evaluate();
    }

    /// <summary>The low-storage alerts, then one reminder decision and the delivery of whatever it chose.</summary>
    public void Evaluate()
    {
        // A failing storage check is only logged, so it never stops the reminder decision below.
        try
        {
            _alerts.CheckAndNotify(_sender);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            _log.Warn($"Couldn't check for low storage: {ex.Message}");
        }

        // One timestamp serves the context, the upgrade policy and the notification texts, so they
        // all agree on the time.
        var now = DateTimeOffset.UtcNow;
        var settings = _store.Settings;
        // The callbacks count only when they return true: an unset IsForeground means background
        // and an unset IsBusy means not busy, while an active security operation marks busy on its
        // own.
        var context = new ReminderContext
        {
            Now = now,
            Zone = TimeZoneInfo.Local,
            Access = _plan.ReminderAccess,
            TrialEndsAt = _plan.TrialEndsAt,
            AppInForeground = IsForeground?.Invoke() == true,
            Busy = IsBusy?.Invoke() == true || _security.IsSecurityOperationActive,
            WindowsAllowsNotifications = WindowsAllowsNotifications(),
            SubscriptionOfferDue = UpgradeReminderPolicy.Windows(_upgrade.State, now) == UpgradeReminderDecision.Show,
            // Support reminders are an offer: only with a number to call and after the person said yes to offers.
            SupportOffersAllowed = _support.HasPhone && settings.OpenForOffersEffective,
        };
        // The policy sees the store's ledger and this context; the decision carries at most one
        // delivered category, the chosen channel, and each held-back category with its reason.
        var decision = _store.Decide(ledger => ledger, ledger => ReminderPolicy.Decide(settings, ledger, context));

        // Skips are written even when nothing is delivered, each tagged with the decided channel.
        foreach (var (category, reason) in decision.Suppressed)
        {
            _store.Record(category, decision.Channel, ReminderOutcomes.Skipped, reason);
        }

        if (decision.Delivered is not { } delivered)
        {
            return;
        }

        // In the window the banner replaces any earlier one and counts as delivered at once;
        // clicks on it later add Opened or Dismissed records through Close.
        if (decision.Channel == ReminderChannel.InApp)
        {
            Banner = BuildBanner(delivered, context);
            _store.Record(delivered, ReminderChannel.InApp, ReminderOutcomes.Delivered);
            return;
        }

        try
        {
            switch (delivered)
            {
                case ReminderCategory.Cleanup:
                    _sender.Show(ReminderNotifications.Cleanup(now));
                    break;
                // A countdown with no trial end date, or a support reminder with no phone, fails
                // its guard and falls to the default branch, so it is neither shown nor recorded.
                case ReminderCategory.TrialCountdown when context.TrialEndsAt is { } ends:
                    _sender.Show(ReminderNotifications.TrialCountdown(ends, now, context.Zone));
                    break;
                case ReminderCategory.TrialEnded:
                    _sender.Show(ReminderNotifications.TrialEnded(now));
                    break;
                case ReminderCategory.Support when _support.Phone is { } phone:
                    _sender.Show(ReminderNotifications.Support(phone, now));
                    break;
                case ReminderCategory.Subscription:
                    // The upgrade service keeps its own anti-spam stamp; only a sent reminder counts.
                    var outcome = _upgrade.TrySendWindowsReminder(_sender);
                    // Any outcome other than Sent leaves without a Delivered record; the reason
                    // only goes to the log.
                    if (outcome != WindowsReminderOutcome.Sent)
                    {
                        _log.Info($"Subscription reminder not sent ({outcome}).");
                        return;
                    }
                    break;
                // Categories with no Windows notification here return without recording anything.
                default:
                    return;
            }

            // Reached only after Show returned or the upgrade service reported Sent.
            _store.Record(delivered, ReminderChannel.Windows, ReminderOutcomes.Delivered);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            // A notification that throws is logged and gets no Delivered record; the skips above
            // are already stored.
            _log.Warn($"Couldn't show a {delivered} reminder: {ex.Message}");
        }
    }

    /// <summary>
    /// A listed error while asking Windows reports notifications as not allowed instead of the
    /// exception reaching Evaluate.
    /// </summary>
    private bool WindowsAllowsNotifications()
    {
        try { return _sender.GetAvailability() == NotificationAvailability.Allowed; }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { return false; }
    }

    /// <summary>
    /// Returns null for categories with no banner layout and for a countdown with no trial end
    /// date. Every banner shares one Close command that records Dismissed.
    /// </summary>
    private ReminderBanner? BuildBanner(ReminderCategory category, ReminderContext context)
    {
        var close = new RelayCommand(() => Close(category, ReminderOutcomes.Dismissed));
        return category switch
        {
            ReminderCategory.Cleanup => new ReminderBanner
            {
                Category = category,
                Title = ReminderTexts.CleanupTitle,
                Body = ReminderTexts.CleanupBody,
                PrimaryLabel = ReminderTexts.ReviewCleanup,
                PrimaryCommand = Open<ScanCleanViewModel>(category),
                SecondaryLabel = ReminderTexts.Snooze,
                SecondaryCommand = new RelayCommand(() =>
                {
                    // Snooze clears the banner and leaves the recording to the store's own snooze
                    // call, so no Dismissed outcome is written.
                    Banner = null;
                    _store.SnoozeCleanup(ReminderChannel.InApp);
                }),
                TertiaryLabel = ReminderTexts.TurnOffReminders,
                TertiaryCommand = new RelayCommand(() =>
                {
                    // Same pattern as snooze: the store records the turn-off itself.
                    Banner = null;
                    _store.TurnOffCleanupReminders(ReminderChannel.InApp);
                }),
                SettingsCommand = Settings(SettingsHelpViewModel.CleanupRemindersSection),
                CloseCommand = close,
            },
            ReminderCategory.TrialCountdown when context.TrialEndsAt is { } ends => new ReminderBanner
            {
                Category = category,
                Title = ReminderPolicy.TrialCountdownTitle(ends, context.Now),
                Body = ReminderTexts.TrialSubscribeLine,
                Detail = ReminderTexts.TrialEndsAtLine(ends, context.Zone),
                PrimaryLabel = ReminderTexts.SeePlans,
                PrimaryCommand = Open<SubscriptionViewModel>(category),
                SettingsCommand = Settings(SettingsHelpViewModel.TrialNoticesSection),
                CloseCommand = close,
            },
            ReminderCategory.TrialEnded => new ReminderBanner
            {
                Category = category,
                Title = ReminderTexts.TrialEndedTitle,
                Body = ReminderTexts.TrialEndedBody,
                PrimaryLabel = ReminderTexts.Subscribe,
                PrimaryCommand = Open<SubscriptionViewModel>(category),
                SecondaryLabel = ReminderTexts.RestoreAccess,
                SecondaryCommand = new AsyncRelayCommand(async () =>
                {
                    // Records Opened and moves to the subscription page before the restore is
                    // awaited.
                    Close(category, ReminderOutcomes.Opened);
                    _navigation.Go<SubscriptionViewModel>();
                    await _subscription.RestoreAccessAsync();
                }),
                CloseCommand = close,
            },
            ReminderCategory.Support => new ReminderBanner
            {
                Category = category,
                Title = ReminderTexts.SupportTitle,
                Body = _support.ReminderBody,
                PrimaryLabel = ReminderTexts.ViewSupportDetails,
                PrimaryCommand = Open<SupportViewModel>(category),
                SecondaryLabel = ReminderTexts.TurnOffSupportReminders,
                SecondaryCommand = new RelayCommand(() =>
                {
                    // Like the cleanup turn-off, the store records this change itself, and no
                    // Dismissed outcome is written.
                    Banner = null;
                    _store.TurnOffSupportReminders(ReminderChannel.InApp);
                }),
                SettingsCommand = Settings(SettingsHelpViewModel.OffersSection),
                CloseCommand = close,
            },
            _ => null,
        };
    }

    /// <summary>The banner's main button: records the click and goes to the page.</summary>
    private ICommand Open<TPage>(ReminderCategory category) where TPage : PageViewModel => new RelayCommand(() =>
    {
        // The banner is cleared and Opened recorded before the page changes.
        Close(category, ReminderOutcomes.Opened);
        _navigation.Go<TPage>();
    });

    /// <summary>Settings, Notifications tab, at the section for this reminder.</summary>
    private ICommand Settings(int section) => new RelayCommand(() => _navigation.GoToSettings(SettingsHelpViewModel.NotificationsTab, section));

    /// <summary>
    /// Shared by the close button, Open and Restore access: the banner goes first, then the in-app
    /// outcome is recorded for its category.
    /// </summary>
    private void Close(ReminderCategory category, string outcome)
    {
        Banner = null;
        _store.Record(category, ReminderChannel.InApp, outcome);
    }
}
