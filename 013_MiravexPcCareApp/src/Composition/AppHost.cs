using Microsoft.Extensions.DependencyInjection;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.App.ViewModels;
using Miravex.PcCare.Browsers;
using Miravex.PcCare.Cleanup;
using Miravex.PcCare.Controls;
using Miravex.PcCare.Core.Concurrency;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Diagnostics;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.History;
using Miravex.PcCare.Core.Legal;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Core.IO;
using Miravex.PcCare.Diagnostics.Events;
using Miravex.PcCare.Diagnostics.Inventory;
using Miravex.PcCare.Diagnostics.Network;
using Miravex.PcCare.Licensing;
using Miravex.PcCare.Messaging;
using Miravex.PcCare.Notifications;
using Miravex.PcCare.Reminders.Background;
using Miravex.PcCare.Reminders.Maintenance;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Scheduling;
using Miravex.PcCare.Reminders.Startup;
using Miravex.PcCare.Reminders.Upgrade;
using Miravex.PcCare.Scanning;
using Miravex.PcCare.Scheduling;
using Miravex.PcCare.Security.Defender;
using Miravex.PcCare.Security.Execution;
using Miravex.PcCare.Security.Mrt;
using Miravex.PcCare.Security.Operations;
using Miravex.PcCare.Startup;
using Miravex.PcCare.Updates;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;

namespace Miravex.PcCare.App.Composition;

