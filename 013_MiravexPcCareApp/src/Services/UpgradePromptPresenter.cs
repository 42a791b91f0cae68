using Miravex.PcCare.App.ViewModels;
using Miravex.PcCare.App.Views;
using Miravex.PcCare.Cleanup;
using Miravex.PcCare.Core.Concurrency;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Messaging;
using Miravex.PcCare.Reminders.Background;
using Miravex.PcCare.Reminders.Scheduling;
using Miravex.PcCare.Reminders.Upgrade;
using System.Windows;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// The one place that turns an upgrade offer or a message campaign into something the user
/// sees, so the dialog handling lives in one small class rather than in the view-models.
/// </summary>
public sealed class UpgradePromptPresenter
{
    private readonly UpgradeReminderService _reminders;
    private readonly ReminderBackgroundSync _background;
    private readonly NavigationRequests _navigation;
    private readonly SubscriptionViewModel _subscription;
    private readonly ISecurityActivity _security;
    private readonly StatusAnnouncer _status;
    private readonly IAppLog _log;
    private readonly MessagingService _messaging;
    private readonly MessageActions _actions;
    private readonly PlanStatus _plan;
    private readonly ReminderStore _schedule;

    public UpgradePromptPresenter(
        UpgradeReminderService reminders,
        ReminderBackgroundSync background,
        NavigationRequests navigation,
        SubscriptionViewModel subscription,
        ISecurityActivity security,
        StatusAnnouncer status,
        IAppLog log,
        MessagingService messaging,
        MessageActions actions,
        PlanStatus plan,
        ReminderStore schedule)
    {
        _reminders = reminders;
        _background = background;
        _navigation = navigation;
        _subscription = subscription;
        _security = security;
        _status = status;
        _log = log;
        _messaging = messaging;
        _actions = actions;
        _plan = plan;
        _schedule = schedule;
    }

    /// <summary>
    /// Nothing is shown after a manual cleanup; the rest of today's cleanup reminders stay quiet.
    /// </summary>
    public Task AfterManualCleanupAsync(CleanupResult result, Func<bool> isIdle)
    {
        _schedule.MarkCleanupDone();
        return Task.CompletedTask;
    }

