using System.Net.Http;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Licensing;
using Miravex.PcCare.Reminders.Scheduling;
using System.Windows.Threading;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// Your PC Care subscription, as the app presents it: the plan state, the wording for the lock
/// screen and the neutral notices, and a periodic re-check with the server while the app is open.
/// When the server can't be reached, or the PC's clock seems to have been set back, the state is
/// reported as unknown rather than guessed.
/// </summary>
public sealed class PlanStatus : ObservableObject
{
    public const string TrialOfferTitle = "Try all Miravex PC Care features free for 7 days.";

    public const string TrialOfferText =
        "No card required. After 7 days, a subscription is required to continue using the " +
        "app's tools. One user account covers one registered PC.";

    private readonly LicenseService _license;
    private readonly IAppLog _log;
    private readonly DispatcherTimer _timer;
    private bool _checking;
    private SubscriptionStatus? _lastCheck;

    private static readonly string[] PaidEndedStatuses =
        ["subscription_inactive", "canceled", "cancelled", "unpaid", "incomplete_expired", "paused"];

    private static readonly string[] LastKnownActiveStatuses = ["active", "trialing", "past_due"];

    // How often the subscription is quietly re-confirmed with the server while the window stays open.
    private static readonly TimeSpan BackgroundCheckInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Starting at construction time means the first background check comes about an hour after the
    /// app opens, not immediately.
    /// </summary>
    private DateTimeOffset _lastBackgroundCheck = DateTimeOffset.UtcNow;
    private bool _backgroundCheckRunning;

    public PlanStatus(LicenseService license, AccountService account, IAppLog log)
    {
        _license = license;
        _log = log;
        // License and account events may come from worker threads; Recompute raises property
        // changes, so it is marshalled to the UI thread.
        _license.Changed += (_, _) => OnUi(Recompute);
        account.Changed += (_, _) => OnUi(Recompute);
        Recompute();

        // Once a minute: notice the moment the trial runs out, and re-check with the server when due.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF application, for example when one isn't running, there is no timer, and
        // the state changes only through events and explicit refreshes.
        if (dispatcher is not null)
        {
            _timer = new DispatcherTimer(
                TimeSpan.FromMinutes(1),
                DispatcherPriority.Background,
                (_, _) =>
                {
                    Recompute();
                    // Fire-and-forget is used here because RecheckIfDueAsync catches connectivity
                    // failures itself, and the tick must not wait on the network.
                    _ = RecheckIfDueAsync();
                },
                dispatcher);
            _timer.Start();
        }
    }

    public PlanState State { get; private set; }

    /// <summary>True for a trial and for a paid subscription.</summary>
    public bool HasAccess => State is PlanState.Trial or PlanState.Paid;

    public bool IsLocked => !HasAccess;
    public bool IsTrial => State == PlanState.Trial;
    public bool IsPaid => State == PlanState.Paid;
    public bool IsExpired => State == PlanState.Expired;
    public bool IsNotActivated => State == PlanState.NotActivated;
    public bool IsRegisteredElsewhere => State == PlanState.RegisteredElsewhere;
    public bool IsNeutral => State is PlanState.ConfirmingPayment or PlanState.Checking or PlanState.Unknown;

