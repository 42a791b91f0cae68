using System.Net.Http;
using System.Windows.Threading;
using Miravex.PcCare.Core.Legal;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Licensing;
using Miravex.PcCare.Messaging;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Upgrade;

namespace Miravex.PcCare.App.Services;

/// <summary>Keeps the message feed current: the first check comes a short random delay after start, later ones when a sync or refresh is due, plus a catch-up check soon after sign-in or a preference change. A failed check is logged at info and never shown to the customer.</summary>
public sealed class MessagePoller : IDisposable
{
    private readonly MessagingService _messaging;
    private readonly PlanStatus _plan;
    private readonly UpgradeReminderService _reminders;
    private readonly INotificationSender _notifications;
    private readonly IAppLog _log;
    private readonly DispatcherTimer _timer;
    private DateTimeOffset _firstCheckAt;
    private DateTimeOffset? _soonAt;
    private bool _running;

    public MessagePoller(MessagingService messaging, PlanStatus plan, UpgradeReminderService reminders, AccountService account, INotificationSender notifications, IAppLog log)
    {
        _messaging = messaging;
        _plan = plan;
        _reminders = reminders;
        _notifications = notifications;
        _log = log;
        // The 15-second tick is only a polling granularity; whether a sync runs is decided inside
        // TickAsync.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _timer.Tick += async (_, _) => await TickAsync();   // async void event handler, the WPF way
        account.Changed += (_, _) => SyncSoon();
        reminders.PreferencesChanged += (_, _) =>
        {
            // With both reminder channels off, promotions are withdrawn on this device.
            if (!_reminders.State.InAppRemindersEnabled && !_reminders.State.WindowsRemindersEnabled)
                _messaging.WithdrawPromotionsLocally("preference_off");
            SyncSoon();
        };
        plan.Changed += (_, _) =>
        {
            // Getting premium makes the promotional categories meaningless.
            if (_plan.HasAccess)
            {
                _messaging.WithdrawPromotionsLocally("premium");
                SyncSoon();
            }
        };
        messaging.Withdrawn += (_, removed) =>
        {
            // A withdrawn Windows notification may still sit in Action Center; remove it then, best-effort.
            if (removed.Any(m => m.Message.Channel == "windows_notification"))
                try { UpgradeReminderService.ClearPromotionalNotifications(_notifications); } catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { _log.Warn($"Couldn't remove a withdrawn notification: {ex.Message}"); }
        };
    }

    public void Start()
    {
        // Next(20, 91) gives 20 to 90 seconds, spreading first checks across devices that start
        // together.
        _firstCheckAt = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(Random.Shared.Next(20, 91));
        _timer.Start();
    }

    /// <summary>Whether the main window is open right now. When true the poller also checks whenever a refresh is due.</summary>
    public Func<bool>? WindowVisible { get; set; }

    /// <summary>Run a check within a few seconds (after sign-in or a preference change).</summary>
    public void SyncSoon() => _soonAt = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(5);

    /// <summary>Re-sync soon if the feed has never synced or is older than 10 min.</summary>
    public void WindowOpened()
    {
        // A feed that has never synced counts as stale.
        if (_messaging.State.LastSuccessfulSyncAt is not { } last || DateTimeOffset.UtcNow - last > TimeSpan.FromMinutes(10))
            SyncSoon();
    }

    private async Task TickAsync()
    {
        var now = DateTimeOffset.UtcNow;
        // _running guards only against two overlapping syncs on this timer, never pauses it: the timer simply fires again.
        if (_running || now < _firstCheckAt) return;
        var urgent = _soonAt is { } soon && now >= soon;
        // While the window is visible, a due refresh is enough to check.
        var visibleRefreshDue = WindowVisible?.Invoke() == true ? _messaging.IsRefreshDue(now) : false;
        if (!urgent && !visibleRefreshDue && !_messaging.IsSyncDue(now)) return;
        _running = true;
        // The urgent flag is cleared before the await, so a SyncSoon that arrives during the sync
        // schedules another check.
        _soonAt = null;
        try
        {
            // The flag passed in is true for urgent or visible-refresh checks and false for a
            // routine due sync.
            if (await _messaging.SyncAsync(urgent || visibleRefreshDue, CancellationToken.None) == SyncResult.RetryLater)
                _log.Info("Message check didn't complete; it will be retried later.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _log.Info($"Message check failed: {ex.GetType().Name}");
        }
        finally { _running = false; }
    }

    public void Dispose() => _timer.Stop();
}

/// <summary>What the messaging service reads from the rest of the app, gathered in one place so the service has no WPF or storage knowledge.</summary>
public sealed class MessagingEnvironment : IMessagingEnvironment
{
    private readonly PlanStatus _plan;
    private readonly UpgradeReminderService _reminders;
    private readonly AgreementStore _agreements;
    private readonly INotificationSender _notifications;
    private readonly AccountService _account;
    private readonly Reminders.Scheduling.ReminderStore _schedule;
    private readonly Reminders.Startup.StartupPreference _startup;

