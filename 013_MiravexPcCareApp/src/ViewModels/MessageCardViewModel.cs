using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Legal;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Messaging;
using Miravex.PcCare.Reminders.Background;
using Miravex.PcCare.Reminders.Scheduling;
using Miravex.PcCare.Reminders.Upgrade;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// One message at a time, floating over the window's bottom edge while it is on screen. There is no list: this is a
/// card over the current page, not a feature surface, and one card is what the design calls for.
///
/// Whether a promotion may show is decided by the reminder service together with the local checks here - this class
/// owns the rendering, the image and the commands.
/// </summary>
public sealed class MessageCardViewModel : ObservableObject
{
    private readonly MessagingService _messaging;
    private readonly UpgradeReminderService _reminders;
    private readonly ReminderBackgroundSync _background;
    private readonly AgreementStore _agreements;
    private readonly PlanStatus _plan;
    private readonly MessageActions _actions;
    private readonly ProductConfiguration _product;
    private readonly StatusAnnouncer _status;
    private readonly IAppLog _log;
    private readonly ReminderStore _schedule;
    private StoredMessage? _current;
    private ImageSource? _image;
    private bool _evaluating;
    private bool _visible;

    public MessageCardViewModel(
        MessagingService messaging,
        UpgradeReminderService reminders,
        ReminderBackgroundSync background,
        AgreementStore agreements,
        PlanStatus plan,
        MessageActions actions,
        ProductConfiguration product,
        StatusAnnouncer status,
        IAppLog log,
        ReminderStore schedule)
    {
        _schedule = schedule;
        _messaging = messaging;
        _reminders = reminders;
        _background = background;
        _agreements = agreements;
        _plan = plan;
        _actions = actions;
        _product = product;
        _status = status;
        _log = log;

        PrimaryCommand = new RelayCommand(Primary, () => _current?.Message.PrimaryAction is not null);
        DismissCommand = new RelayCommand(Dismiss, () => _current is not null);
        TurnOffCommand = new RelayCommand(TurnOffSuggestions, () => _current?.Message.Promotional == true);

        // Events may arrive off the UI thread, so everything here marshals onto it before touching a property.
        messaging.Changed += (_, _) => OnUi(() => RefreshAsync());
        messaging.Withdrawn += (_, removed) => OnUi(() =>
        {
            if (_current is { } shown && removed.Any(m => m.Message.CampaignId == shown.Message.CampaignId))
            {
                Show(null);
            }
        });
        reminders.PreferencesChanged += (_, _) => OnUi(() => RefreshAsync());
        plan.Changed += (_, _) => OnUi(() => RefreshAsync());
        schedule.SettingsChanged += (_, _) => OnUi(() => RefreshAsync());
    }

    public bool HasMessage => _current is not null;
    public string Title => _current?.Message.Title ?? "";
    public string Body => _current?.Message.Body ?? "";
    public string Kicker => _current is null ? "" : _current.Message.Test ? "Test message from Miravex (only on test PCs)" : "Message from Miravex";
    public bool HasPrimary => _current?.Message.PrimaryAction is not null;
    public string PrimaryLabel => _current?.Message.PrimaryAction?.Label ?? "";
    public string DismissLabel => string.IsNullOrWhiteSpace(_current?.Message.DismissLabel) ? "Dismiss" : _current.Message.DismissLabel!;
    public ICommand PrimaryCommand { get; }
    public ICommand DismissCommand { get; }
    public ICommand TurnOffCommand { get; }

    public bool IsPromotional => _current?.Message.Promotional == true;

    /// <summary>What the person can expect to pay, shown only on promotions. Kept apart from Body, not appended to it:
    /// the body is campaign data.</summary>
    public string PriceText => IsPromotional ? UpgradeOffers.PriceDisclosure(_product) : "";
    public ImageSource? Image { get => _image; private set => Set(ref _image, value); }
    public bool HasImage => Image is not null;
    public string ImageAlt => _current?.Message.Image?.AltText ?? "";
    public Stretch ImageStretch => _current?.Message.Image?.ShowWhole == true ? Stretch.Uniform : Stretch.UniformToFill;
    public HorizontalAlignment ImageHorizontal => _current?.Message.Image?.Position switch
    {
        "left" => HorizontalAlignment.Left,
        "right" => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Center,
    };
    public VerticalAlignment ImageVertical => _current?.Message.Image?.Position switch
    {
        "top" => VerticalAlignment.Top,
        "bottom" => VerticalAlignment.Bottom,
        _ => VerticalAlignment.Center,
    };