    /// <summary>
    /// Expired, and the last known subscription status is not one of a paid subscription that
    /// has ended (<see cref="PaidEndedStatuses"/>) — so it was the trial that ran out.
    /// </summary>
    public bool IsTrialExpired => IsExpired &&
        !PaidEndedStatuses.Contains(_license.View.Status ?? "", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is true while no subscription is being paid, whether on trial or expired. Neutral and
    /// registered-elsewhere states are excluded.
    /// </summary>
    public bool IsUnpaid => State is PlanState.Trial or PlanState.Expired;

    /// <summary>When the trial ends, for “Trial ends …”. Only while on a trial or expired:
    /// a subscriber has no “trial ends”.</summary>
    public DateTimeOffset? TrialEndsAt => IsTrial || IsExpired ? _license.View.TrialEndsAt : null;

    /// <summary>e.g. “Ends 18/06/2026”. Empty when there is no trial and no end to name.</summary>
    public string TrialEndsText => IsTrial && TrialEndsAt is { } ends ? "Ends " + Format.ShortDate(ends) : "";

    /// <summary>The Overview's line about when the trial ends, in the computer's own time zone
    /// (<see cref="ReminderTexts.TrialEndsAtLine"/>, which owns that sentence).</summary>
    public string TrialEndsLongText =>
        IsTrial && TrialEndsAt is { } ends ? ReminderTexts.TrialEndsAtLine(ends, TimeZoneInfo.Local) : "";

    /// <summary>
    /// What the app is doing while the plan is neither granted nor withdrawn: confirming a payment,
    /// asking the server, or unable to reach it.
    /// </summary>
    public string NeutralText => State switch
    {
        PlanState.ConfirmingPayment => "Confirming your payment…",
        PlanState.Checking => "Checking your subscription…",
        PlanState.Unknown when _license.ClockRolledBack => "Check your PC's date and time",
        PlanState.Unknown => "Subscription status unavailable",
        _ => ""
    };
    public string NeutralDetail => State switch
    {
        PlanState.ConfirmingPayment =>
            "This usually takes less than a minute. You don't need to pay again.",
        PlanState.Checking =>
            "PC Care is confirming your trial or subscription with Miravex.",
        PlanState.Unknown when _license.ClockRolledBack =>
            "Your PC's date or time seems to have been set back, so PC Care can't confirm your trial " +
            "right now. Check the date and time in Windows Settings, then choose \"Check subscription now\".",
        PlanState.Unknown =>
            "PC Care couldn't reach Miravex to confirm your trial or subscription. It will try again.",
        _ => ""
    };

    /// <summary>
    /// Trial and Paid fall to the default, but the lock screen shows only when IsLocked, so the
    /// trial offer covers NotActivated.
    /// </summary>
    public string LockTitle => State switch
    {
        PlanState.Expired => IsTrialExpired ? "Your 7-day trial has ended." : "Your subscription has ended.",
        PlanState.RegisteredElsewhere => "This account is licensed to another PC.",
        PlanState.ConfirmingPayment => "Confirming your payment",
        PlanState.Checking => "Checking your subscription",
        PlanState.Unknown => "PC Care couldn't confirm your trial or subscription",
        _ => "Start your 7-day trial"
    };
    public string LockMessage => State switch
    {
        PlanState.Expired =>
            "Subscribe to continue using Miravex PC Care's tools. Your settings have been saved.",
        PlanState.RegisteredElsewhere =>
            "Each account covers one registered PC. Use a separate account for this computer, or " +
            "contact support if you are replacing your licensed PC.",
        PlanState.ConfirmingPayment =>
            "The tools unlock as soon as the payment provider confirms your payment. This usually " +
            "takes less than a minute, and you don't need to pay again.",
        PlanState.Checking => "This takes a moment.",
        PlanState.Unknown => NeutralDetail + " If you've already subscribed, you don't need to pay again.",
        _ => TrialOfferText
    };

    /// <summary>The plan as the reminders see it.</summary>
    public ReminderAccess ReminderAccess => State switch
    {
        PlanState.Trial => ReminderAccess.Trial,
        PlanState.Paid => ReminderAccess.Subscribed,
        PlanState.Expired => ReminderAccess.Expired,
        PlanState.NotActivated => ReminderAccess.NotActivated,
        _ => ReminderAccess.Undecided
    };

    /// <summary>
    /// The plan in a single reported word: "trial", "paid", "expired", "none", "pending", or
    /// "unknown" while the state can't be told.
    /// </summary>
    public string ReportedPlan => State switch
    {
        PlanState.Trial => "trial",
        PlanState.Paid => "paid",
        PlanState.Expired => "expired",
        PlanState.NotActivated or PlanState.RegisteredElsewhere => "none",
        PlanState.ConfirmingPayment => "pending",
        _ => "unknown",
    };

    /// <summary>
    /// Raised when the plan changes to expired.
    /// </summary>
    public event EventHandler? AccessEnded;

    public event EventHandler? Changed;

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Without a credential there is nothing to ask, and a current subscriber needs no startup
        // check. _lastCheck is cleared so an old failed check can't force Unknown.
        if (!_license.HasCredential || _license.Current.IsSubscriber)
        {
            _lastCheck = null;
            Recompute();
            return;
        }
        // Checking is shown while the request runs. The finally block clears it even when the
        // check fails or is cancelled.
        _checking = true;
        Recompute();
        try
        {
            _lastCheck = await _license.CheckAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException)
        {
            _log.Info($"Subscription check at startup didn't finish ({ex.GetType().Name}).");
            _lastCheck = SubscriptionStatus.Unknown;
        }
        finally
        {
            _checking = false;
            Recompute();
        }
    }