/// <summary>Assembles the application's services. Built once, at launch; everything the boot
/// reads lives on disk, so nothing waits on the network.</summary>
public static class AppHost
{
    /// <summary>Builds the container. Validated on build, so a service that cannot be created is a
    /// failure at startup rather than a null where a window expected one.</summary>
    /// <param name="logSource">The source name the log writes its entries under.</param>
    public static ServiceProvider Build(string logSource)
    {
        var paths = new AppPaths(null);
        // The directories are created before the log is constructed, because the log writes into
        // them.
        paths.EnsureCreated();

        var log = new FileAppLog(paths, logSource);

        var product = LoadProduct();
        var version = CurrentVersion();

        // The catalog the server last confirmed, cached to disk. It only replaces what
        // product.json ships when there is one – and then the cached copy wins, prices included,
        // because the server is the price.
        var planCache = new PlanCache(paths);
        // Read is given the current time, so whether a cached entry still counts is decided
        // against this launch's clock. An empty result leaves the shipped catalog untouched.
        var cachedPlans = planCache.Read(DateTimeOffset.UtcNow);
        if (cachedPlans.Count > 0)
        {
            // This is a copy made with a with-expression. The same product instance is registered
            // below and captured by the factories, so every consumer sees the merged catalog,
            // never the shipped one.
            product = product with
            {
                Plans = [.. product.Plans.Select(p =>
                {
                    var cached = cachedPlans.FirstOrDefault(c => c.PlanId == p.Id);
                    // A cached plan only overrides Display and Interval; the Id and every other
                    // field still come from product.json. A plan the cache doesn't list keeps its
                    // shipped values, and a cached plan with no matching Id is ignored, so the
                    // cache can change how a plan is shown but can never add or remove one.
                    return cached is null ? p : p with { Display = cached.Display, Interval = cached.Interval };
                })],
            };
        }

        var services = new ServiceCollection();

        services.AddSingleton(paths);
        // The log is built before the container, so it is registered as an existing instance and
        // passed directly to factories that need it.
        services.AddSingleton<IAppLog>(log);
        services.AddSingleton(product);

        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<IHistoryStore, HistoryStore>();

        services.AddSingleton<ISystemMetrics, SystemMetrics>();
        services.AddSingleton<IKnownFolders, WindowsKnownFolders>();
        // This factory resolves IEntitlementService, which is LicenseService, only when first
        // asked. So the registration order here does not matter, but nothing built from this
        // container may need tool access while licensing cannot be constructed.
        services.AddSingleton<IToolAccess>(sp => new EntitlementToolAccess(sp.GetRequiredService<IEntitlementService>()));
        services.AddSingleton<ITempFileScanner, TempFileScanner>();
        services.AddSingleton<ICleanupEngine>(sp => new CleanupEngine(
            sp.GetRequiredService<ISystemMetrics>(), log, toolAccess: sp.GetRequiredService<IToolAccess>()));

        services.AddSingleton<IStartupApprovedStore, RegistryStartupApprovedStore>();
        services.AddSingleton<IStartupTaskSwitch, WindowsStartupTaskSwitch>();
        services.AddSingleton<IStartupInventoryService>(sp => new StartupInventoryService(
            log, sp.GetRequiredService<IToolAccess>(), sp.GetRequiredService<IStartupApprovedStore>()));
        services.AddSingleton<IStartupControl>(sp => new StartupControl(
            sp.GetRequiredService<IStartupApprovedStore>(),
            sp.GetRequiredService<IStartupTaskSwitch>(),
            sp.GetRequiredService<IToolAccess>()));
        services.AddSingleton<IRunningApps, RunningApps>();

        services.AddSingleton<AppLifetime>();

        // The task names come from the user's SID, so each Windows account gets its own scheduled
        // tasks. Each name is built from the same helper wherever that task is touched, so the
        // scheduler, the background sync and the uninstaller all address the same task.
        var sid = Miravex.PcCare.Core.Security.ProcessElevation.CurrentUserSid();
        services.AddSingleton<IScheduledTaskService>(_ => new WindowsTaskScheduler(
            WindowsTaskScheduler.CleanupTaskName(sid), log));
        services.AddSingleton(_ => new LockedJsonFile<ScheduleRunLedger>(paths.ScheduleRunsFile));
        services.AddSingleton(sp => new ScheduledMaintenanceRunner(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<IEntitlementService>(),
            sp.GetRequiredService<ITempFileScanner>(),
            sp.GetRequiredService<ICleanupEngine>(),
            sp.GetRequiredService<IHistoryStore>(),
            sp.GetRequiredService<IKnownFolders>(),
            log,
            ledger: sp.GetRequiredService<LockedJsonFile<ScheduleRunLedger>>()));

        services.AddSingleton<ISystemLocations, WindowsSystemLocations>();
        services.AddSingleton(sp => new TrustedToolLocator(sp.GetRequiredService<ISystemLocations>()));
        services.AddSingleton<IExecutableVerifier, MicrosoftExecutableVerifier>();
        services.AddSingleton<IToolRunner, ToolRunner>();

        // Coordinates the elevated scanners (Defender scans and MRT): they must not run at the
        // same time, and a cleanup must not pull a file out from under a scan. Shared, on disk,
        // across processes – the elevated helper takes the same mutex.
        services.AddSingleton<IProcessLiveness, SystemProcessLiveness>();
        services.AddSingleton(_ => new LockedJsonFile<SecurityState>(paths.SecurityFile));
        services.AddSingleton(sp => new SecurityOperationGate(
            sp.GetRequiredService<LockedJsonFile<SecurityState>>(),
            sp.GetRequiredService<IProcessLiveness>()));
        // ISecurityActivity resolves to the same gate instance rather than a second registration.
        // Two gates would each track their own state, and the reminder service would not see a
        // scan that is running.
        services.AddSingleton<ISecurityActivity>(sp => sp.GetRequiredService<SecurityOperationGate>());

        services.AddSingleton(_ => new WmiDefenderSource(log));
        services.AddSingleton(sp => new DefenderService(
            sp.GetRequiredService<WmiDefenderSource>(),
            sp.GetRequiredService<WmiDefenderSource>(),
            sp.GetRequiredService<TrustedToolLocator>(),
            sp.GetRequiredService<IExecutableVerifier>(),
            sp.GetRequiredService<IToolRunner>(),
            sp.GetRequiredService<SecurityOperationGate>(),
            log,
            toolAccess: sp.GetRequiredService<IToolAccess>()));
        services.AddSingleton(sp => new MrtService(
            sp.GetRequiredService<TrustedToolLocator>(),
            sp.GetRequiredService<IExecutableVerifier>(),
            sp.GetRequiredService<IToolRunner>(),
            sp.GetRequiredService<SecurityOperationGate>(),
            sp.GetRequiredService<ISystemLocations>(),
            log,
            toolAccess: sp.GetRequiredService<IToolAccess>()));

        // These sources are created once here and captured by the factories, so each collector
        // shares the same instance for the life of the process.
        IEventLogSource eventSource = new WindowsEventLogSource();
        ITcpTableSource tcpSource = new WindowsTcpTableSource();

        services.AddSingleton(sp => new EventCollector(
            eventSource, log, toolAccess: sp.GetRequiredService<IToolAccess>()));
        services.AddSingleton(sp => new NetworkSnapshotService(
            tcpSource, new SystemProcessNames(), toolAccess: sp.GetRequiredService<IToolAccess>()));
        services.AddSingleton(sp => new SystemInventoryService(
            new WindowsInventorySource(log), sp.GetRequiredService<IToolAccess>()));

        services.AddSingleton(BrowserEnvironment.Current());
        services.AddSingleton<IBrowserProcesses>(sp =>
            new WindowsBrowserProcesses(sp.GetRequiredService<BrowserEnvironment>()));
        services.AddSingleton(sp => new BrowserCleanupService(
            sp.GetRequiredService<BrowserEnvironment>(),
            sp.GetRequiredService<IBrowserProcesses>(),
            log,
            toolAccess: sp.GetRequiredService<IToolAccess>()));

        // Environment.ProcessPath can be null. The fallback assumes the executable sits in the
        // base directory under this name, and both the scheduled task and the startup entry launch
        // that path.
        var exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Miravex.PcCare.App.exe");
        services.AddSingleton<INotificationSender, WindowsToastSender>();
        services.AddSingleton<IAppRegistration>(_ => new AppRegistration(
            exePath, Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.png"), "Software\\Classes"));
        services.AddSingleton(_ => new LockedJsonFile<UpgradeReminderState>(paths.RemindersFile));
        services.AddSingleton(_ => new LockedJsonFile<LowStorageAlertState>(paths.AlertsFile));
        services.AddSingleton(sp => new UpgradeReminderService(
            sp.GetRequiredService<LockedJsonFile<UpgradeReminderState>>(),
            sp.GetRequiredService<ISubscriptionStatusChecker>(),
            product,
            log,
            active: sp.GetRequiredService<ISecurityActivity>()));
        services.AddSingleton(sp => new LowStorageAlertService(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<ISystemMetrics>(),
            sp.GetRequiredService<IEntitlementService>(),
            sp.GetRequiredService<LockedJsonFile<LowStorageAlertState>>(),
            log));
        services.AddSingleton(sp => new ReminderBackgroundTask(
            new WindowsTaskScheduler(WindowsTaskScheduler.NotificationsTaskName(sid), log),
            sp.GetRequiredService<IAppRegistration>(),
            () => TaskXmlBuilder.BuildNotificationTask(exePath, sid, DateTime.Now, product.ProductName),
            log));
        services.AddSingleton<ReminderBackgroundSync>();

        services.AddSingleton<IStartupRegistry, WindowsStartupRegistry>();
        services.AddSingleton(sp => new StartWithWindows(sp.GetRequiredService<IStartupRegistry>(), exePath));
        services.AddSingleton(_ => new LockedJsonFile<StartupChoice>(paths.StartupChoiceFile));
        services.AddSingleton(sp => new StartupPreference(
            sp.GetRequiredService<StartWithWindows>(),
            sp.GetRequiredService<LockedJsonFile<StartupChoice>>()));
        services.AddSingleton(_ => new ReminderStore(
            new LockedJsonFile<ReminderSettings>(paths.ReminderSettingsFile),
            new LockedJsonFile<ReminderLedger>(paths.ReminderScheduleFile)));

        services.AddSingleton(sp => new UninstallCleaner(
            [new WindowsTaskScheduler(WindowsTaskScheduler.CleanupTaskName(sid), log),
             new WindowsTaskScheduler(WindowsTaskScheduler.NotificationsTaskName(sid), log)],
            sp.GetRequiredService<IAppRegistration>(),
            sp.GetRequiredService<INotificationSender>(),
            log,
            [paths.MessagesFile, paths.InstallationFile],
            sp.GetRequiredService<StartWithWindows>()));

        // One HttpClient for the whole application. Networking is a platform service here, not
        // something each view model constructs for itself.
        services.AddSingleton(_ => CreateHttpClient(version, TimeSpan.FromSeconds(30)));

        // Licensing. The public key is all the trust a build carries; nothing that can forge a
        // subscription ships with the app.
        services.AddSingleton<ILicenseApiClient>(sp => new LicenseApiClient(
            sp.GetRequiredService<HttpClient>(), product.ApiBaseUrl));
        services.AddSingleton<ILicenseStateStore, LicenseStateStore>();
        services.AddSingleton(_ => new LicenseTokenVerifier(product.LicensePublicKeyPem));
        services.AddSingleton<IDeviceIdentity, DeviceIdentity>();
        services.AddSingleton<IAccountStateStore, AccountStateStore>();
        services.AddSingleton(sp => new AccountService(
            sp.GetRequiredService<ILicenseApiClient>(),
            sp.GetRequiredService<IAccountStateStore>(),
            log,
            appVersion: version.ToString(3)));
        services.AddSingleton<IAccountSession>(sp => sp.GetRequiredService<AccountService>());
        services.AddSingleton(planCache);
        services.AddSingleton(sp => new LicenseService(
            sp.GetRequiredService<ILicenseApiClient>(),
            sp.GetRequiredService<ILicenseStateStore>(),
            sp.GetRequiredService<LicenseTokenVerifier>(),
            sp.GetRequiredService<IDeviceIdentity>(),
            log,
            appVersion: version.ToString(3),
            account: sp.GetRequiredService<IAccountSession>()));
        services.AddSingleton<IEntitlementService>(sp => sp.GetRequiredService<LicenseService>());
        services.AddSingleton<ISubscriptionStatusChecker>(sp => sp.GetRequiredService<LicenseService>());

        services.AddSingleton<IUpdateService>(_ => new UpdateService(
            CreateHttpClient(version, TimeSpan.FromMinutes(15)),
            product,
            new AuthenticodeVerifier(),
            log,
            version,
            paths.UpdatesDirectory));

        // Remembered per product version: accepting 2.0 says nothing about 2.1.
        services.AddSingleton(_ => new LockedJsonFile<AgreementRecord>(paths.AgreementsFile));
        services.AddSingleton(sp => new AgreementStore(
            sp.GetRequiredService<LockedJsonFile<AgreementRecord>>()));

        // Status messaging. The Start page's banner, the tray notification, the overview
        // cards – all of them raised by whatever just changed the status, instead of each
        // consumer subscribing to every signal (this is what made "No plan" leak onto the
        // Overview while the banner stayed on "Plan available").
        services.AddSingleton<StatusAnnouncer>();

        // One place that interprets the status for presentation. The raw enum means
        // "infrastructure working", which is why a no-plan user used to see a green
        // checkmark and an apologetic sentence at once.
        services.AddSingleton<PlanStatus>();
        services.AddSingleton<SupportDirectory>();

        // Messages: the little cards the server can push.
        var messageHosts = new[] { product.WebsiteUrl, product.ApiBaseUrl }
            .Select(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) ? uri.Host : null)
            .Where(h => !string.IsNullOrEmpty(h))
            .Select(h => h!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        services.AddSingleton<IInstallationIdentityStore>(_ => new InstallationIdentityStore(paths.InstallationFile, log));
        services.AddSingleton(_ => new LockedJsonFile<MessagingState>(paths.MessagesFile));
        services.AddSingleton<IMessagingApiClient>(sp => new MessagingApiClient(
            sp.GetRequiredService<HttpClient>(), product.ApiBaseUrl));
        services.AddSingleton<IMessagingEnvironment>(sp => new MessagingEnvironment(
            sp.GetRequiredService<PlanStatus>(),
            sp.GetRequiredService<UpgradeReminderService>(),
            sp.GetRequiredService<AgreementStore>(),
            sp.GetRequiredService<INotificationSender>(),
            sp.GetRequiredService<AccountService>(),
            sp.GetRequiredService<ReminderStore>(),
            sp.GetRequiredService<StartupPreference>(),
            appVersion: version.ToString(3)));
        services.AddSingleton(sp => new MessagingService(
            sp.GetRequiredService<IMessagingApiClient>(),
            sp.GetRequiredService<IInstallationIdentityStore>(),
            sp.GetRequiredService<LockedJsonFile<MessagingState>>(),
            sp.GetRequiredService<IMessagingEnvironment>(),
            log, product.ApiBaseUrl, messageHosts));
        services.AddSingleton(sp => new MessageActions(
            sp.GetRequiredService<NavigationRequests>(),
            sp.GetRequiredService<IShellService>(),
            log,
            messageHosts));
        services.AddSingleton<MessagePoller>();
        services.AddSingleton<MessageCardViewModel>();
        services.AddSingleton<PlacementsViewModel>();
        services.AddSingleton<ReminderHost>();

        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IShellService, ShellService>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<NavigationRequests>();
        services.AddSingleton<UpgradePromptPresenter>();

        // Pages.
        services.AddSingleton<OverviewViewModel>();
        services.AddSingleton<ScanCleanViewModel>();
        services.AddSingleton<BrowserCleanupViewModel>();
        services.AddSingleton<StartupViewModel>();

        services.AddSingleton<IRadioControl, WindowsRadioControl>();
        services.AddSingleton<IAudioControl, WindowsAudioControl>();
        services.AddSingleton<IBrightnessControl, WmiBrightnessControl>();
        services.AddSingleton<ICameraStatusReader, WindowsCameraStatusReader>();
        services.AddSingleton(sp => new PcControls(
            sp.GetRequiredService<IRadioControl>(),
            sp.GetRequiredService<IAudioControl>(),
            sp.GetRequiredService<IBrightnessControl>(),
            sp.GetRequiredService<ICameraStatusReader>(),
            sp.GetRequiredService<IToolAccess>()));
        services.AddSingleton<MyPcControlsViewModel>();
        services.AddSingleton<SecurityScanController>();
        services.AddSingleton<SecurityToolsViewModel>();
        services.AddSingleton<DiagnosticsViewModel>();
        services.AddSingleton<CheckMyPcViewModel>();
        services.AddSingleton<SupportViewModel>();
        services.AddSingleton<ScheduleViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<SubscriptionViewModel>();
        services.AddSingleton<SettingsHelpViewModel>();
        services.AddSingleton<MainViewModel>();

        // ValidateOnBuild checks every registration's dependencies now. A missing service throws
        // here at launch, not later inside a window.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    /// <summary>The running version, read from the build rather than restated in code, via
    /// AssemblyInformationalVersion. &quot;+commit&quot; / &quot;-prerelease&quot; suffixes
    /// are stripped for comparison.</summary>
    public static Version CurrentVersion()
    {
        var raw = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "1.0.0";

        // For example, "2.1.0+abc123" or "2.1.0-beta" becomes "2.1.0". A string that still fails
        // to parse falls back to 1.0.0, as does a missing attribute, so the app never starts
        // without a version.
        var numeric = raw.Split('+', '-')[0];
        return Version.TryParse(numeric, out var version)
            ? (version.Build < 0 ? new Version(version.Major, version.Minor, 0) : version)
            : new Version(1, 0, 0);
    }

    private static ProductConfiguration LoadProduct()
    {
        // The version is not in that file: it is read from the build (AssemblyInformationalVersion)
        // so a release is one version, not two that could disagree.
        using var stream = typeof(AppHost).Assembly.GetManifestResourceStream("Miravex.PcCare.App.product.json")
            ?? throw new InvalidOperationException("product.json is missing from the build.");
        return ProductConfiguration.Load(stream);
    }

    /// <summary>Every outbound request this application makes goes through one configuration:
    /// automatic redirect following, a bounded connection lifetime, an identifying User-Agent, and
    /// a deadline. The updater's client gets its own, longer timeout because it downloads an
    /// installer.</summary>
    private static HttpClient CreateHttpClient(Version version, TimeSpan timeout)
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        })
        {
            Timeout = timeout,
        };

        // Version.ToString(3) throws if the version has fewer than three components;
        // CurrentVersion always gives at least three.
        client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("MiravexPcCare", version.ToString(3)));
        // The second product token carries only a comment, giving a User-Agent of the form
        // "MiravexPcCare/2.1.0 (Windows)".
        client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("(Windows)"));
        return client;
    }
}
