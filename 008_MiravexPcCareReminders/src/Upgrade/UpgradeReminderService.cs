using Miravex.PcCare.Core.Concurrency;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Scheduling;

namespace Miravex.PcCare.Reminders.Upgrade;

/// <summary>
/// Decides when an upgrade offer may appear: the offer behind a paid feature, the subscription
/// message for a lapsed plan, and promotions. The person's switches and the anti-spam history live
/// in one locked file shared by every process.
/// </summary>
public sealed class UpgradeReminderService
{
    private readonly LockedJsonFile<UpgradeReminderState> _state;
    private readonly ISubscriptionStatusChecker _status;
    private readonly IAppLog _log;
    private readonly ISecurityActivity _active;
    private readonly TimeProvider _time;

    public UpgradeReminderService(LockedJsonFile<UpgradeReminderState> state, ISubscriptionStatusChecker status,
        ProductConfiguration product, IAppLog log, ISecurityActivity? active = null, TimeProvider? time = null)
    {
        _state = state;
        _status = status;
        Product = product;
        _log = log;
        _active = active ?? NoSecurityActivity.Instance;
        _time = time ?? TimeProvider.System;
    }

    public ProductConfiguration Product { get; }

    public UpgradeReminderState State => _state.Read();

    /// <summary>Raised after any switch changes on disk.</summary>
    public event EventHandler? PreferencesChanged;

    public void SetInAppReminders(bool on) =>
        ChangePreferences((s, now) => s with { InAppRemindersEnabled = on });

    /// <summary>Turning Windows reminders on records when the person agreed.</summary>
    public void SetWindowsReminders(bool on) =>
        ChangePreferences((s, now) => s with
        {
            WindowsRemindersEnabled = on,
            WindowsConsentAt = on && !s.WindowsRemindersEnabled ? now : s.WindowsConsentAt,
        });

    public void TurnOffAllReminders() =>
        ChangePreferences((s, now) => s with
        {
            InAppRemindersEnabled = false,
            WindowsRemindersEnabled = false,
            AllTurnedOffAt = now,
        });

    /// <summary>Withdraws any upgrade notification still showing in Windows.</summary>
    public static void ClearPromotionalNotifications(INotificationSender sender) =>
        sender.RemoveGroup(NotificationGroups.Upgrade);

    /// <summary>
    /// The subscription message, when the in-app rules allow one now, no security tool is running
    /// and the plan is confirmed lapsed: the same gate as a promotion. Returning an offer counts it as shown.
    /// </summary>
    public async Task<UpgradeOffer?> TryGetSubscriptionMessageAsync(CancellationToken cancellationToken) =>
        (await CheckInAppPromotionAsync(isTest: false, cancellationToken)).IsAllowed ? UpgradeOffers.Subscription(Product) : null;

    /// <summary>
    /// What a paid feature shows: nothing for a subscriber, a neutral status screen while the
    /// status is pending or could not be checked, and the feature's offer for a locked plan.
    /// </summary>
    public async Task<FeatureDialog> GetFeatureDialogAsync(PaidFeature feature, CancellationToken cancellationToken)
    {
        SubscriptionStatus status = await _status.CheckAsync(cancellationToken);
        return status switch
        {
            // Proceed shows nothing; the feature's offer rides along unused.
            SubscriptionStatus.Subscriber => new FeatureDialog(FeatureDialogKind.Proceed, UpgradeOffers.ForFeature(feature, Product)),
            SubscriptionStatus.Locked => new FeatureDialog(FeatureDialogKind.Offer, UpgradeOffers.ForFeature(feature, Product)),
            SubscriptionStatus.ActivationPending => new FeatureDialog(FeatureDialogKind.Neutral, UpgradeOffers.ActivationPending(Product)),
            _ => new FeatureDialog(FeatureDialogKind.Neutral, UpgradeOffers.CouldNotConfirm(Product)),
        };
    }