    /// <summary>
    /// What the whole card says as one thing, for the times it must be spoken together.
    /// </summary>
    public string AccessibleName => _current is null ? "" : Kicker + ": " + Title;

    /// <summary>The host pushes visibility changes; becoming visible looks for a message to show.</summary>
    public void SetVisible(bool visible)
    {
        _visible = visible;
        if (visible)
        {
            _ = RefreshAsync();
        }
    }

    public async Task RefreshAsync()
    {
        // A refresh asked for while one is running, or while the card is hidden, is dropped, not
        // queued.
        if (_evaluating || !_visible)
        {
            return;
        }

        // The flag is set before the first await, so events arriving during the reminder-service
        // call return early.
        _evaluating = true;
        try
        {
            var now = DateTimeOffset.UtcNow;
            if (_current is { } shown)
            {
                // The stored copy may have been withdrawn or replaced since it was picked.
                var stillThere = _messaging.Find(shown.Message.CampaignId);
                // A promotion that is no longer allowed (subscribed, do-not-disturb on, reminders turned off) goes too.
                if (stillThere is { } current && current.IsOpen(now) && (!current.Message.Promotional || PromotionStillAllowed(current)))
                {
                    return;
                }
                Show(null);
            }

            // The first candidate that passes wins, in the order Open returns them. Skipped ones
            // are marked so they are recorded with a reason.
            foreach (var candidate in _messaging.Open("in_app_card", now))
            {
                // A message already shown comes back without being counted again, unless it is a promotion that is
                // no longer allowed.
                if (candidate.State is StoredMessageState.Shown)
                {
                    if (candidate.Message.Promotional && !PromotionStillAllowed(candidate))
                    {
                        continue;
                    }
                    Show(candidate);
                    return;
                }

                if (candidate.Message.Promotional)
                {
                    // The cheap local checks first; only then ask the reminder service.
                    var hold = LocalHoldReason(candidate, now);
                    // When a local hold applies, the reminder service is never called, and the
                    // hold becomes the skip reason.
                    var decision = hold is not null
                        ? PromotionDecision.Skip(hold)
                        : await _reminders.CheckInAppPromotionAsync(candidate.Message.Test, CancellationToken.None);
                    if (!decision.IsAllowed)
                    {
                        // A refusal with no reason is recorded as "other".
                        _messaging.MarkSkipped(candidate, decision.SkipReason ?? "other");
                        continue;
                    }
                }

                _messaging.MarkShown(candidate);
                // The message is looked up again after MarkShown, so the card holds the stored
                // copy. If Find returns null, the card hides.
                Show(_messaging.Find(candidate.Message.CampaignId));
                return;
            }
        }
        catch (Exception e) when (e is IOException or TimeoutException or InvalidOperationException)
        {
            _log.Warn("Message card skipped: " + e.Message);
        }
        finally
        {
            // The guard is cleared even on an exception, or no refresh would run again.
            _evaluating = false;
        }
    }

    /// <summary>
    /// The first stopping condition that does not need a round-trip. Test messages need only the master switch.
    /// Promotions are held for a subscriber, for do-not-disturb, and unless the plan is expired and eligibility is fresh.
    /// </summary>
    private string? LocalHoldReason(StoredMessage message, DateTimeOffset now)
    {
        // This card is always the in-app surface, so the master switch alone decides for a test message.
        if (message.Message.Test)
        {
            return _reminders.State.InAppRemindersEnabled ? null : "preference_off";
        }

        if (_plan.HasAccess)
        {
            return "premium";
        }

        // Do-not-disturb on this PC holds every promotion.
        if (_schedule.Settings.DoNotDisturbOn)
        {
            return "do_not_disturb";
        }

        // Only an expired plan with fresh eligibility may show a promotion. A plan that was never
        // activated, or one whose eligibility is stale, is held as "status_unknown".
        return _plan.IsExpired && _messaging.EligibilityIsFresh(now) ? null : "status_unknown";
    }

