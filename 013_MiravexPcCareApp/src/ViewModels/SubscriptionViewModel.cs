/*
 * Runs the subscription page. Every label, flag and message on the page is derived from the
 * license service's current view and from the account service. The page runs the trial, sign-in,
 * checkout, key activation, status check and billing-portal flows as commands. Plan cards start
 * from the configured plans, take cached server prices in the constructor and live prices just
 * before checkout, and choosing one card clears the others. Two busy flags, IsWorking and
 * IsWaitingForPurchase, together disable conflicting commands, and a live checkout wait keeps its
 * cancellation source in _waitCts so the cancel commands can end it. ShowMessage or RaiseView
 * re-raises the derived properties after each change, and so do the license, account and support
 * change events.
 */
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.App.Views;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Licensing;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// Nothing is cached here except the plan cards, the message and the busy flags. Status text is
/// recomputed from View each time it is read, so raising change notifications is what keeps the
/// page current.
/// </summary>
public sealed class SubscriptionViewModel : PageViewModel
{
    /// <summary>How long the screen waits for the purchase to be confirmed.</summary>
    private static readonly TimeSpan PurchaseWait = TimeSpan.FromMinutes(30);

    /// <summary>Short on purpose. Plan and renewal reminders are notifications, not homepage bullets.</summary>
    public const string Benefits = "All tools · 1 PC · Free phone support";

    /// <summary>
    /// Supplies View and carries out the activation, restore, checkout, purchase-wait, refresh and
    /// billing-portal calls made from this page.
    /// </summary>
    private readonly LicenseService _license;
    private readonly AccountService _account;
    private readonly PlanCache _planCache;
    private readonly IShellService _shell;
    private readonly IDialogService _dialogs;
    private readonly StatusAnnouncer _status;
    private readonly ProductConfiguration _product;
    private readonly SupportDirectory _support;
    private readonly IAppLog _log;

    /// <summary>
    /// Holds a token source only while CheckoutAsync waits for a purchase, and is cleared in that
    /// method's finally block. At other times it is null, which is why the cancel paths call it
    /// with the null-conditional operator.
    /// </summary>
    private CancellationTokenSource? _waitCts;

    /// <summary>
    /// Raised when the backend reports that the subscription belongs to another PC.
    /// </summary>
    public event EventHandler? RegisteredElsewhere;

    /// <summary>
    /// Builds the plan cards, wires card selection, creates every command and then subscribes to
    /// the services' change events. Placements is used for the checkout attribution marker, and
    /// navigation only for the support link.
    /// </summary>
    public SubscriptionViewModel(
        LicenseService license,
        AccountService account,
        PlanCache planCache,
        IShellService shell,
        IDialogService dialogs,
        StatusAnnouncer status,
        ProductConfiguration product,
        SupportDirectory support,
        PlacementsViewModel placements,
        NavigationRequests navigation,
        IAppLog log)
    {
        Placements = placements;
        _license = license;
        _account = account;
        _planCache = planCache;
        _shell = shell;
        _dialogs = dialogs;
        _status = status;
        _product = product;
        _support = support;
        _log = log;

        // What is shown until the backend answers, and the fallback when it cannot be reached at all.
        Plans = [.. product.Plans.Select((p, i) => new PlanChoice(p, i == 0))];

        // A price cached from the server's last answer is more trustworthy than the fallback baked into this build.
        foreach (PlanInfo cached in _planCache.Read(DateTimeOffset.UtcNow))
        {
            // Only a card whose Id equals a cached PlanId is updated, so cached entries for plans
            // this build doesn't list are ignored. FirstOrDefault means that if two cards share an
            // id, only the first one takes the cached price.
            Plans.FirstOrDefault(p => p.Id == cached.PlanId)?.Update(cached);
        }

        // Runs after the cache overlay so that the savings figure uses cached amounts when there
        // are any, rather than the configured fallback amounts.
        ApplySavings();

        foreach (var plan in Plans)
        {
            // When a card raises Selected, all the other cards are deselected, and the properties
            // that depend on the selection are re-raised so the price and billing terms follow the
            // new card.
            plan.Selected += (_, _) =>
            {
                foreach (var other in Plans.Where(o => !ReferenceEquals(o, plan)))
                {
                    other.IsSelected = false;
                }

                Raise(nameof(SelectedPlan), nameof(Price), nameof(BillingTerms));
            };
        }

        // Upgrade checks only the paid flag, not IsSubscriber, so a person in a trial can still
        // choose a plan. It is blocked during any checkout work and while a purchase still awaits
        // confirmation.
        UpgradeCommand = new AsyncRelayCommand(BeginUpgradeAsync, () => !IsCheckoutInProgress && !View.IsPaidSubscriber && !View.PurchasePending);
        foreach (var plan in Plans)
        {
            // Each card's own button marks that card as selected before running the shared upgrade
            // command, so checkout picks up this card's plan. The button is enabled exactly when
            // the upgrade command is.
            plan.SubscribeCommand = new AsyncRelayCommand(
                async () =>
                {
                    plan.IsSelected = true;
                    await UpgradeCommand.ExecuteAsync(null);
                },
                () => UpgradeCommand.CanExecute(null));
        }

        // Unlike Upgrade, the trial command is unavailable to any subscriber, including someone
        // already in a trial.
        StartTrialCommand = new AsyncRelayCommand(StartTrialAsync, () => !IsCheckoutInProgress && !View.IsSubscriber && !View.PurchasePending);
        SignInCommand = new AsyncRelayCommand(SignInAndRestoreAsync, () => !IsCheckoutInProgress);
        SignOutCommand = new AsyncRelayCommand(SignOutAsync, () => !IsCheckoutInProgress && _account.IsSignedIn);
        UseAnotherAccountCommand = new AsyncRelayCommand(UseAnotherAccountAsync, () => !IsCheckoutInProgress);
        // Offered only while CheckoutAsync is in its purchase wait. It does not set _abandoned, so
        // the wait ends with the ordinary stopped-waiting message.
        CancelWaitCommand = new RelayCommand(CancelWait, () => IsWaitingForPurchase);
        // Key activation requires input that is not blank and no other work in progress.
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, () => !IsWorking && !string.IsNullOrWhiteSpace(KeyInput));
        // Check-now needs something to check: a stored credential, or a purchase that is still
        // pending.
        CheckNowCommand = new AsyncRelayCommand(CheckNowAsync, () => !IsWorking && (View.HasCredential || View.PurchasePending));
        CancelPendingCommand = new RelayCommand(() =>
        {
            // The flag is set before cancelling so that CheckoutAsync's catch block picks
            // AbandonedMessage. The command also works with no wait running: _waitCts is then
            // null, and only the pending purchase is dropped.
            _abandoned = true;
            _waitCts?.Cancel();
            _license.CancelPendingPurchase();
            ShowMessage(AbandonedMessage, error: false);
        }, () => View.PurchasePending || IsWaitingForPurchase);
        // The billing portal is only reachable with a stored credential.
        ManageBillingCommand = new AsyncRelayCommand(ManageBillingAsync, () => !IsWorking && View.HasCredential);