    public MessagingEnvironment(PlanStatus plan, UpgradeReminderService reminders, AgreementStore agreements, INotificationSender notifications, AccountService account, Reminders.Scheduling.ReminderStore schedule, Reminders.Startup.StartupPreference startup, string appVersion)
    {
        _plan = plan;
        _reminders = reminders;
        _agreements = agreements;
        _notifications = notifications;
        _account = account;
        _schedule = schedule;
        _startup = startup;
        AppVersion = appVersion;
    }

    public string AppVersion { get; }
    public string Plan() => _plan.ReportedPlan;
    public bool WindowsNotificationsAllowed()
    {
        try { return _notifications.GetAvailability() == NotificationAvailability.Allowed; }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { return false; }
    }

    public PreferencesSnapshot Preferences()
    {
        var reminders = _reminders.State;
        var agreement = _agreements.Current;
        var schedule = _schedule.Settings;
        Reminders.Startup.StartupChoice? startup = null;
        // A startup choice that can't be read is left null, which also drops the startup snapshot
        // below.
        try { startup = _startup.Choice; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
        // The latest of all preference timestamps is reported; with none set it falls back to the
        // Unix epoch rather than null.
        var preferencesChanged = new DateTimeOffset?[]
        {
            reminders.PreferencesChangedAt,
            agreement.AcceptedAt,
            agreement.WindowsOffers?.ChosenAt,
            agreement.Promo?.DecidedAt,
            schedule.ChangedAt,
            startup?.ChangedAt,
        }.Where(d => d.HasValue).Select(d => d!.Value).DefaultIfEmpty(DateTimeOffset.UnixEpoch).Max();

        // Support reminders default: non-paid devices get them unless the customer chose otherwise.
        var supportReminders = schedule.SupportReminders ?? _plan.IsUnpaid;

        return new PreferencesSnapshot(
            reminders.InAppRemindersEnabled, reminders.WindowsRemindersEnabled, reminders.AllOff,
            WindowsConsentAt: reminders.WindowsRemindersEnabled ? reminders.WindowsConsentAt : null,
            ChangedAt: preferencesChanged,
            Agreement: agreement.AcceptedAt is null ? null : new AgreementSnapshot(agreement.LicenseAgreementVersion, agreement.TermsVersion, agreement.PrivacyPolicyVersion, agreement.AcceptedAt, agreement.RefundPolicyVersion),
            OffersChoice: agreement.WindowsOffers is { } offers ? new OffersChoiceSnapshot(offers.Enabled, offers.ChosenAt, offers.WordingVersion, offers.Source) : null,
            PromoPreference: agreement.Promo is { } promo ? new PromoPreferenceSnapshot(promo.Enabled, promo.Preselected, promo.Changed, promo.SupportOffers, promo.WordingVersion, promo.Source, promo.DecidedAt) : null,
            Startup: startup?.Enabled is { } on && startup.ChangedAt is { } startupAt ? new StartupSnapshot(on, startup.Source ?? "unknown", startupAt) : null,
            Reminders: new ReminderSettingsSnapshot(
                OptionalOff: schedule.OptionalOff,
                CleanupReminders: new CleanupRemindersSnapshot(
                    schedule.CleanupMode switch { Reminders.Scheduling.CleanupReminderMode.Off => "off", Reminders.Scheduling.CleanupReminderMode.OnceDaily => "once", _ => "up_to_three" },
                    schedule.EffectiveCleanupTimes.Select(t => t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)).ToList()),
                TrialNoticesPerDay: Math.Clamp(schedule.TrialNoticesPerDay, 1, 2),
                SupportReminders: supportReminders,
                DoNotDisturb: schedule.DoNotDisturb is { } d ? new DoNotDisturbSnapshot(d.On, d.Source, d.ChangedAt) : null,
                HidePaidOffers: schedule.HidePaidOffers));
    }

    public (DateTimeOffset? InApp, DateTimeOffset? Windows) LastPromotions()
    {
        var state = _reminders.State;
        return (state.LastInAppReminderAt, state.LastWindowsReminderAt);
    }

    public string? AccountSession() => _account.SessionToken;

    /// <summary>The reminder outcomes waiting in the ledger's outbox, in the server's snake_case names.</summary>
    public IReadOnlyList<ReminderEventDto> PendingReminderEvents() =>
        _schedule.Ledger.Outbox.Select(e => new ReminderEventDto(
            e.EventId,
            System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(e.Category.ToString()),
            System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(e.Channel.ToString()),
            e.Outcome, e.Reason, e.At)).ToList();

    public void ReminderEventsSent(IReadOnlyCollection<string> eventIds) => _schedule.RemoveSent(eventIds);
}
