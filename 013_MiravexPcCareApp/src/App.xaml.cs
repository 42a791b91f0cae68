using System.Globalization;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Miravex.PcCare.App.Composition;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.App.ViewModels;
using Miravex.PcCare.App.Views;
using Miravex.PcCare.App.Views.Controls;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Legal;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Messaging;
using Miravex.PcCare.Reminders;
using Miravex.PcCare.Reminders.Background;
using Miravex.PcCare.Reminders.Scheduling;
using Miravex.PcCare.Scheduling;

namespace Miravex.PcCare.App;

/// <summary>
/// The program's start. Windows starts it in several ways (<see cref="LaunchSwitches"/>): the scheduled
/// cleanup, the notifications task and the uninstaller run without a window and exit with a code; the
/// sign-in start goes to the notification area; anything else (no argument, a toast or protocol address)
/// opens the window, or hands its command to the copy already running.
/// </summary>
public partial class App : Application
{
    private readonly ProtocolCommand _command;
    private readonly CancellationTokenSource _stopping = new();
    private ServiceProvider? _services;
    private MainWindow? _window;
    private TrayIcon? _tray;

    private App(ProtocolCommand command) => _command = command;

    [STAThread]
    public static int Main(string[] args)
    {
        var argument = args.FirstOrDefault() ?? "";
        switch (argument)
        {
            case LaunchSwitches.ScheduledCleanup: return RunScheduledCleanup();
            case LaunchSwitches.Notifications: return RunNotifications();
            case LaunchSwitches.Uninstall: return RunUninstall();
        }

        // The sign-in start brings no command: it starts the program in the tray unless it already runs.
        var command = argument == LaunchSwitches.Tray ? ProtocolCommand.None : ProtocolMessages.FromUri(argument);

        using var instance = new Mutex(true, ProtocolMessages.InstanceMutexName, out var firstInstance);
        if (!firstInstance)
        {
            if (command != ProtocolCommand.None)
            {
                ProtocolMessages.TrySend(command);
            }

            return 0;
        }

        // A toast button that only changes a reminder setting needs no window.
        if (command is ProtocolCommand.SnoozeCleanup or ProtocolCommand.TurnOffCleanupReminders
            or ProtocolCommand.TurnOffSupportReminders)
        {
            using var services = AppHost.Build("toast");
            ApplyToReminders(services.GetRequiredService<ReminderStore>(), command);
            return 0;
        }

        var app = new App(command);
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>Task Scheduler's run: the exit code is the <see cref="ScheduledRunOutcome"/>, 1 a failure.</summary>
    private static int RunScheduledCleanup()
    {
        using var services = AppHost.Build("scheduled-cleanup");
        try
        {
            return (int)services.GetRequiredService<ScheduledMaintenanceRunner>()
                .RunAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            services.GetRequiredService<IAppLog>().Error("The scheduled cleanup failed.", ex);
            return 1;
        }
    }

    /// <summary>The notifications task: low-storage alerts, then the reminder due now, as Windows notifications.</summary>
    private static int RunNotifications()
    {
        using var services = AppHost.Build("notifications");
        services.GetRequiredService<ReminderHost>().Evaluate();
        return 0;
    }

    /// <summary>The uninstaller's clean-up; non-zero when something could not be removed.</summary>
    private static int RunUninstall()
    {
        using var services = AppHost.Build("uninstall");
        return services.GetRequiredService<UninstallCleaner>().Run().Problems.Count == 0 ? 0 : 1;
    }

    private static void ApplyToReminders(ReminderStore reminders, ProtocolCommand command)
    {
        switch (command)
        {
            case ProtocolCommand.SnoozeCleanup: reminders.SnoozeCleanup(ReminderChannel.Windows); break;
            case ProtocolCommand.TurnOffCleanupReminders: reminders.TurnOffCleanupReminders(ReminderChannel.Windows); break;
            case ProtocolCommand.TurnOffSupportReminders: reminders.TurnOffSupportReminders(ReminderChannel.Windows); break;
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _services = AppHost.Build("app");
        var log = Get<IAppLog>();
        DispatcherUnhandledException += (_, args) => log.Error("Unhandled error.", args.Exception);

        // Before any window, so the first one already has its colours and text size.
        var theme = Get<ThemeService>();
        theme.Changed += (_, _) => Motion.Enabled = theme.AnimationsAllowed;
        theme.Apply();

        if (!AcceptAgreements())
        {
            Shutdown();
            return;
        }

        // Toasts need the app's identity and the miravex-pccare: protocol registered.
        try
        {
            Get<IAppRegistration>().EnsureRegistered();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            log.Warn($"Couldn't register for notifications: {ex.Message}");
        }

        Get<ReminderStore>().MigrateQuietHours();
        Get<ReminderBackgroundSync>().Sync();

        var main = Get<MainViewModel>();
        var product = Get<ProductConfiguration>();
        _window = new MainWindow(main);
        MainWindow = _window;
        var lifetime = Get<AppLifetime>();
        lifetime.ExitRequested += (_, _) => ExitApp(main, product);
        _tray = new TrayIcon(product.ProductName, ShowWindow, () => Route(ProtocolCommand.ShowSettings), lifetime.RequestExit);

        var poller = Get<MessagePoller>();
        poller.WindowVisible = () => _window.IsVisible && _window.WindowState != WindowState.Minimized;
        _window.Activated += (_, _) => poller.WindowOpened();
        var reminders = Get<ReminderHost>();
        reminders.IsForeground = () => _window.IsActive;
        reminders.IsBusy = () => main.IsBusy;

        // The support number the server confirms replaces the built-in one.
        var support = Get<SupportDirectory>();
        Get<MessagingService>().SupportConfigReceived += (_, config) => support.Apply(config);

        var presenter = Get<UpgradePromptPresenter>();
        var plan = Get<PlanStatus>();
        plan.AccessEnded += async (_, _) => await presenter.ShowSubscriptionMessageIfDueAsync(() => !main.IsBusy);

        _ = ProtocolMessages.ListenAsync(Route, _stopping.Token);

        Get<SecurityScanController>().ResumeAfterRestart();
        var planCheck = plan.RefreshAsync(_stopping.Token);
        var firstPage = main.StartAsync();
        Route(_command);
        poller.Start();
        reminders.Start();
        await Task.WhenAll(planCheck, firstPage);
        await Get<SettingsHelpViewModel>().CheckInBackgroundIfDueAsync();
        await presenter.ShowSubscriptionMessageIfDueAsync(() => !main.IsBusy);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _stopping.Cancel();
        _tray?.Dispose();
        _services?.Dispose();
        base.OnExit(e);
    }

    /// <summary>The licence terms, privacy policy and offers choice, before anything else is shown.</summary>
    private bool AcceptAgreements()
    {
        var agreements = Get<AgreementStore>();
        if (!agreements.NeedsAcceptance)
        {
            return true;
        }

        var welcome = new WelcomeDialog(
            agreements.OffersInitiallyChecked(RegionInfo.CurrentRegion.TwoLetterISORegionName),
            showIntro: agreements.Current.AcceptedAt is null);
        welcome.ShowDialog();
        if (!welcome.Accepted)
        {
            return false;
        }

        agreements.RecordAcceptance(AppHost.CurrentVersion().ToString(3), welcome.OffersChosen, welcome.OffersPreselected);
        return true;
    }

    /// <summary>Exit from the tray or a page: confirms first while a Microsoft security tool started here still runs.</summary>
    private void ExitApp(MainViewModel main, ProductConfiguration product)
    {
        if (main.CloseWarning is { } warning && !Get<IDialogService>().Confirm(product.ProductName, warning))
        {
            return;
        }

        _window?.CloseForExit();
        Shutdown();
    }

    /// <summary>What a toast, the protocol, the tray or a later start of the program asks for.</summary>
    private async void Route(ProtocolCommand command)
    {
        switch (command)
        {
            case ProtocolCommand.None:
                return;
            case ProtocolCommand.SnoozeCleanup or ProtocolCommand.TurnOffCleanupReminders
                or ProtocolCommand.TurnOffSupportReminders:
                ApplyToReminders(Get<ReminderStore>(), command);
                return;
        }

        ShowWindow();
        var main = Get<MainViewModel>();
        var navigation = Get<NavigationRequests>();
        switch (command)
        {
            case ProtocolCommand.ShowPremium:
                main.ShowPage<SubscriptionViewModel>();
                break;
            case ProtocolCommand.RestoreAccess:
                main.ShowPage<SubscriptionViewModel>();
                await Get<SubscriptionViewModel>().RestoreAccessAsync();
                break;
            case ProtocolCommand.ReviewCleanup:
                Get<ReminderStore>().Record(ReminderCategory.Cleanup, ReminderChannel.Windows, ReminderOutcomes.Opened);
                main.ShowPage<ScanCleanViewModel>();
                break;
            case ProtocolCommand.ShowSupport:
                Get<ReminderStore>().Record(ReminderCategory.Support, ReminderChannel.Windows, ReminderOutcomes.Opened);
                main.ShowPage<SupportViewModel>();
                break;
            case ProtocolCommand.ShowSettings:
                navigation.GoToSettings(SettingsHelpViewModel.NotificationsTab, SettingsHelpViewModel.StartupSection);
                break;
            case ProtocolCommand.ShowCleanupReminderSettings:
                navigation.GoToSettings(SettingsHelpViewModel.NotificationsTab, SettingsHelpViewModel.CleanupRemindersSection);
                break;
            case ProtocolCommand.ShowTrialNoticeSettings:
                navigation.GoToSettings(SettingsHelpViewModel.NotificationsTab, SettingsHelpViewModel.TrialNoticesSection);
                break;
            case ProtocolCommand.ShowOfferSettings:
                navigation.GoToSettings(SettingsHelpViewModel.NotificationsTab, SettingsHelpViewModel.OffersSection);
                break;
        }
    }

    private void ShowWindow()
    {
        if (_window is null)
        {
            return;
        }

        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }

    private T Get<T>() where T : notnull => _services!.GetRequiredService<T>();
}