    /// <summary>
    /// This is looser than LocalHoldReason: it skips the freshness check, so a promotion already on
    /// screen stays while eligibility ages. Turning reminders off always removes it, and a test
    /// message needs only that switch.
    /// </summary>
    private bool PromotionStillAllowed(StoredMessage message) =>
        _reminders.State.InAppRemindersEnabled && (message.Message.Test || (_plan.IsExpired && !_schedule.Settings.DoNotDisturbOn));

    private void Show(StoredMessage? message)
    {
        _current = message;
        // The old image is cleared first, so the previous card's picture never shows on the new
        // card even briefly.
        Image = null;
        var image = message?.Message.Image;
        if (image is not null)
        {
            LoadImage(message!, image);
        }
        // One call however many properties changed.
        Raise(new[]
        {
            nameof(HasMessage), nameof(Title), nameof(Body), nameof(Kicker), nameof(HasPrimary), nameof(PrimaryLabel), nameof(DismissLabel),
            nameof(IsPromotional), nameof(PriceText), nameof(HasImage), nameof(ImageAlt), nameof(ImageStretch), nameof(ImageHorizontal),
            nameof(ImageVertical), nameof(AccessibleName),
        });
        // Command CanExecute depends on _current, so the buttons are asked to re-query.
        CommandManager.InvalidateRequerySuggested();
        // A new card is spoken once, as kicker and title.
        if (message is not null)
        {
            _status.Announce(Kicker + ": " + message.Message.Title);
        }
    }

    /// <summary>
    /// Loads the card's image. A bad address, or a download or decode that fails, just drops the image; the card
    /// shows without it.
    /// </summary>
    private void LoadImage(StoredMessage message, MessageImage image)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(image.Url, UriKind.Absolute);
            // Decoding is capped at 640 pixels wide. A 1200-wide image decodes at 640, and a
            // 300-wide one at 300.
            bitmap.DecodePixelWidth = Math.Min(image.Width, 640);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.EndInit();

            // A remote image finishes after it is assigned, so HasImage is raised again on the UI
            // thread when the download ends.
            bitmap.DownloadCompleted += (_, _) => OnUi(() => Raise(nameof(HasImage)));
            // A failed download drops the image, and the card stays up without it.
            bitmap.DownloadFailed += (_, _) => OnUi(() => { Image = null; Raise(nameof(HasImage)); });
            Image = bitmap;
        }
        catch (Exception e) when (e is UriFormatException or NotSupportedException or IOException or InvalidOperationException)
        {
            _log.Warn("A message image couldn't be loaded: " + e.GetType().Name);
            Image = null;
        }
        Raise(nameof(HasImage));
    }

    private void Primary()
    {
        if (_current is not { Message.PrimaryAction: { } action } message)
        {
            return;
        }

        _messaging.MarkClicked(message);
        // The card hides before the destination opens. Events are flushed without waiting, and a
        // failed flush does not block the click.
        Show(null);
        _actions.Open(action.Destination);
        _ = _messaging.FlushEventsAsync(CancellationToken.None);
    }

    private void Dismiss()
    {
        if (_current is not { } message)
        {
            return;
        }

        _messaging.MarkDismissed(message);
        Show(null);
        _status.Announce("Message closed.");
        _ = _messaging.FlushEventsAsync(CancellationToken.None);
        // After a dismissal, the next eligible message may take the card's place.
        _ = RefreshAsync();
    }

    /// <summary>
    /// One click turns subscription offers off: the current card and every promotion, now and to come. The choice is
    /// recorded with "message" as its source. Test messages are unaffected.
    /// </summary>
    private void TurnOffSuggestions()
    {
        if (_current is { } message)
        {
            // The current card is recorded as dismissed before promotions are withdrawn, even if
            // it is a test message.
            _messaging.MarkDismissed(message);
        }

        // The preference is turned off first, so any refresh triggered along the way already sees
        // promotions as not allowed.
        _reminders.TurnOffAllReminders();
        _agreements.RecordOffersChoice(enabled: false, source: "message");
        _background.Sync();
        // Promotions already stored are withdrawn on this PC too, not just future ones.
        _messaging.WithdrawPromotionsLocally("preference_off");
        Show(null);
        _status.Announce("Subscription offers are off. You can turn them back on in Settings, Notifications.");
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or already on the UI thread, the action runs inline.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Marshalling is asynchronous. The event handler returns before the action runs, and any
        // task it starts is not awaited.
        dispatcher.BeginInvoke(action);
    }
}