    /// <summary>
    /// For an expired licence, shows one open campaign or else the subscription message while
    /// the application is idle and do-not-disturb is off. Silent when there is nothing due.
    /// </summary>
    public async Task ShowSubscriptionMessageIfDueAsync(Func<bool> isIdle)
    {
        try
        {
            // Checked before any network or campaign work so a busy, paying or do-not-disturb user
            // costs nothing.
            if (!_plan.IsExpired || !isIdle() || _schedule.Settings.DoNotDisturbOn)
            {
                return;
            }

            // A campaign wins over the server's fallback message: it has identity,
            // per-person eligibility and measurement, where the other is just text.
            var campaign = _messaging.Open("in_app_dialog", DateTimeOffset.UtcNow).FirstOrDefault();
            if (campaign is not null)
            {
                await ShowCampaignAsync(campaign, isIdle);
                return;
            }

            var offer = await _reminders.TryGetSubscriptionMessageAsync(CancellationToken.None);
            // Idle and expiry are checked again because the awaited fetch may take long enough for
            // either to change.
            if (offer is not null && isIdle() && _plan.IsExpired)
            {
                await ShowAsync(offer);
                // The trial-ended notice doesn't repeat what this message has just said.
                if (_plan.IsTrialExpired && _plan.TrialEndsAt is { } ends)
                {
                    _schedule.MarkLockMessageShown(ends);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
        {
            _log.Warn($"Subscription message skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the upgrade offer for a feature if it is due and returns whether the caller may
    /// proceed. While a Microsoft security tool is running it only announces that and returns
    /// false.
    /// </summary>
    public async Task<bool> RequestFeatureAsync(PaidFeature feature)
    {
        if (_security.IsSecurityOperationActive)
        {
            _status.Announce("A Microsoft security tool is running. This option will be available again when it has finished.");
            return false;
        }

        var dialog = await _reminders.GetFeatureDialogAsync(feature, CancellationToken.None);
        // Proceed means no offer is due; any other kind shows dialog.Offer and blocks the feature
        // this time.
        if (dialog.Kind == FeatureDialogKind.Proceed)
        {
            return true;
        }

        await ShowAsync(dialog.Offer);
        return false;
    }

    /// <summary>
    /// Shows one eligible campaign and records how it ended.
    /// </summary>
    private async Task ShowCampaignAsync(StoredMessage stored, Func<bool> isIdle)
    {
        var message = stored.Message;

        // A paying customer is not asked to buy again, and a campaign is only shown when the
        // expired status is known to be fresh. Test sends are not held back.
        string? entitlementSkip = null;
        // Test sends bypass the entitlement checks so they can be previewed from any account
        // state.
        if (!message.Test)
        {
            // Order matters: access wins as "premium", then an unexpired or stale status gives
            // "status_unknown"; only a fresh expired status reaches the promotion check.
            entitlementSkip = _plan.HasAccess ? "premium"
                : !_plan.IsExpired || !_messaging.EligibilityIsFresh(DateTimeOffset.UtcNow) ? "status_unknown"
                : null;
        }

        var decision = entitlementSkip is null
            ? await _reminders.CheckInAppPromotionAsync(message.Test, CancellationToken.None)
            : PromotionDecision.Skip(entitlementSkip);
        if (!decision.IsAllowed)
        {
            // Every path out before showing records a skip reason, so each open campaign is
            // accounted for.
            _messaging.MarkSkipped(stored, decision.SkipReason ?? "other");
            return;
        }

        // Idle is checked after the awaited decision because the user may have started working
        // meanwhile.
        if (!isIdle())
        {
            _messaging.MarkSkipped(stored, "busy");
            return;
        }

        var content = new CampaignContent(
            message.CampaignId,
            message.Title,
            message.Body,
            message.PrimaryAction?.Label,
            message.PrimaryAction?.Destination,
            message.DismissLabel,
            message.Test);

        // Marked shown before the modal dialog, so the impression is kept even if the dialog ends
        // abnormally.
        _messaging.MarkShown(stored);
        await ShowAsync(UpgradeOffers.FromCampaign(content, _reminders.Product), stored);

        // Report the outcome while closing the screen, not when the server next happens to check
        // in — a report that waits for reporting to come round would routinely never be sent.
        _messaging.FlushEventsAsync(CancellationToken.None);
    }

    private async Task ShowAsync(UpgradeOffer offer, StoredMessage? campaign = null)
    {
        var owner = Application.Current?.MainWindow;
        var dialog = new UpgradeDialog(offer)
        {
            Owner = owner is { IsVisible: true } ? owner : null
        };
        dialog.ShowDialog();

        // Applies to campaigns and plain offers alike; the background sync is told so scheduled
        // reminders stop too.
        if (dialog.DontShowAgain)
        {
            _reminders.TurnOffAllReminders();
            _background.Sync();
        }

        // A campaign's choice is recorded and opens the campaign's own destination; only the
        // subscription offer leads on to the subscription page.
        if (campaign is not null)
        {
            if (dialog.Choice == UpgradeDialogChoice.Primary)
            {
                _messaging.MarkClicked(campaign);
                // A campaign without its own destination falls back to "app:premium".
                _actions.Open(offer.Destination ?? "app:premium");
            }
            else
            {
                _messaging.MarkDismissed(campaign);
            }

            if (dialog.DontShowAgain)
            {
                // On this machine only: another machine the same person uses still hears the
                // same campaign, and the server is told at the next report.
                _messaging.WithdrawPromotionsLocally("preference_off");
            }

            return;
        }

        // Dismissing a plain offer does nothing further.
        if (dialog.Choice != UpgradeDialogChoice.Primary)
        {
            return;
        }

        // "Start my purchase" goes to checkout; otherwise check the current status.
        _navigation.Go<SubscriptionViewModel>();
        // Navigation happens first so the subscription page is visible while the purchase or
        // status check runs.
        if (offer.OffersCheckout)
        {
            await _subscription.StartUpgradeAsync();
        }
        else
        {
            await _subscription.CheckNowAsync();
        }
    }
}
