using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.Security;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>The shell: the page list, the selected page, the update banner, the status strip, and the small
/// commands that matter on every page.</summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly ProductConfiguration _product;
    private readonly ThemeService _theme;
    private readonly ScanCleanViewModel _scanClean;
    private readonly BrowserCleanupViewModel _browserCleanup;
    private readonly SubscriptionViewModel _subscription;
    private PageViewModel _currentPage;
    private string? _updateBanner;
    private bool _isCompactNav;
    private bool _lockShown;

    public bool IsElevated { get; } = ProcessElevation.IsElevated();

    public MainViewModel(
        OverviewViewModel overview,
        ScanCleanViewModel scanClean,
        BrowserCleanupViewModel browserCleanup,
        StartupViewModel startup,
        MyPcControlsViewModel pcControls,
        SecurityToolsViewModel securityTools,
        DiagnosticsViewModel diagnostics,
        CheckMyPcViewModel checkMyPc,
        ScheduleViewModel schedule,
        HistoryViewModel history,
        SubscriptionViewModel subscription,
        SupportViewModel support,
        SettingsHelpViewModel settingsHelp,
        StatusAnnouncer status,
        NavigationRequests navigation,
        PlanStatus plan,
        ReminderHost reminders,
        ThemeService theme,
        ProductConfiguration product)
    {
        // Overview and Scan & Clean come first.
        Pages = new PageViewModel[]
        {
            overview, scanClean, browserCleanup, schedule, history, pcControls, startup, checkMyPc,
            securityTools, diagnostics, subscription, support, settingsHelp,
        };
        SecurityTools = securityTools;
        Status = status;
        Plan = plan;
        Reminders = reminders;
        _product = product;
        _theme = theme;
        _scanClean = scanClean;
        _browserCleanup = browserCleanup;
        _subscription = subscription;
        _currentPage = overview;

        // A page asks to be shown by naming its type; the shell finds the page and switches to it.
        navigation.Requested += (_, type) => Navigate(Pages.First(p => p.GetType() == type));
        settingsHelp.UpdateAvailable += (_, message) => UpdateBanner = message;
        // The subscription page explains a PC registered elsewhere and offers the way on, so the shell
        // brings it up wherever the answer arrived.
        subscription.RegisteredElsewhere += (_, _) => Navigate(subscription);

        NavigateToIndexCommand = new RelayCommand(p =>
        {
            // A digit picks a page by its position in the list; "last" jumps to the final page.
            switch (p as string)
            {
                case "last":
                    Navigate(Pages[^1]);
                    break;
                // The index is 1-based: "1" is Overview and "13" is the last of the 13 pages. A
                // non-string parameter, "0", or a number past the end does nothing.
                case string s when int.TryParse(s, out var index) && index >= 1 && index <= Pages.Count:
                    Navigate(Pages[index - 1]);
                    break;
            }
        });
        CancelCurrentCommand = new RelayCommand(() =>
        {
            // The current page's own Cancel, or nothing. Not every page has one and not every state allows one, and
            // a keyboard command has to be safe to fire anywhere, so this checks CanExecute itself.
            if (CurrentPage.CancelCommand is { } cancel && cancel.CanExecute(null))
            {
                cancel.Execute(null);
            }
        });
        RefreshCurrentCommand = new RelayCommand(() =>
        {
            // A page behind the lock screen isn't shown, so it isn't refreshed either.
            if (ShowLock)
            {
                return;
            }

            if (CurrentPage.RefreshCommand is { } refresh && refresh.CanExecute(null))
            {
                refresh.Execute(null);
            }
        });
        OpenUpdatesCommand = new RelayCommand(() => Navigate(settingsHelp));
        DismissUpdateBannerCommand = new RelayCommand(() => UpdateBanner = null);

        UpgradeCommand = new AsyncRelayCommand(async () =>
        {
            // Go to the subscription page first, then start the trial if none was used yet, or the upgrade otherwise.
            Navigate(subscription);
            // Navigate runs before the await, so the subscription page is already showing while
            // the trial or checkout starts.
            if (Plan.IsNotActivated)
            {
                await subscription.StartTrialAsync();
            }
            else
            {
                await subscription.BeginUpgradeAsync();
            }
        });
        OpenSubscriptionCommand = new RelayCommand(() => Navigate(subscription));
        OpenSupportCommand = new RelayCommand(() => Navigate(support));
        LockPrimaryCommand = new AsyncRelayCommand(async () =>
        {
            switch (Plan.State)
            {
                case PlanState.NotActivated:
                    Navigate(subscription);
                    await subscription.StartTrialAsync();
                    break;
                case PlanState.Expired:
                    Navigate(subscription);
                    await subscription.BeginUpgradeAsync();
                    break;
                case PlanState.RegisteredElsewhere:
                    Navigate(subscription);
                    await subscription.UseAnotherAccountCommand.ExecuteAsync(null);
                    break;
                // Any other plan state has no account action to offer here, so the button only
                // re-checks the subscription.
                default:
                    await subscription.CheckNowAsync();
                    break;
            }
        });
        LockSecondaryCommand = new AsyncRelayCommand(async () =>
        {
            // An account registered on another PC can't be restored from here, so this only opens
            // the support page.
            if (Plan.IsRegisteredElsewhere)
            {
                Navigate(support);
                return;
            }

            Navigate(subscription);
            await subscription.RestoreAccessAsync();
        });

        // Seeds the lock state so the first plan change can tell whether the lock went away.
        _lockShown = ShowLock;

        // When the plan changes under us, tell the lock screen. An offline cache going stale must become the
        // "couldn't check" screen while someone is looking at it, not the next time they click a page.
        plan.Changed += async (_, _) =>
        {
            Raise(
                nameof(UpgradeAccessibleName), nameof(UpgradeText), nameof(BenefitLine),
                nameof(PremiumBadgeText), nameof(PremiumBadgeName),
                nameof(ShowLock), nameof(LockPrimaryText), nameof(LockSecondaryText),
                nameof(ShowLockSecondary), nameof(ShowUpgradeButton));

            // A page only loads when it is opened, so a page that was behind the lock screen loads now that the
            // lock has gone.
            var lockedNow = ShowLock;
            // Only a locked-to-unlocked change loads the page. A plan change while already
            // unlocked does not reload it.
            var justUnlocked = _lockShown && !lockedNow;
            _lockShown = lockedNow;
            if (justUnlocked)
            {
                // The plan can unlock after StartAsync or Navigate skipped this page's load, and
                // this is where that load happens.
                await CurrentPage.OnNavigatedToAsync();
            }
        };
    }

    public IReadOnlyList<PageViewModel> Pages { get; }

    public SecurityToolsViewModel SecurityTools { get; }

    public PlanStatus Plan { get; }

    public ReminderHost Reminders { get; }

    /// <summary>One line under the upgrade button: the trial terms before activation, a reassurance after.</summary>
    public string BenefitLine => Plan.IsNotActivated
        ? "Free for 7 days. No card required."
        : "Your settings are saved.";

    /// <summary>Not activated yet, or expired.</summary>
    public bool ShowUpgradeButton => Plan.State is PlanState.NotActivated or PlanState.Expired;

    /// <summary>The upgrade button's label: a trial before activation, a subscription after.</summary>
    public string UpgradeText => Plan.IsNotActivated ? "Start 7-day trial" : "Subscribe";

    public string UpgradeAccessibleName => UpgradeText + ". " + BenefitLine;

    public string PlanName => _product.SubscriptionPlanName;

    /// <summary>Non-null while a Microsoft security tool started from here is still running: the text to confirm
    /// closing with.</summary>
    public string? CloseWarning => SecurityTools.Scans.IsBusy
        ? "A Microsoft security tool that PC Care started is still running.\n\nIf you close PC Care now, Windows may or " +
          "may not let the tool finish, and PC Care won't be able to show its result. Closing PC Care doesn't cancel " +
          "anything; to stop a Microsoft Defender scan, use Windows Security.\n\nClose PC Care anyway?"
        : null;

    /// <summary>Speaks status changes to screen readers.</summary>
    public StatusAnnouncer Status { get; }

    /// <summary>The product's name, from configuration.</summary>
    public string WindowTitle => _product.ProductName;

    public PageViewModel CurrentPage
    {
        get => _currentPage;
        // Bindings that set CurrentPage go through Navigate, so the leave and load hooks and the
        // announcement still run.
        set => Navigate(value);
    }

    /// <summary>The lock screen covers the current page while the plan is locked and the page needs tool access.</summary>
    public bool ShowLock => Plan.IsLocked && CurrentPage.RequiresToolAccess;
    public string LockPrimaryText => Plan.State switch
    {
        PlanState.NotActivated    => "Create account & start my trial",
        PlanState.Expired         => "Subscribe",
        PlanState.RegisteredElsewhere => "Use another account",
        _                         => "Check subscription now",
    };

    public bool ShowLockSecondary => Plan.State is PlanState.NotActivated or PlanState.Expired
                                                or PlanState.RegisteredElsewhere;

    public string LockSecondaryText => Plan.IsRegisteredElsewhere ? "Contact support" : "Restore access";

    /// <summary>Whether the sidebar shows only its icon rail.</summary>
    public bool IsCompactNav
    {
        get => _isCompactNav;
        set
        {
            if (Set(ref _isCompactNav, value))
            {
                Raise(nameof(IsFullNav));
            }
        }
    }

    public bool IsFullNav => !IsCompactNav;

    /// <summary>The plan badge: subscribed, or the trial and when it ends.</summary>
    public string PremiumBadgeText => !Plan.IsTrial
        ? "Subscribed"
        : Plan.TrialEndsAt is { } ends ? "Trial · ends " + Format.ShortDate(ends) : "Trial";

    public string PremiumBadgeName => !Plan.IsTrial
        ? "Subscription active on this PC"
        : "7-day trial. " + (Plan.TrialEndsAt is { } ends ? "Ends " + Format.ShortDate(ends) + "." : "");

    public string? UpdateBanner
    {
        get => _updateBanner;
        private set { if (Set(ref _updateBanner, value)) Raise(nameof(HasUpdateBanner)); }
    }

    public bool HasUpdateBanner => UpdateBanner is not null;

    public ICommand NavigateToIndexCommand { get; }
    public ICommand CancelCurrentCommand { get; }
    public ICommand RefreshCurrentCommand { get; }
    public ICommand OpenUpdatesCommand { get; }
    public ICommand DismissUpdateBannerCommand { get; }
    public AsyncRelayCommand UpgradeCommand { get; }
    public ICommand OpenSubscriptionCommand { get; }
    public ICommand OpenSupportCommand { get; }
    public AsyncRelayCommand LockPrimaryCommand { get; }
    public AsyncRelayCommand LockSecondaryCommand { get; }

    /// <summary>Whether a scan, clean-up, security tool or checkout is running on any page.</summary>
    public bool IsBusy => _scanClean.IsBusy || _browserCleanup.IsBusy || SecurityTools.Scans.IsBusy
                          || _subscription.IsCheckoutInProgress;

    /// <summary>Loads the first page, unless the lock screen covers it.</summary>
    public async Task StartAsync()
    {
        // If the first page is locked, its load waits for the plan.Changed handler to see the
        // unlock.
        if (!ShowLock)
        {
            await _currentPage.OnNavigatedToAsync();
        }
    }

    /// <summary>Brings up the page of the given type.</summary>
    public void ShowPage<TPage>() where TPage : PageViewModel => Navigate(Pages.First(p => p is TPage));

    /// <summary>
    /// This is async void, so callers never await it, and it returns to them at the first await
    /// inside OnNavigatedToAsync.
    /// </summary>
    private async void Navigate(PageViewModel page)
    {
        // Choosing the page already shown does nothing. There is no reload and no second
        // announcement.
        if (ReferenceEquals(page, _currentPage))
        {
            return;
        }

        // The old page is told it is leaving before the switch, while it is still CurrentPage.
        _currentPage.OnNavigatedFrom();
        _currentPage = page;
        // Recorded against what is shown now, so a later plan change knows whether the lock screen went away.
        _lockShown = ShowLock;
        Raise(nameof(CurrentPage), nameof(ShowLock));
        // When the lock screen covers the page, its title is part of the announcement.
        Status.AnnounceQuietly(ShowLock ? page.Title + " page. " + Plan.LockTitle : page.Title + " page.");

        // A locked page is switched to but not loaded.
        if (!ShowLock)
        {
            await page.OnNavigatedToAsync();
        }
    }
}