    private void Recompute()
    {
        var entitlement = _license.Current;
        var view = _license.View;

        // A trial whose end has passed, for someone who isn't a subscriber.
        var trialLapsed = view.TrialEndsAt is { } ends && ends <= DateTimeOffset.UtcNow &&
            !entitlement.IsSubscriber;
        // Order matters. A current subscriber wins first, then a pending payment, then an
        // in-flight check, then another PC, then a set-back clock, each hiding the tests below it.
        // For example, with an active subscription and a rolled-back clock, the state is still
        // Paid.
        var state =
            entitlement.IsSubscriber ? (entitlement.IsTrial ? PlanState.Trial : PlanState.Paid) :
            _license.IsActivationPending ? PlanState.ConfirmingPayment :
            _checking ? PlanState.Checking :
            view.RegisteredElsewhere ? PlanState.RegisteredElsewhere :
            // A clock that has been set back comes before every judgement that depends on it.
            _license.ClockRolledBack ? PlanState.Unknown :
            trialLapsed && view.Status is not ("subscription_inactive" or "canceled") ? PlanState.Expired :
            _license.HasCredential &&
            _lastCheck is SubscriptionStatus.Unknown ? PlanState.Unknown :
            view.AccessEnded && _license.HasCredential &&
            LastKnownActiveStatuses.Contains(view.Status ?? "", StringComparer.OrdinalIgnoreCase) ? PlanState.Unknown :
            view.AccessEnded ? PlanState.Expired :
            PlanState.NotActivated;
        var previous = State;
        if (state != previous)
        {
            State = state;
            Raise(
                nameof(State), nameof(HasAccess), nameof(IsLocked), nameof(IsTrial), nameof(IsPaid),
                nameof(IsExpired), nameof(IsTrialExpired), nameof(IsNotActivated), nameof(IsRegisteredElsewhere),
                nameof(IsNeutral), nameof(IsUnpaid), nameof(NeutralText), nameof(NeutralDetail), nameof(TrialEndsAt),
                nameof(TrialEndsText), nameof(TrialEndsLongText), nameof(LockTitle), nameof(LockMessage),
                nameof(ReminderAccess), nameof(ReportedPlan));
            Changed?.Invoke(this, EventArgs.Empty);

            // Only a Trial-to-Expired or Trial-to-NotActivated change whose end time has passed
            // asks the server to confirm. The result arrives through the license Changed event.
            if (previous == PlanState.Trial && state is PlanState.Expired or PlanState.NotActivated
                && view.TrialEndsAt is { } trialEnds && trialEnds <= DateTimeOffset.UtcNow)
            {
                // Lapse of time, not an answer from the server.
                _log.Info("The trial ended; confirming with the server.");
                _ = ConfirmTrialEndAsync();
            }
            // AccessEnded fires once per change into Expired, never while Expired persists,
            // because this branch runs only when the state differs.
            if (state == PlanState.Expired) AccessEnded?.Invoke(this, EventArgs.Empty);
        }
        else if (state == PlanState.Trial)
        {
            Raise(nameof(TrialEndsAt), nameof(TrialEndsText), nameof(TrialEndsLongText));
        }
    }

    /// <summary>
    /// Re-confirms the subscription with the server at most once per
    /// <see cref="BackgroundCheckInterval"/> while the window stays open. A check that fails for
    /// reasons of connectivity is logged and ignored. The timer is on the UI thread:
    /// <see cref="Recompute"/> needs to run there.
    /// </summary>
    private async Task RecheckIfDueAsync()
    {
        var now = DateTimeOffset.UtcNow;
        // The running flag stops a slow check from overlapping the next minute tick. The interval
        // is counted from when a check starts, not when it ends.
        if (_backgroundCheckRunning || now - _lastBackgroundCheck < BackgroundCheckInterval ||
            !_license.HasCredential) return;
        _backgroundCheckRunning = true;
        // The timestamp is set before the request, so a failing check is not retried until the
        // next interval.
        _lastBackgroundCheck = now;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await _license.RefreshIfDueAsync(timeout.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException)
        {
            _log.Info($"Background subscription check didn't finish ({ex.GetType().Name}).");
        }
        finally
        {
            _backgroundCheckRunning = false;
            Recompute();
        }
    }

    /// <summary>
    /// Cancellation is not used, so this waits for LicenseService's own completion or failure.
    /// Failures are only logged, and the next tick or event recomputes.
    /// </summary>
    private async Task ConfirmTrialEndAsync()
    {
        try
        {
            await _license.RefreshAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException)
        {
            _log.Info($"Couldn't confirm the end of the trial yet ({ex.GetType().Name}).");
        }
    }

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // This runs inline when already on the UI thread or when no application exists. Otherwise
        // it is queued and runs later, not before this call returns.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