        DismissTrialNoticeCommand = new RelayCommand(() =>
        {
            _license.DismissTrialNotice();
            _status.Announce("Notice closed.");
        });
        // The policies open in the app.
        OpenPrivacyCommand = new RelayCommand(() => DocumentViewerDialog.Show(Core.Legal.LegalDocumentKind.PrivacyPolicy, null));
        OpenTermsCommand = new RelayCommand(() => DocumentViewerDialog.Show(Core.Legal.LegalDocumentKind.TermsAndConditions, null));
        OpenRefundCommand = new RelayCommand(() => DocumentViewerDialog.Show(Core.Legal.LegalDocumentKind.RefundPolicy, null));
        ContactSupportCommand = new RelayCommand(() => navigation.Go<SupportViewModel>());

        // React when the backend (or the app's own calls) change the answer, including the background
        // checks.
        _license.Changed += (_, _) => OnUi(RaiseView);
        _account.Changed += (_, _) => OnUi(RaiseView);
        _support.Changed += (_, _) => OnUi(() => Raise(nameof(SupportLine)));
    }

    // ------------------------------------------------------------------ view state

    public override bool RequiresToolAccess => false;
    public override string Title => "Subscription";
    public override string Subtitle => "Your plan and account.";
    public override string Glyph => "\uE8C7";
    public override string Group => "Account";
    /// <summary>
    /// The shell's cancel action is mapped to the purchase-wait cancel, so it does something only
    /// while a checkout wait is live.
    /// </summary>
    public override ICommand? CancelCommand => CancelWaitCommand;

    /// <summary>
    /// Read from the license service on every access. No derived property keeps its own copy, which
    /// is why each change has to be followed by RaiseView for the page to update.
    /// </summary>
    public SubscriptionView View => _license.View;
    public bool ShowPaidLayout => View.IsPaidSubscriber;
    public bool ShowTrialLayout => View.IsTrial;
    /// <summary>
    /// The plan cards appear exactly when the paid offer does.
    /// </summary>
    public bool ShowPlanCards => ShowPaidOffer;
    /// <summary>
    /// The status card is the fallback layout, shown when neither the paid layout, the trial layout
    /// nor the trial offer applies.
    /// </summary>
    public bool ShowStatusCard => !ShowPaidLayout && !ShowTrialLayout && !ShowTrialOffer;
    /// <summary>
    /// The compact ended strip takes the place of the full status card after a trial or
    /// subscription has ended. It is suppressed during a pending activation, when the PC is
    /// registered elsewhere, or when the inactive-subscription actions are shown.
    /// ShowStatusCardFull covers the remaining status-card cases.
    /// </summary>
    public bool ShowEndedStrip => ShowStatusCard && (TrialHasEnded || View.IsExpired)
        && !IsActivationPending && !View.RegisteredElsewhere && !ShowInactiveActions;
    public bool ShowStatusCardFull => ShowStatusCard && !ShowEndedStrip;

    /// <summary>
    /// Only the two exact interval strings get a specific title; any other value, including null,
    /// gives the generic one.
    /// </summary>
    public string PaidPlanTitle => View.PlanInterval switch
    {
        "year" => "Yearly plan",
        "month" => "Monthly plan",
        _ => "Your plan"
    };

    /// <summary>
    /// Returns an empty string instead of null so that bindings always receive text.
    /// HasPaidPlanPrice tells the view whether there is a price at all.
    /// </summary>
    public string PaidPlanPrice => View.PlanDisplay ?? "";
    public bool HasPaidPlanPrice => !string.IsNullOrEmpty(View.PlanDisplay);

    public string RenewalLine
    {
        get
        {
            var v = View;
            // Without a period end no date can be given, so the line points the person to Manage
            // subscription instead.
            if (v.CurrentPeriodEnd is not { } end)
            {
                return "Renewal details are in Manage subscription.";
            }

            // A cancellation scheduled for the period end takes precedence over the renewal
            // wording.
            if (v.CancelAtPeriodEnd)
            {
                return $"Ends on {Core.Formatting.Format.ShortDate(end)}. You won't be charged again.";
            }

            var price = v.PlanDisplay;
            // Only the part before the first slash is used as the amount. For example, a display
            // of "$9.99/month" renders as "for $9.99", and a display without a slash is used
            // whole.
            return price is null
                ? $"Renews on {Core.Formatting.Format.ShortDate(end)}."
                : $"Renews on {Core.Formatting.Format.ShortDate(end)} for {price.Split('/')[0]}.";
        }
    }

    /// <summary>The page is already about this PC; the line still says so outright, in one place.</summary>
    public string RegisteredPcLine =>
        $"Registered PC: {Environment.MachineName} (this PC). One account covers one PC.";

    /// <summary>
    /// Compares the backend status string exactly, so a status spelled with different case does not
    /// match.
    /// </summary>
    public bool IsPastDue => View.Status == "past_due";

    /// <summary>
    /// Empty when the license has never been verified, so the bound text collapses rather than
    /// showing a placeholder.
    /// </summary>
    public string LastConfirmedLine =>
        View.LastVerifiedAt is { } at ? $"Last confirmed {Core.Formatting.Format.Relative(at, DateTimeOffset.Now)}." : "";

    public string TrialStatusLine => $"Ends {TrialEndsText}. No card on file; nothing is charged automatically.";

    /// <summary>The plan's commercial name, from the product configuration (SubscriptionPlanName).</summary>
    public string PlanName => _product.SubscriptionPlanName;

    /// <summary>The trial's length in days, from the product configuration (TrialDays).</summary>
    public int TrialDays => _product.TrialDays;

    /// <summary>The plans the person can pick between, in the configuration's order.</summary>
    public IReadOnlyList<PlanChoice> Plans { get; }

    /// <summary>
    /// How much the yearly plan saves against twelve monthly payments, set on the yearly card. Only
    /// computed when both plans have an amount in the same currency; otherwise no figure is shown.
    /// </summary>
    private void ApplySavings()
    {
        // The monthly card is found by its Interval string and the yearly card by IsYearly. In
        // each case the first matching card is used.
        var month = Plans.FirstOrDefault(p => p.Interval == "month");
        var year = Plans.FirstOrDefault(p => p.IsYearly);
        // If either card is missing, SetSavings is never called, so the yearly card keeps any
        // savings figure it already had.
        if (month is null || year is null)
        {
            return;
        }

        // A figure is computed only when both amounts are known and the currencies match ignoring
        // case, so "USD" and "usd" count as the same. Otherwise SetSavings(null) clears an earlier
        // figure, for example when live prices arrive in a different currency.
        year.SetSavings(month.AmountCents is { } m
            && year.AmountCents is { } y
            && string.Equals(month.Currency, year.Currency, StringComparison.OrdinalIgnoreCase)
                ? PlanPricing.Yearly(m, y, year.Currency)
                : null);
    }

    /// <summary>The one the person has highlighted (the first by default).</summary>
    public PlanChoice SelectedPlan => Plans.FirstOrDefault(p => p.IsSelected) ?? Plans[0];

    /// <summary>
    /// Follows SelectedPlan, which falls back to the first card, so there is always a price as long
    /// as the configuration lists at least one plan.
    /// </summary>
    public string Price => SelectedPlan.Display;

    /// <summary>Both prices at once, for the reassurance line on the status card.</summary>
    public string PriceSummary => string.Join(" or ", Plans.Select(p => p.Display));

    /// <summary>The payment page repeats the amount, the interval and that it renews, before anything may charge.</summary>
    public string BillingTerms
    {
        get
        {
            // Every interval other than "year", null included, is described as monthly.
            var unit = SelectedPlan.Interval == "year" ? "year" : "month";
            var when = unit == "year" ? "yearly" : "monthly";
            return $"{Price}, billed {when}. Renews automatically every {unit} until you cancel. Cancel anytime with Manage subscription; you keep access until the end of the {unit} you've paid for. Paid access starts only after Miravex confirms your payment.";
        }
    }

    /// <summary>Where the support line points, so the person does not need to leave the screen.</summary>
    public string? SupportLine
    {
        get
        {
            var phone = _support.Phone;
            // Without a phone number the whole line is null so the view can hide it. Hours and
            // ChargesText are inserted exactly as the directory holds them.
            return phone is null ? null : $"Need help? Call {phone}, {_support.Hours}. {_support.ChargesText}";
        }
    }

    public bool IsPremium => View.IsSubscriber;
    public bool IsPaidPremium => View.IsPaidSubscriber;
    public bool IsTrial => View.IsTrial;
    /// <summary>
    /// Chooses only between trial and subscribed wording. The view is expected to show it only when
    /// IsPremium is true.
    /// </summary>
    public string BadgeText => IsTrial ? "Trial" : "Subscribed";

    /// <summary>The person came back from a started checkout that is not confirmed yet.</summary>
    public bool IsActivationPending => View.PurchasePending && !View.IsSubscriber;

    /// <summary>
    /// Exposed under its own name so the view can bind to it; RaiseView re-raises it together with
    /// the rest of the derived view.
    /// </summary>
    public bool IsRegisteredElsewhere => View.RegisteredElsewhere;

    /// <summary>
    /// The general offer is for non-subscribers and for trial users. It is hidden while a purchase
    /// is pending and when the account is licensed to another PC.
    /// </summary>
    public bool ShowOffer => (!View.IsSubscriber || View.IsTrial) && !View.PurchasePending && !View.RegisteredElsewhere;
    /// <summary>
    /// Signed-out people always see the trial offer, because eligibility can only be known after
    /// sign-in. Signed-in people need the account's trial record to say eligible, and a missing
    /// record counts as not eligible. Expired subscriptions never see it.
    /// </summary>
    public bool ShowTrialOffer =>
        !View.IsSubscriber && !View.PurchasePending && !View.RegisteredElsewhere && !View.IsExpired
        && (!IsSignedIn || (_account.Trial?.IsEligible ?? false));
    /// <summary>
    /// The paid offer is shown when an offer is due and the trial offer is not taking its place, or
    /// during a trial.
    /// </summary>
    public bool ShowPaidOffer => ShowOffer && (!ShowTrialOffer || IsTrial);
    /// <summary>
    /// Shown for a stored credential that is not active, not pending and not registered elsewhere.
    /// It also needs either a license key or a status outside the no-subscription and trial family;
    /// null and those trial statuses lead to the plain offer instead.
    /// </summary>
    public bool ShowInactiveActions => View.HasCredential && !View.IsSubscriber && !View.PurchasePending && !View.RegisteredElsewhere
        && (View.HasLicenseKey
            || View.Status is not (null or "no_subscription" or "trial_ended" or "trial_ineligible" or "trial_used"));

    /// <summary>
    /// There are three versions: trial users are asked to keep going, trial-eligible people are
    /// offered the trial, and everyone else gets both prices via PriceSummary.
    /// </summary>
    public string OfferTitle => IsTrial
        ? "Keep using Miravex PC Care after your trial"
        : ShowTrialOffer
            ? "Try all Miravex PC Care features free for 7 days."
            : $"Subscribe: {PriceSummary}";

    public string OfferIntro => IsTrial
        ? $"Your trial ends {TrialEndsText}. Nothing is charged automatically. After the trial, a subscription is required to keep using the app's tools."
        : ShowTrialOffer
            ? "No card required. After 7 days, a subscription is required to continue using the app's tools. One user account covers one registered PC."
            : "Choose monthly or yearly. Cancel anytime. Your settings have been saved.";

    /// <summary>
    /// Signed-out people are told that an account will be created first, which matches
    /// StartTrialAsync sending them to registration.
    /// </summary>
    public string TrialButtonText => IsSignedIn
        ? $"Start my {TrialDays}-day trial"
        : "Create account & start my trial";

    public string UpgradeButtonText => IsTrial ? "Choose this plan" : "Subscribe";

    /// <summary>
    /// Gives "on &lt;short date&gt; at &lt;local short time&gt;", with the time taken from the
    /// local conversion using the "t" format. It falls back to "soon" when the backend gave no end
    /// time.
    /// </summary>
    public string TrialEndsText => View.TrialEndsAt is { } end ? $"on {Core.Formatting.Format.ShortDate(end)} at {end.ToLocalTime():t}" : "soon";
    public bool ShowTrialEndedNotice => View.ShowTrialEndedNotice;
    /// <summary>
    /// The date is added only when the backend supplied a trial end; otherwise the sentence reads
    /// "Your 7-day trial ended." with no date.
    /// </summary>
    public string TrialEndedText =>
        "Your 7-day trial ended"
        + (View.TrialEndsAt is { } ended ? " on " + Core.Formatting.Format.ShortDate(ended) : "")
        + ". Subscribe to continue using Miravex PC Care's tools. Your settings have been saved, and nothing was charged.";

    public bool IsSignedIn => _account.IsSignedIn;
    public string? AccountName => _account.Profile?.Name;
    public string? AccountEmail => _account.Profile?.Email;
    public bool IsSignedOut => !IsSignedIn;

    /// <summary>
    /// The checks run in a fixed order and the first match wins. A trial is tested before the
    /// subscriber flag, and a pending activation before registered-elsewhere, so each state gets
    /// one headline.
    /// </summary>
    public string StatusHeadline
    {
        get
        {
            if (View.IsTrial)
            {
                return "Your 7-day trial is active";
            }

            if (View.IsSubscriber)
            {
                return "Your subscription is active on this PC";
            }

            if (IsActivationPending)
            {
                return "Confirming your payment";
            }

            if (View.RegisteredElsewhere)
            {
                return "This account is licensed to another PC.";
            }

            if (TrialHasEnded)
            {
                return "Your 7-day trial has ended.";
            }

            if (View.IsExpired)
            {
                return "Your subscription has ended.";
            }

            // This fallback separates a credential with a real status from nothing at all. A
            // credential with any status other than null or "no_subscription" reads as inactive;
            // otherwise the PC is described as not activated.
            return View.HasCredential && View.Status != null && View.Status != "no_subscription"
                ? "Your subscription isn't active right now"
                : "Not activated on this PC yet";
        }
    }

    /// <summary>True when the 7-day trial has ended (merged server view from status, login, or checkout).</summary>
    private bool TrialHasEnded =>
        !View.IsTrial && !View.IsSubscriber && !View.RegisteredElsewhere
        && (View.ShowTrialEndedNotice || View.Status is "trial_ended" or "trial_used"
            || (View.IsExpired && View.TrialEndsAt is not null && View.CurrentPeriodEnd is null));

    /// <summary>
    /// Uses the same branch order as StatusHeadline so the detail always explains the headline
    /// above it. The lines are then joined into a single paragraph.
    /// </summary>
    public string StatusDetail
    {
        get
        {
            var v = View;
            // The lines are collected and joined with single spaces, so each branch can add zero
            // or more sentences independently.
            var lines = new System.Collections.Generic.List<string>();
            if (v.IsTrial)
            {
                lines.Add($"It ends {TrialEndsText}. No card is on file and nothing is charged automatically. After the trial, a subscription is required to keep using the app's tools; your settings are kept either way.");
                if (v.LastVerifiedAt is { } checkedTrialAt)
                {
                    lines.Add($"Last confirmed {Core.Formatting.Format.Relative(checkedTrialAt, DateTimeOffset.Now)}.");
                }
            }
            else if (v.IsSubscriber)
            {
                if (v.CurrentPeriodEnd is { } end)
                {
                    lines.Add(v.CancelAtPeriodEnd
                        ? $"Your subscription is set to end on {Core.Formatting.Format.ShortDate(end)}. After that, the tools are locked and your settings are kept."
                        : $"Renews on {Core.Formatting.Format.ShortDate(end)}.");
                }

                if (v.Status == "past_due")
                {
                    lines.Add("Your last payment didn't go through. Update your card with Manage subscription to keep using the tools.");
                }

                lines.Add("This PC is your account's registered PC.");
                if (v.LastVerifiedAt is { } checkedAt)
                {
                    lines.Add($"Last confirmed {Core.Formatting.Format.Relative(checkedAt, DateTimeOffset.Now)}.");
                }
            }
            else if (IsActivationPending)
            {
                lines.Add("The tools unlock as soon as the payment provider confirms your payment. This usually takes less than a minute, and you don't need to pay again.");
            }
            else if (v.RegisteredElsewhere)
            {
                lines.Add(
                    "Each account covers one registered PC. Use a separate account for this computer, or contact support if you are replacing your licensed PC.");
            }
            else if (TrialHasEnded)
            {
                lines.Add(
                    $"{(v.TrialEndsAt is { } e ? $"It ended on {Core.Formatting.Format.ShortDate(e)}. " : "")}Subscribe to keep using the tools. Your settings are saved and nothing was charged.");
            }
            else if (v.IsExpired)
            {
                lines.Add("Subscribe to continue using Miravex PC Care's tools. Your settings have been saved.");
            }
            else if (v.HasCredential && v.Status != null && v.Status != "no_subscription")
            {
                // An empty status means the backend couldn't be confirmed. Any other status is
                // quoted with underscores turned into spaces, so "past_due" shows as "past due".
                lines.Add(v.Status == ""
                    ? "PC Care couldn't confirm the subscription."
                    : $"The subscription status is \"{v.Status.Replace('_', ' ')}\".");
                lines.Add("You can restart it with Manage subscription.");
            }
            else
            {
                lines.Add("The tools unlock when a 7-day trial or a subscription is active on this PC. Your account, settings and support are always available.");
            }

            // A problem reported by the license view is appended after the branch text. It is left
            // out when registered elsewhere, because that branch already explains the situation.
            if (v.Problem is { } problem && !v.RegisteredElsewhere)
            {
                lines.Add(problem);
            }

            return string.Join(" ", lines);
        }
    }

    private string _keyInput = "";
    /// <summary>
    /// ActivateCommand's availability reads this value. ActivateAsync sends it unchanged and clears
    /// it only after a successful activation.
    /// </summary>
    public string KeyInput { get => _keyInput; set => Set(ref _keyInput, value); }

    private string? _message;
    public string? Message { get => _message; private set => Set(ref _message, value); }

    private bool _messageIsError;
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }

    private bool _isWorking;

    public bool IsWorking
    {
        get => _isWorking;
        private set
        {
            // Only an actual change raises IsCheckoutInProgress and asks WPF to re-query every
            // command, so commands re-evaluate their guards when work starts or ends.
            if (Set(ref _isWorking, value))
            {
                Raise(nameof(IsCheckoutInProgress));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private bool _isWaitingForPurchase;

    public bool IsWaitingForPurchase
    {
        get => _isWaitingForPurchase;
        private set
        {
            // Same pattern as IsWorking: the combined flag and command availability are refreshed
            // only when the value really changes.
            if (Set(ref _isWaitingForPurchase, value))
            {
                Raise(nameof(IsCheckoutInProgress));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// True during either the working phase or the purchase wait. The guards at the start of
    /// StartTrialAsync and BeginUpgradeAsync use it to return silently if called again mid-flow.
    /// </summary>
    public bool IsCheckoutInProgress => IsWorking || IsWaitingForPurchase;

    // ------------------------------------------------------------------ commands

    public AsyncRelayCommand UpgradeCommand { get; }
    public AsyncRelayCommand StartTrialCommand { get; }
    public AsyncRelayCommand SignInCommand { get; }
    public AsyncRelayCommand SignOutCommand { get; }
    public AsyncRelayCommand UseAnotherAccountCommand { get; }
    public ICommand CancelWaitCommand { get; }
    public AsyncRelayCommand ActivateCommand { get; }
    public AsyncRelayCommand CheckNowCommand { get; }
    public ICommand CancelPendingCommand { get; }
    public AsyncRelayCommand ManageBillingCommand { get; }
    public ICommand DismissTrialNoticeCommand { get; }
    public ICommand OpenPrivacyCommand { get; }
    public ICommand OpenTermsCommand { get; }
    public ICommand OpenRefundCommand { get; }
    public ICommand ContactSupportCommand { get; }
    public PlacementsViewModel Placements { get; }

    // ------------------------------------------------------------------ page lifecycle

    public Task StartUpgradeAsync() => BeginUpgradeAsync();

    /// <summary>
    /// Public entry point to the sign-in-and-restore flow, the same work SignInCommand runs.
    /// </summary>
    public Task RestoreAccessAsync() => SignInAndRestoreAsync();

    /// <summary>
    /// Refreshes the page as soon as it is shown. It then refreshes the license if it is due,
    /// refreshes the account for signed-in non-subscribers so trial eligibility is current, and
    /// finally resumes polling for any pending purchase.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        RaiseView();
        // Skipped while a flow is running, so navigating here does not start a second backend call
        // next to one already in progress.
        if (View.HasCredential && !IsWorking)
        {
            await _license.RefreshIfDueAsync();
        }

        if (_account.IsSignedIn && !View.IsSubscriber && !IsWorking)
        {
            await _account.RefreshAsync();
        }

        // A purchase still awaiting confirmation is asked about again while the person is here.
        await ResumePendingActivationAsync();
    }

    /// <summary>
    /// The person came back to the Subscription page while it still says the purchase is not confirmed:
    /// keep asking, briefly, until it is.
    /// </summary>
    public async Task ResumePendingActivationAsync()
    {
        // Leave it alone while a checkout wait is live, and never run two at once.
        if (!IsActivationPending || IsWaitingForPurchase || IsWorking)
        {
            // Returns without doing anything when nothing is pending or another flow owns the
            // page.
            return;
        }

        // Waits up to two minutes. If the purchase is not confirmed, no message is shown and the
        // page just keeps its pending wording.
        var confirmed = await _license.WaitForPurchaseAsync(TimeSpan.FromMinutes(2));
        if (confirmed.Succeeded)
        {
            ShowMessage("Payment confirmed. Your subscription is now active on this PC.", error: false);
        }

        // Always re-raised, so the headline leaves "Confirming your payment" whenever the view has
        // moved on, even if the wait itself reported failure.
        RaiseView();
    }

    // ------------------------------------------------------------------ commands

    /// <summary>7-day trial, no card: account first, then a trial activation recorded by the backend.</summary>
    public async Task StartTrialAsync()
    {
        // A trial cannot be started by any subscriber, trial included, or while another flow is
        // running.
        if (IsCheckoutInProgress || View.IsSubscriber)
        {
            return;
        }

        if (!_account.IsSignedIn)
        {
            // The registration path activates the PC itself after the dialog succeeds, so nothing
            // else is needed here.
            await RegisterAsync();
            return;
        }

        IsWorking = true;
        try
        {
            await ActivateThisPcAsync(existingAccount: true);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// Steps in order: return if busy; report an active paid subscription; check a pending purchase
    /// instead of starting a new one; register if signed out; try a restore; fetch live prices;
    /// confirm in a review dialog; then check out.
    /// </summary>
    public async Task BeginUpgradeAsync()
    {
        if (IsCheckoutInProgress)
        {
            return;
        }

        if (View.IsPaidSubscriber)
        {
            ShowMessage("Your subscription is already active on this PC.", error: false);
            return;
        }

        // A purchase that is still unconfirmed is checked rather than paid for again, so the
        // person is not sent to a second payment page.
        if (IsActivationPending)
        {
            await CheckNowAsync();
            return;
        }

        if (!_account.IsSignedIn)
        {
            await RegisterAsync();
            return;
        }

        // If the backend already recognizes this account, that is tried first; prices must come from
        // the backend right now, which is why there is no fallback here.
        IReadOnlyList<PlanInfo> plans;
        // The busy flag covers the restore and the price fetch only. It is cleared before the
        // modal review dialog opens.
        IsWorking = true;
        try
        {
            var restored = await _license.RestoreAccessAsync();
            // A restore counts as finished only if it leaves the view paid. A restore that yields
            // a trial continues to checkout so the person can still buy.
            if (restored.Succeeded && View.IsPaidSubscriber)
            {
                ShowMessage("Welcome back. Your subscription is now active on this PC. You weren't charged again.", error: false);
                return;
            }

            // A device registered to another PC stops the upgrade, and listeners are told through
            // the event instead of through a message.
            if (restored.ErrorCode == "device_registered_elsewhere")
            {
                RegisteredElsewhere?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Authentication failures stop the upgrade with the service's message. Any other
            // restore failure falls through to fetching prices.
            if (!restored.Succeeded && restored.Failure is ApiFailureKind.Unauthorized or ApiFailureKind.SessionExpired)
            {
                ShowMessage(restored.Message, error: true);
                return;
            }

            // Without live prices the payment page is not opened, and the cached or configured
            // prices are not used as a fallback.
            var catalog = await _license.GetPlansAsync();
            if (!catalog.Succeeded)
            {
                ShowMessage("PC Care couldn't get the current prices from Miravex, so the payment page wasn't opened. Please check your internet connection and try again.", error: true);
                return;
            }

            // Live prices are written to the cache for the next start and applied to the matching
            // cards. Cards the backend did not return keep their current prices.
            plans = catalog.Value;
            _planCache.Write(plans, DateTimeOffset.UtcNow);
            foreach (var choice in Plans)
            {
                var live = plans.FirstOrDefault(p => p.PlanId == choice.Id);
                if (live is not null)
                {
                    choice.Update(live);
                }
            }

            ApplySavings();
            // The price-dependent texts are re-raised by hand, because RaiseView does not include
            // them.
            Raise(nameof(Price), nameof(PriceSummary), nameof(BillingTerms), nameof(OfferTitle), nameof(OfferIntro));
        }
        finally
        {
            // The early returns above also pass through here, so the busy flag is always cleared
            // before the method leaves this block.
            IsWorking = false;
        }

        // Exactly what the backend will charge, by its name and with its amount - never the client's
        // own label.
        var offer = plans.FirstOrDefault(p => p.PlanId == SelectedPlan.Id);
        // The selected card's id must appear in the backend's list. Otherwise the checkout is
        // refused, a warning is logged and the person is asked to update.
        if (offer is null)
        {
            // The client's plan ids are taken from the product configuration; realistically only
            // maintainer-side drift gets here. Failing with a message is better than checking out with
            // a plan the backend never offered.
            _log.Warn($"The backend doesn't offer plan {SelectedPlan.Id}; checkout wasn't opened.");
            ShowMessage("The plans offered by Miravex have changed. Please update PC Care, then choose a plan again.", error: true);
            return;
        }

        // The review dialog shows the backend's own offer, the account email and the savings of
        // the selected card. Anything other than an explicit true, including closing the dialog,
        // counts as declining.
        var review = new CheckoutReviewDialog(offer, _account.Profile?.Email, SelectedPlan.Savings);
        if (review.ShowDialog() != true)
        {
            ShowMessage(IsTrial ? "Nothing was charged. Your trial continues until it ends, and you can choose a plan whenever you like." : "Nothing was charged. You can choose a plan whenever you like.", error: false);
            return;
        }

        // The backend's plan id is passed, not the card's, although they were matched as equal
        // above.
        await CheckoutAsync(offer.PlanId);
    }

    private async Task RegisterAsync()
    {
        // A cancelled registration dialog returns before the busy flag is set, so nothing changes.
        // After a success, the dialog's ExistingAccount decides whether the message says "signed
        // in" or "account created".
        var account = new AccountDialogViewModel(_account, AccountMode.Register);
        var dialog = new AccountDialog(account);
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        IsWorking = true;
        try
        {
            await ActivateThisPcAsync(account.ExistingAccount);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// A new or returning account first asks the backend to restore access on this PC; a trial is
    /// only reported as active when the backend says so, never settled locally.
    /// </summary>
    private async Task ActivateThisPcAsync(bool existingAccount)
    {
        var name = _account.Profile?.Name;
        var signedIn = existingAccount ? $"You're signed in as {name}." : $"Account created. You're signed in as {name}.";

        // The backend decides: a trial or subscription is reported only if, after the restore, the
        // view says this PC is a subscriber.
        var restored = await _license.RestoreAccessAsync();
        // Any subscriber state ends the flow here, with wording that depends on whether the
        // restore produced a trial or a paid subscription.
        if (restored.Succeeded && View.IsSubscriber)
        {
            ShowMessage(
                View.IsTrial
                    ? $"{signedIn} Your 7-day trial is active on this PC. It ends {TrialEndsText}. No card is needed and nothing is charged; after the trial, a subscription is required to keep using the tools."
                    : $"{signedIn} Your subscription is active on this PC. You weren't charged again.",
                error: false);
            return;
        }

        // Keep the account's record of its own trial status fresh too, so the offer below (if any)
        // shows a trial that has only just been recorded.
        await _account.RefreshAsync();

        // Each known refusal code gets its own message. Only registered-elsewhere and the unknown
        // default are shown as errors, and only registered-elsewhere raises the event.
        switch (restored.ErrorCode)
        {
            case "device_registered_elsewhere":
                ShowMessage($"{signedIn} {"This account is licensed to another PC."} {"Each account covers one registered PC. Use a separate account for this computer, or contact support if you are replacing your licensed PC."}", error: true);
                RegisteredElsewhere?.Invoke(this, EventArgs.Empty);
                break;
            case "trial_ended":
            case "trial_used":
                ShowMessage($"{signedIn} This account's 7-day trial has ended. Subscribe to continue using Miravex PC Care's tools.", error: false);
                break;
            case "trial_ineligible":
                ShowMessage($"{signedIn} {restored.Message} Subscribe to use Miravex PC Care's tools.", error: false);
                break;
            case "subscription_inactive":
                ShowMessage($"{signedIn} {restored.Message}", error: false);
                break;
            case "payment_pending":
                ShowMessage($"{signedIn} {restored.Message}", error: false);
                break;
            default:
                ShowMessage($"{signedIn} {restored.Message ?? "PC Care couldn't confirm the trial with Miravex yet."} PC Care will try again; you can also choose \"Check subscription now\".", error: true);
                break;
        }
    }

    /// <summary>
    /// The flow runs in two phases. First, under IsWorking, it creates the checkout session and
    /// opens the browser. Then, under IsWaitingForPurchase, it waits up to PurchaseWait for the
    /// purchase to be confirmed.
    /// </summary>
    private async Task CheckoutAsync(string planId)
    {
        IsWorking = true;
        try
        {
            ShowMessage("Opening the secure payment page in your web browser…", error: false);
            // The attribution marker may be absent, in which case checkout carries no marker at all.
            var checkout = await _license.StartCheckoutAsync(planId, Placements.AttributedCampaign());
            // Any failure to start the checkout ends the flow before the wait, so no waiting state
            // is entered.
            if (!checkout.Succeeded)
            {
                // If the backend now reports the account as already paid, discover that on the same
                // device instead of sending someone to a second payment page.
                if (checkout.ErrorCode == "already_subscribed")
                {
                    // For an account that is already subscribed, this PC is restored instead. The
                    // message is an error only if that restore fails, in which case the checkout's
                    // own message is shown.
                    var recognized = await _license.RestoreAccessAsync();
                    ShowMessage(recognized.Succeeded
                        ? "This account is already subscribed. Your subscription is now active on this PC, and you weren't charged again."
                        : checkout.Message, error: !recognized.Succeeded);
                    return;
                }

                ShowMessage(checkout.Message, error: true);
                return;
            }

            // If the browser cannot be opened, the flow stops here and never enters the waiting
            // state.
            if (!_shell.OpenUrl(checkout.Value))
            {
                ShowMessage("Your web browser couldn't be opened. Please try again.", error: true);
                return;
            }
        }
        finally
        {
            IsWorking = false;
        }

        // The waiting flag is raised after the finally block has cleared IsWorking, so
        // IsCheckoutInProgress stays true across the handover.
        IsWaitingForPurchase = true;
        ShowMessage("Complete the payment on the secure page in your browser. This page updates by itself once the payment is confirmed. If you close the page by mistake, choose the plan again: the same payment page opens, so you can't be charged twice.", error: false);
        // The source is published in _waitCts so CancelWait and CancelPendingCommand can cancel
        // it. The finally block clears the field before the using declaration disposes the source
        // at the end of the method.
        using var cts = new CancellationTokenSource();
        try
        {
            _waitCts = cts;
            var result = await _license.WaitForPurchaseAsync(PurchaseWait, cts.Token);
            // A wait that succeeds but leaves the view unpaid still gets the not-yet-confirmed
            // wording, because only a paid view counts as done.
            ShowMessage(result.Succeeded && View.IsPaidSubscriber
                    ? "Thank you! Your subscription is now active on this PC."
                    : "The payment hasn't been confirmed yet. If you completed it, your subscription turns on by itself shortly; you don't need to pay again. If you didn't finish, nothing was charged.",
                error: false);
        }
        catch (OperationCanceledException)
        {
            // The cancellation message depends on which command cancelled: CancelPendingCommand
            // sets _abandoned, while CancelWait does not.
            ShowMessage(_abandoned ? AbandonedMessage
                : "Stopped waiting. If you completed the payment, your subscription turns on by itself; choose \"Check subscription now\" at any time.", error: false);
        }
        finally
        {
            // All wait state is reset whichever way the wait ended, so the next checkout starts
            // with a fresh token and the flag cleared.
            _waitCts = null;
            _abandoned = false;
            IsWaitingForPurchase = false;
        }
    }

    /// <summary>Recorded when the person set the wait aside, so the message stops promising a turn-on.</summary>
    private bool _abandoned;

    /// <summary>The person said they are elsewhere: the turn-on may take longer, and retrying is cheap.</summary>
    private const string AbandonedMessage =
        "OK. If you do finish paying later, your subscription turns on by itself, or choose \"Check subscription now\".";

    private async Task SignInAndRestoreAsync()
    {
        // A person who is already signed in skips the dialog and is treated as an existing
        // account.
        var existing = true;
        if (!_account.IsSignedIn)
        {
            var account = new AccountDialogViewModel(_account, AccountMode.SignIn);
            if (new AccountDialog(account).ShowDialog() != true)
            {
                return;
            }

            existing = account.ExistingAccount;
        }

        IsWorking = true;
        try
        {
            await ActivateThisPcAsync(existing);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// For a signed-in person, the registration is deactivated and the account signed out while
    /// background checks are paused, and then registration starts. If either step throws, the
    /// finally block still clears the busy flag and registration is not reached.
    /// </summary>
    private async Task UseAnotherAccountAsync()
    {
        // With background checks paused: a check on this PC must not re-write the registration being
        // replaced. Both steps run before the account is signed out.
        if (_account.IsSignedIn)
        {
            IsWorking = true;
            using (_license.PauseChecks())
            {
                try
                {
                    await _license.DeactivateAsync();
                    await _account.SignOutAsync();
                }
                finally
                {
                    IsWorking = false;
                }
            }
        }

        await RegisterAsync();
    }

    private async Task SignOutAsync()
    {
        // Declining the confirmation returns before anything changes.
        if (!_dialogs.Confirm("Sign out?",
                "Sign out on this PC? This PC stays registered to your account, so signing in again here restores access. Your trial or subscription itself isn't affected."))
        {
            return;
        }

        IsWorking = true;
        // With background checks paused: a check must not re-activate this PC while the registration
        // is being removed. A direct-key activation is left in place.
        using var paused = _license.PauseChecks();
        try
        {
            // A PC activated with a license key keeps its activation, and only the account is
            // signed out.
            if (!View.HasLicenseKey)
            {
                await _license.DeactivateAsync();
            }

            await _account.SignOutAsync();
            ShowMessage("Signed out on this PC. Sign in again to use your trial or subscription here.", error: false);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// Stops the live wait, if there is one, and tells the license service to drop the pending
    /// purchase. It leaves _abandoned false, unlike CancelPendingCommand.
    /// </summary>
    private void CancelWait()
    {
        _waitCts?.Cancel();
        _license.CancelPendingPurchase();
    }

    /// <summary>
    /// The key input stays in place after a failure so it can be corrected. Registered-elsewhere
    /// gets the fixed explanation and raises the event.
    /// </summary>
    private async Task ActivateAsync()
    {
        IsWorking = true;
        try
        {
            var result = await _license.ActivateAsync(KeyInput);
            if (result.Succeeded)
            {
                KeyInput = "";
                ShowMessage("Your subscription is now active on this PC.", error: false);
            }
            else if (result.ErrorCode == "device_registered_elsewhere")
            {
                ShowMessage("This account is licensed to another PC. Each account covers one registered PC. Use a separate account for this computer, or contact support if you are replacing your licensed PC.", error: true);
                RegisteredElsewhere?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowMessage(result.Message, error: true);
            }
        }
        finally
        {
            IsWorking = false;
        }
    }

    public async Task CheckNowAsync()
    {
        IsWorking = true;
        try
        {
            // A purchase still pending on a PC without a license key is polled for 15 seconds
            // instead of refreshed. In that case no error is shown either way.
            if (IsActivationPending && !View.HasLicenseKey)
            {
                var wait = await _license.WaitForPurchaseAsync(TimeSpan.FromSeconds(15));
                ShowMessage(wait.Succeeded
                        ? "Payment confirmed. Your subscription is now active on this PC."
                        : "Your payment hasn't been confirmed yet. This can take a few minutes, and you don't need to pay again. PC Care will keep checking.",
                    error: false);
                return;
            }

            // A failed refresh can still report registered-elsewhere. The event is raised and a
            // message is shown as well.
            var result = await _license.RefreshAsync();
            if (result.ErrorCode == "device_registered_elsewhere")
            {
                RegisteredElsewhere?.Invoke(this, EventArgs.Empty);
            }

            // After a successful refresh, a Problem from the view takes precedence over the trial
            // or subscription confirmation. Failures with an ended-trial code get fixed wording;
            // other failures show the service's message.
            var message = result.Succeeded
                ? View.Problem ?? (View.IsTrial ? $"Trial confirmed. It ends {TrialEndsText}." : "Subscription confirmed.")
                : result.ErrorCode is "trial_ended" or "trial_used"
                    ? "Your 7-day trial has ended. Subscribe to continue using Miravex PC Care's tools. Your settings have been saved."
                    : result.Message;
            // && binds tighter than ||, so the message is an error when the refresh failed with a
            // code other than an ended trial, or whenever View.Problem is set. For example, a
            // trial_ended failure with no problem is shown as plain information.
            ShowMessage(message, !result.Succeeded && result.ErrorCode is not ("trial_ended" or "trial_used") || View.Problem != null);
        }
        finally
        {
            IsWorking = false;
        }
    }

    private async Task ManageBillingAsync()
    {
        IsWorking = true;
        try
        {
            var result = await _license.GetBillingPortalAsync();
            // The portal URL must be fetched and the browser must open. If either fails, the else
            // branch runs, falling back to the browser wording when the result has no message.
            if (result.Succeeded && _shell.OpenUrl(result.Value))
            {
                ShowMessage("Opened your subscription page in the browser. Changes there can take a minute to show here; choose \"Check subscription now\" afterwards.", error: false);
            }
            else
            {
                ShowMessage(result.Message ?? "Your web browser couldn't be opened.", error: true);
            }
        }
        finally
        {
            IsWorking = false;
        }
    }

    // ------------------------------------------------------------------ presentation

    private void ShowMessage(string message, bool error)
    {
        // The text and its error flag are set before the announcement. RaiseView then refreshes
        // every state-driven property, since most flows call ShowMessage as their final step.
        Message = message;
        MessageIsError = error;
        _status.Announce(message);
        RaiseView();
    }

    private void RaiseView()
    {
        // This is the list of properties derived from View and the account. A new property that
        // depends on them has to be added here, or the page will show a stale value. Price-related
        // properties and SupportLine are raised at their own call sites instead.
        Raise(
            nameof(View), nameof(StatusHeadline), nameof(StatusDetail), nameof(IsActivationPending), nameof(IsRegisteredElsewhere),
            nameof(ShowOffer), nameof(ShowTrialOffer), nameof(ShowPaidOffer), nameof(ShowInactiveActions), nameof(OfferTitle), nameof(OfferIntro),
            nameof(TrialButtonText), nameof(UpgradeButtonText),
            nameof(IsPremium), nameof(IsPaidPremium), nameof(IsTrial), nameof(BadgeText), nameof(TrialEndsText), nameof(ShowTrialEndedNotice), nameof(TrialEndedText),
            nameof(IsSignedIn), nameof(IsSignedOut), nameof(AccountName), nameof(AccountEmail),
            nameof(ShowPaidLayout), nameof(ShowTrialLayout), nameof(ShowPlanCards), nameof(ShowStatusCard),
            nameof(ShowEndedStrip), nameof(ShowStatusCardFull), nameof(PaidPlanTitle), nameof(PaidPlanPrice),
            nameof(HasPaidPlanPrice), nameof(RenewalLine), nameof(IsPastDue), nameof(LastConfirmedLine),
            nameof(TrialStatusLine));
        // Commands are re-queried as well, because their guards read the same View flags that have
        // just changed.
        CommandManager.InvalidateRequerySuggested();
    }
}
