/*
 * Checks UpgradeReminderService on four points: what paid-feature dialogs show for each
 * subscription status, how often subscription messages and in-app promotions may appear, how
 * preference changes are stamped, and the gates on Windows upgrade toasts. The service keeps its
 * state in a temp JSON file and reads status, security activity and time from fakes. Each test
 * flips a fake or moves the clock between calls and checks the next answer. Limits reach across
 * channels: a recent in-app message blocks a Windows toast.
 */
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Upgrade;

namespace Miravex.PcCare.Tests.Reminders;

public sealed class UpgradeReminderTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly FakeClock _clock = new(new DateTimeOffset(2025, 3, 5, 12, 0, 0, TimeSpan.Zero));
    private readonly FakeStatus _status = new(SubscriptionStatus.Locked);
    private readonly FakeSecurity _security = new();
    private readonly UpgradeReminderService _service;

    public UpgradeReminderTests() => _service = new UpgradeReminderService(
        new LockedJsonFile<UpgradeReminderState>(_temp.File("upgrade-reminders.json")),
        _status, TestProduct.Config, new FakeLog(), _security, _clock);

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// isTest asks for a test message, which skips the frequency limit but not the in-app switch.
    /// </summary>
    private Task<PromotionDecision> Promotion(bool isTest = false) => _service.CheckInAppPromotionAsync(isTest, default);

    [Fact]
    public async Task A_paid_feature_proceeds_only_for_a_confirmed_subscriber()
    {
        // Each row holds the status from the checker, the expected dialog kind and the expected
        // offer kind.
        var cases = new[]
        {
            (SubscriptionStatus.Subscriber, FeatureDialogKind.Proceed, OfferKind.Feature),
            (SubscriptionStatus.Locked, FeatureDialogKind.Offer, OfferKind.Feature),
            (SubscriptionStatus.ActivationPending, FeatureDialogKind.Neutral, OfferKind.ActivationPending),
            (SubscriptionStatus.Unknown, FeatureDialogKind.Neutral, OfferKind.CouldNotConfirm),
        };
        foreach (var (status, kind, offer) in cases)
        {
            _status.Current = status;
            FeatureDialog dialog = await _service.GetFeatureDialogAsync(PaidFeature.HistoryAndActivity, default);
            Assert.Equal((kind, offer), (dialog.Kind, dialog.Offer.Kind));
            // Only the Feature offer, given to a locked plan, carries checkout and a price
            // disclosure starting with the configured price summary. Pending and unconfirmed
            // states get neutral dialogs without either.
            Assert.Equal(offer == OfferKind.Feature, dialog.Offer.OffersCheckout);
            Assert.Equal(offer == OfferKind.Feature, dialog.Offer.PriceDisclosure?.StartsWith("$5/month") == true);
        }
    }

    [Fact]
    public async Task The_subscription_message_reaches_a_locked_plan_at_most_weekly()
    {
        _status.Current = SubscriptionStatus.Subscriber;
        // Subscribers get no message. An active security operation holds it without using up the
        // week, since the next call succeeds.
        Assert.Null(await _service.TryGetSubscriptionMessageAsync(default));
        _status.Current = SubscriptionStatus.Locked;
        _security.IsSecurityOperationActive = true;
        Assert.Null(await _service.TryGetSubscriptionMessageAsync(default));
        _security.IsSecurityOperationActive = false;

        UpgradeOffer? offer = await _service.TryGetSubscriptionMessageAsync(default);
        // The offer carries a reminder opt-out.
        Assert.Equal((OfferKind.Subscription, true), (offer?.Kind, offer?.ShowsReminderOptOut));
        // Six days later the message is still held. After one more day, seven in all, it returns.
        _clock.Now = _clock.Now.AddDays(6);
        Assert.Null(await _service.TryGetSubscriptionMessageAsync(default));
        _clock.Now = _clock.Now.AddDays(1);
        Assert.NotNull(await _service.TryGetSubscriptionMessageAsync(default));

        // Once every reminder is turned off, even eight more days bring nothing.
        _service.TurnOffAllReminders();
        _clock.Now = _clock.Now.AddDays(8);
        Assert.Null(await _service.TryGetSubscriptionMessageAsync(default));
    }

    [Fact]
    public async Task Promotions_pass_the_plan_and_frequency_gate_and_test_messages_need_only_the_switch()
    {
        _status.Current = SubscriptionStatus.Subscriber;
        Assert.Equal("premium", (await Promotion()).SkipReason);
        _status.Current = SubscriptionStatus.Unknown;
        Assert.Equal("status_unknown", (await Promotion()).SkipReason);
        _status.Current = SubscriptionStatus.Locked;
        _security.IsSecurityOperationActive = true;
        Assert.Equal("security_activity", (await Promotion()).SkipReason);
        _security.IsSecurityOperationActive = false;

        // The first allowed promotion starts the limit, so an immediate second one is refused
        // while a test message still passes.
        Assert.Equal(PromotionDecision.Allowed, await Promotion());
        Assert.Equal("frequency_limit", (await Promotion()).SkipReason);
        Assert.Equal(PromotionDecision.Allowed, await Promotion(isTest: true));
        _service.SetInAppReminders(false);
        // Turning in-app reminders off blocks test and normal promotions alike.
        Assert.Equal("preference_off", (await Promotion(isTest: true)).SkipReason);
        Assert.Equal("preference_off", (await Promotion()).SkipReason);
    }

    [Fact]
    public void Offer_preferences_are_stored_stamped_and_announced()
    {
        int raised = 0;
        _service.PreferencesChanged += (_, _) => raised++;
        DateTimeOffset agreed = _clock.Now;
        _service.SetWindowsReminders(true);
        _clock.Now = _clock.Now.AddHours(1);
        // Repeating consent an hour later still raises the event but keeps the first consent time.
        _service.SetWindowsReminders(true);
        _service.TurnOffAllReminders();

        UpgradeReminderState state = _service.State;
        // Three calls give three raises. The turn-off time and the last-change time both hold the
        // later instant.
        Assert.Equal((true, agreed, _clock.Now, _clock.Now, 3),
            (state.AllOff, state.WindowsConsentAt, state.AllTurnedOffAt, state.PreferencesChangedAt, raised));
    }

    [Fact]
    public async Task A_Windows_subscription_reminder_needs_consent_and_a_free_Windows_and_keeps_its_distance()
    {
        var sender = new FakeSender();
        // Without consent nothing is sent.
        Assert.Equal(WindowsReminderOutcome.Disabled, _service.TrySendWindowsReminder(sender));
        _service.SetWindowsReminders(true);
        // Windows Do Not Disturb suppresses the toast, and an unregistered app counts as not free.
        sender.Availability = NotificationAvailability.DoNotDisturb;
        Assert.Equal(WindowsReminderOutcome.SuppressedByWindows, _service.TrySendWindowsReminder(sender));
        sender.Availability = NotificationAvailability.NotRegistered;
        Assert.Equal(WindowsReminderOutcome.NotFree, _service.TrySendWindowsReminder(sender));
        sender.Availability = NotificationAvailability.Allowed;

        Assert.Equal(WindowsReminderOutcome.Sent, _service.TrySendWindowsReminder(sender));
        // The toast goes to the Upgrade group and launches the premium link.
        NotificationRequest toast = Assert.Single(sender.Shown);
        Assert.Equal((NotificationGroups.Upgrade, "miravex-pccare://premium"), (toast.Group, toast.LaunchUri));
        // Right after a send, another one is too soon.
        Assert.Equal(WindowsReminderOutcome.TooSoon, _service.TrySendWindowsReminder(sender));

        _clock.Now = _clock.Now.AddDays(8);
        // Eight days on, the in-app message is shown, and that recent showing blocks the Windows
        // toast.
        Assert.NotNull(await _service.TryGetSubscriptionMessageAsync(default));
        Assert.Equal(WindowsReminderOutcome.OtherChannelRecently, _service.TrySendWindowsReminder(sender));

        // Clearing promotions removes only the Upgrade group, not every notification.
        UpgradeReminderService.ClearPromotionalNotifications(sender);
        Assert.Equal(new[] { NotificationGroups.Upgrade }, sender.Removed);
    }
}