    /// <summary>
    /// Whether a promotional card or dialog may show now. A test message needs only the in-app
    /// switch and is not counted; anything else passes the in-app rules and a lapsed status, and
    /// is then counted as shown.
    /// </summary>
    public async Task<PromotionDecision> CheckInAppPromotionAsync(bool isTest, CancellationToken cancellationToken)
    {
        if (isTest)
        {
            return State.InAppRemindersEnabled ? PromotionDecision.Allowed : PromotionDecision.Skip("preference_off");
        }
        string? skip = UpgradeReminderPolicy.InApp(State, _time.GetUtcNow()) switch
        {
            UpgradeReminderDecision.Show => null,
            UpgradeReminderDecision.Disabled => "preference_off",
            _ => "frequency_limit",
        };
        if (skip is null && _active.IsSecurityOperationActive)
        {
            skip = "security_activity";
        }
        if (skip is null)
        {
            skip = await _status.CheckAsync(cancellationToken) switch
            {
                SubscriptionStatus.Locked => null,
                SubscriptionStatus.Subscriber => "premium",
                _ => "status_unknown",
            };
        }
        // Claimed under the lock, so two processes checking at once show one promotion.
        if (skip is null && !TryClaimInApp())
        {
            skip = "frequency_limit";
        }
        return skip is null ? PromotionDecision.Allowed : PromotionDecision.Skip(skip);
    }

    /// <summary>
    /// Sends the subscription reminder as a Windows notification when the Windows rules allow one
    /// now, no security tool is running and Windows would show it. Only <see cref="WindowsReminderOutcome.Sent"/>
    /// is counted as shown.
    /// </summary>
    public WindowsReminderOutcome TrySendWindowsReminder(INotificationSender sender)
    {
        DateTimeOffset now = _time.GetUtcNow();
        switch (UpgradeReminderPolicy.Windows(State, now))
        {
            case UpgradeReminderDecision.Disabled: return WindowsReminderOutcome.Disabled;
            case UpgradeReminderDecision.TooSoon: return WindowsReminderOutcome.TooSoon;
            case UpgradeReminderDecision.OtherChannelRecently: return WindowsReminderOutcome.OtherChannelRecently;
        }
        if (_active.IsSecurityOperationActive)
        {
            return WindowsReminderOutcome.SecurityActivity;
        }
        switch (sender.GetAvailability())
        {
            case NotificationAvailability.Allowed: break;
            case NotificationAvailability.NotRegistered: return WindowsReminderOutcome.NotFree;
            default: return WindowsReminderOutcome.SuppressedByWindows;
        }
        bool claimed = _state.WithLock(s => UpgradeReminderPolicy.Windows(s, now) == UpgradeReminderDecision.Show
            ? (s with { LastWindowsReminderAt = now }, true)
            : ((UpgradeReminderState?)null, false));
        if (!claimed)
        {
            return WindowsReminderOutcome.AlreadySentByAnotherInstance;
        }
        sender.Show(ReminderNotifications.Subscription(Product, now));
        _log.Info("Subscription reminder sent as a Windows notification.");
        return WindowsReminderOutcome.Sent;
    }

    /// <summary>Stamps the in-app reminder if the in-app rules still allow one; false when they no longer do.</summary>
    private bool TryClaimInApp()
    {
        DateTimeOffset now = _time.GetUtcNow();
        return _state.WithLock(s => UpgradeReminderPolicy.InApp(s, now) == UpgradeReminderDecision.Show
            ? (s with { LastInAppReminderAt = now }, true)
            : ((UpgradeReminderState?)null, false));
    }

    private void ChangePreferences(Func<UpgradeReminderState, DateTimeOffset, UpgradeReminderState> change)
    {
        DateTimeOffset now = _time.GetUtcNow();
        _state.Update(s => change(s, now) with { PreferencesChangedAt = now });
        PreferencesChanged?.Invoke(this, EventArgs.Empty);
    }
}
