/*
 * Backs the settings and help page. Each bindable property reads its value from a settings,
 * reminder-schedule, reminder, account, plan or entitlement service, and its setter writes the
 * value back, saves it and often announces the result. The constructor builds the choice lists and
 * commands and picks the initial selections from saved settings. It also subscribes to change
 * events, so the affected group of properties is re-raised through RaiseSchedule, RaiseReminders,
 * RaiseAlerts or LoadAccountFields. Account edits are async updates guarded by a saving flag. An
 * update found by a manual or background check is kept so the install command can download it,
 * verify it, launch the installer and shut the app down.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.App.Views;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Security;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Reminders.Background;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Upgrade;
using Miravex.PcCare.Updates;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// Settings and Help: appearance, account, start-up, reminders and offers, low-storage
/// alerts, updates, help links and information about the app.
/// </summary>
public sealed class SettingsHelpViewModel : PageViewModel
{
    /// <summary>
    /// Tab indices for SelectedTab and ShowTab; navigation requests handled in the constructor pass
    /// their own tab number through the same ShowTab path.
    /// </summary>
    public const int AppearanceTab = 0;
    public const int AccountTab = 1;
    public const int NotificationsTab = 2;
    public const int UpdatesTab = 4;
    public const int HelpTab = 5;
    public const int AboutTab = 6;

    /// <summary>
    /// Section indices within the notifications tab, stored in SelectedNotificationsSection when
    /// ShowTab receives a section.
    /// </summary>
    public const int StartupSection = 0;
    public const int CleanupRemindersSection = 1;
    public const int TrialNoticesSection = 2;
    public const int OffersSection = 3;
    public const int TimingSection = 4;

    /// <summary>
    /// Read once when the view model is created, so a later change in the process's elevation is
    /// not reflected here.
    /// </summary>
    public bool IsElevated { get; } = ProcessElevation.IsElevated();

    private readonly ISettingsStore _settings;
    private readonly ThemeService _theme;
    private readonly IUpdateService _updates;
    private readonly IShellService _shell;
    private readonly IDialogService _dialogs;
    private readonly StatusAnnouncer _status;
    private readonly AppPaths _paths;
    private readonly IAppLog _log;
    private readonly ProductConfiguration _product;
    private readonly UpgradeReminderService _reminders;
    private readonly ReminderBackgroundSync _background;
    private readonly Reminders.Startup.StartupPreference _startup;
    private readonly Reminders.Scheduling.ReminderStore _schedule;
    private readonly PlanStatus _plan;
    private readonly Messaging.MessagingService _messaging;
    private string _startupMessage;

    private string? _ageGroupChoice;
    private readonly IEntitlementService _entitlements;
    private readonly INotificationSender _notifications;
    private readonly UpgradePromptPresenter _prompts;
    private readonly Licensing.AccountService _account;
    private readonly Core.Legal.AgreementStore _agreements;
    private readonly SubscriptionViewModel _subscription;

    private string? _accountMessage;
    private bool _accountMessageIsError;
    private int _selectedTab;
    private int _selectedSection;
    private string _displayNameInput = "";
    private string _phoneInput = "";

    public SettingsHelpViewModel(ISettingsStore settings, ThemeService theme, IUpdateService updates, IShellService shell,
        IDialogService dialogs, StatusAnnouncer status, AppPaths paths, IAppLog log, ProductConfiguration product,
        UpgradeReminderService reminders, ReminderBackgroundSync background, IEntitlementService entitlements,
        INotificationSender notifications, UpgradePromptPresenter prompts, Licensing.AccountService account,
        Core.Legal.AgreementStore agreements, SubscriptionViewModel subscription, NavigationRequests navigation,
        Messaging.MessagingService messaging, Reminders.Startup.StartupPreference startup,
        Reminders.Scheduling.ReminderStore schedule, PlanStatus plan)
    {
        _startup = startup;
        _schedule = schedule;
        _plan = plan;

        // Each choice pairs the label shown in the list with the stored value; CleanupMode and
        // TrialNotices look up the entry whose value matches the saved schedule.
        CleanupModes =
        [
            new("Off", Reminders.Scheduling.CleanupReminderMode.Off),
            new("Once a day", Reminders.Scheduling.CleanupReminderMode.OnceDaily),
            new("Up to three times a day", Reminders.Scheduling.CleanupReminderMode.UpToThreeDaily)
        ];
        TrialNoticeChoices =
        [
            new("Off", 0),
            new("Once a day", 1),
            new("Up to twice a day (6 hours apart)", 2)
        ];
        // Forty-eight half-hour slots starting at midnight. For i = 13, 13 / 2 = 6 hours and 13 %
        // 2 * 30 = 30 minutes, giving 06:30, labelled in the user's short-time format.
        TimeChoices = Enumerable.Range(0, 48)
            .Select(i => new TimeOnly(i / 2, i % 2 * 30))
            .Select(t => new Choice<TimeOnly>(t.ToString("t", CultureInfo.CurrentCulture), t))
            .ToList();

        // If the shell can't open Windows notification settings, the announcement tells the user
        // how to reach them by hand.
        OpenNotificationSettingsCommand = new RelayCommand(() =>
        {
            if (!shell.OpenNotificationSettings())
                status.Announce("Windows Settings couldn't be opened. Open Settings > System > Notifications.");
        });
        OpenStartupSettingsCommand = new RelayCommand(() => shell.OpenStartupSettings());
        RequestAccountDeletionCommand = new RelayCommand(() =>
        {
            // EscapeDataString turns the subject's spaces into %20, so the URI ends in
            // ?subject=Account%20deletion%20request; if no email app opens, the announcement names
            // the support address instead.
            var mailto = new Uri("mailto:" + product.SupportEmail + "?subject=" + Uri.EscapeDataString("Account deletion request"));
            if (!shell.OpenUrl(mailto))
                status.Announce($"Your email app couldn't be opened. To delete your account, write to {product.SupportEmail}.");
        });
        OpenExportsFolderCommand = new RelayCommand(() =>
        {
            // Uses the exports folder when it exists, otherwise the user's Documents folder, so
            // the shell isn't handed a folder that hasn't been created yet.
            var folder = Directory.Exists(paths.ExportsDirectory)
                ? paths.ExportsDirectory
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            shell.OpenFolder(folder);
        });

        // Schedule and plan events re-raise properties through OnUi. A plan change touches both
        // groups: the schedule group (paid-only Do Not Disturb, default support reminders) and the
        // alerts group.
        _schedule.SettingsChanged += (_, _) => OnUi(RaiseSchedule);
        _plan.Changed += (_, _) => OnUi(() =>
        {
            RaiseSchedule();
            RaiseAlerts();
        });
        // A navigation request selects a tab and, when it carries one, a notifications section.
        navigation.SettingsTabRequested += (_, location) => ShowTab(location.Tab, location.Section);

        _messaging = messaging;
        messaging.Changed += (_, _) => OnUi(() => Raise(nameof(InstallationIdText)));
        // Copies the installation ID. The null check repeats the can-execute test because the ID
        // is read again when the command runs. A COMException from a busy clipboard becomes a
        // retry message instead of leaving the command.
        CopyInstallationIdCommand = new RelayCommand(() =>
        {
            var id = _messaging.InstallationId;
            if (id is null) return;
            try
            {
                System.Windows.Clipboard.SetText(id);
                status.Announce("Installation ID copied.");
            }
            catch (COMException)
            {
                status.Announce("The clipboard is busy. Try again.");
            }
        }, () => _messaging.InstallationId is not null);

        _account = account;
        _agreements = agreements;
        _subscription = subscription;
        _reminders = reminders;
        _background = background;
        _entitlements = entitlements;
        _notifications = notifications;
        _prompts = prompts;
        _settings = settings;
        _theme = theme;
        _updates = updates;
        _shell = shell;
        _dialogs = dialogs;
        _status = status;
        _paths = paths;
        _log = log;
        _product = product;

        ThemeChoices =
        [
            new("Match Windows", ThemePreference.MatchWindows),
            new("Light", ThemePreference.Light),
            new("Dark", ThemePreference.Dark)
        ];
        TextSizes =
        [
            new("Standard (100%)", 100),
            new("Larger (125%)", 125),
            new("Largest (150%)", 150)
        ];
        // Day counts offered for the temporary-file minimum age, each labelled like "14 days".
        FileAges = new[] { 2, 3, 7, 14, 30, 60, 90 }.Select(d => new Choice<int>($"{d} days", d)).ToList();

        // Initial selections come from saved settings. Text size falls back to the first entry
        // (100%) when its saved value isn't offered. File age falls back to the 7-day entry, so a
        // saved 10 days shows as 7 days.
        _themeChoice = ThemeChoices.First(t => t.Value == settings.Current.Theme);
        _textSize = TextSizes.FirstOrDefault(t => t.Value == settings.Current.TextScalePercent) ?? TextSizes[0];
        _fileAge = FileAges.FirstOrDefault(a => a.Value == settings.Current.ClampedFileAgeDays)
            ?? FileAges.First(a => a.Value == 7);

        // Checking and downloading exclude each other: the check command is off while either runs.
        // IsCheckingUpdates and IsDownloading call InvalidateRequerySuggested when they change, so
        // these can-execute tests are re-run.
        CheckUpdatesCommand = new AsyncRelayCommand(() => CheckUpdatesAsync(userInitiated: true),
            () => !IsCheckingUpdates && !IsDownloading);
        InstallUpdateCommand = new AsyncRelayCommand(InstallUpdateAsync, () => _available is not null && !IsDownloading);
        OpenDataFolderCommand = new RelayCommand(() => _shell.OpenFolder(_paths.Root));
        OpenLogsCommand = new RelayCommand(() => _shell.OpenFolder(_paths.LogsDirectory));
        OpenWebsiteCommand = new RelayCommand(() => _shell.OpenUrl(new Uri(_product.WebsiteUrl)));
        OpenPrivacyCommand = new RelayCommand(() => _shell.OpenUrl(new Uri(_product.PrivacyPolicyUrl)));
        OpenTermsCommand = new RelayCommand(() => _shell.OpenUrl(new Uri(_product.TermsUrl)));
        // The support email's subject is the product name followed by the three-part current
        // version, escaped for the URI.
        EmailSupportCommand = new RelayCommand(() => _shell.OpenUrl(new Uri("mailto:" + _product.SupportEmail +
            "?subject=" + Uri.EscapeDataString(_product.ProductName + " " + VersionText))));

        UpdateStatus = $"You have version {VersionText}.";

        // Threshold choices come from LowStorageAlertSettings, labelled as a percentage of the
        // drive; a saved percentage not in that list selects the second choice.
        ThresholdChoices = LowStorageAlertSettings.ThresholdChoices
            .Select(p => new Choice<int>($"{p}% of the drive", p))
            .ToList();
        _threshold = ThresholdChoices.FirstOrDefault(c => c.Value == settings.Current.LowStorageAlerts.ThresholdPercent)
            ?? ThresholdChoices[1];
        // Asks the prompt presenter for the paid low-storage feature and refreshes the alert
        // properties only when it reports success.
        SetUpAlertsCommand = new AsyncRelayCommand(async () =>
        {
            if (await _prompts.RequestFeatureAsync(PaidFeature.LowStorageAlerts))
                RaiseAlerts();
        });
        _entitlements.Changed += (_, _) => OnUi(RaiseAlerts);
        _reminders.PreferencesChanged += (_, _) => OnUi(RaiseReminders);

        // All three account commands test _isSavingAccount, so none can start while an update is
        // running. Saving an age group also needs a choice that differs from the saved one, and
        // removal needs a saved answer.
        SaveProfileCommand = new AsyncRelayCommand(SaveProfileAsync, () => _account.IsSignedIn && !_isSavingAccount);
        SaveAgeGroupCommand = new AsyncRelayCommand(() => SaveAgeGroupAsync(AgeGroupChoice),
            () => _account.IsSignedIn && !_isSavingAccount && AgeGroupChoice is not null && AgeGroupChoice != _account.Profile?.AgeGroup);
        RemoveAgeGroupCommand = new AsyncRelayCommand(() => SaveAgeGroupAsync(null),
            () => _account.IsSignedIn && !_isSavingAccount && _account.Profile?.AgeGroup is not null);
        // Sign-in and sign-out are delegated to the subscription view model's own commands.
        SignInCommand = new RelayCommand(() => _subscription.SignInCommand.Execute(null));
        SignOutCommand = new RelayCommand(() => _subscription.SignOutCommand.Execute(null), () => _account.IsSignedIn);
        OpenLicenseCommand = new RelayCommand(() => DocumentViewerDialog.Show(Core.Legal.LegalDocumentKind.LicenseAgreement, null));
        OpenTermsDocumentCommand = new RelayCommand(() => DocumentViewerDialog.Show(Core.Legal.LegalDocumentKind.TermsAndConditions, null));
        OpenPrivacyDocumentCommand = new RelayCommand(() => DocumentViewerDialog.Show(Core.Legal.LegalDocumentKind.PrivacyPolicy, null));
        OpenRefundDocumentCommand = new RelayCommand(() => DocumentViewerDialog.Show(Core.Legal.LegalDocumentKind.RefundPolicy, null));

        // LoadAccountFields runs once now and again on each account change, so the input fields
        // follow the profile; it comes last because it reads _account, assigned above.
        _account.Changed += (_, _) => OnUi(LoadAccountFields);
        LoadAccountFields();
    }

    public int SelectedTab
    {
        get => _selectedTab;
        set => Set(ref _selectedTab, value);
    }

    public int SelectedNotificationsSection
    {
        get => _selectedSection;
        set => Set(ref _selectedSection, value);
    }

    /// <summary>
    /// Selects a tab. A null section leaves SelectedNotificationsSection as it was, so only
    /// requests that name a section move within the notifications tab.
    /// </summary>
    public void ShowTab(int tab, int? section = null)
    {
        SelectedTab = tab;
        if (section is { } value) SelectedNotificationsSection = value;
    }

    public bool ReduceMotion
    {
        get => _settings.Current.ReduceMotion;
        set
        {
            // Saves before applying the theme, so the stored settings already hold the new value
            // when Apply runs; the explicit Raise is needed because there is no backing field for
            // Set to compare.
            _settings.Current.ReduceMotion = value;
            _settings.Save();
            _theme.Apply();
            Raise(nameof(ReduceMotion));
        }
    }

    // ---------------- Account --------------------------------------------------------

    public bool IsSignedIn => _account.IsSignedIn;
    public bool IsSignedOut => !_account.IsSignedIn;
    public string? AccountEmail => _account.Profile?.Email;

    public string DisplayNameInput
    {
        get => _displayNameInput;
        set => Set(ref _displayNameInput, value);
    }

    public string PhoneInput
    {
        get => _phoneInput;
        set => Set(ref _phoneInput, value);
    }

    public string? AccountMessage
    {
        get => _accountMessage;
        private set => Set(ref _accountMessage, value);
    }

    public bool AccountMessageIsError
    {
        get => _accountMessageIsError;
        private set => Set(ref _accountMessageIsError, value);
    }

    public bool MarketingEmailOptIn
    {
        // False when there is no profile. The setter starts the account update without awaiting
        // it, and SetMarketingAsync re-raises the property once the call finishes.
        get => _account.Profile?.MarketingEmailOptIn ?? false;
        set => _ = SetMarketingAsync(value);
    }

    public System.Windows.Input.ICommand SaveProfileCommand { get; }
    public System.Windows.Input.ICommand SaveAgeGroupCommand { get; }
    public System.Windows.Input.ICommand RemoveAgeGroupCommand { get; }
    public System.Windows.Input.ICommand SignInCommand { get; }
    public System.Windows.Input.ICommand SignOutCommand { get; }
    public System.Windows.Input.ICommand OpenLicenseCommand { get; }
    public System.Windows.Input.ICommand OpenTermsDocumentCommand { get; }
    public System.Windows.Input.ICommand OpenPrivacyDocumentCommand { get; }
    public System.Windows.Input.ICommand OpenRefundDocumentCommand { get; }

    /// <summary>
    /// AgeGroups.Label turns the stored age-group code into the text shown after "Your answer:".
    /// </summary>
    public string SavedAgeGroupText => _account.Profile?.AgeGroup is { } saved
        ? $"Your answer: {Licensing.AgeGroups.Label(saved)}."
        : "You haven't answered.";

    /// <summary>Empty when the account has nothing saved for it, so no option is preselected.</summary>
    public string? AgeGroupChoice
    {
        get => _ageGroupChoice;
        set
        {
            // Set returns true only on a real change. The three radio properties are then
            // re-raised and commands re-queried, because SaveAgeGroupCommand compares this choice
            // with the saved profile value.
            if (Set(ref _ageGroupChoice, value))
            {
                Raise(nameof(AgeUnder50), nameof(Age50OrOlder), nameof(AgePreferNotToSay));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    /// <summary>
    /// Each radio maps to one stored code string; the getter is true only when that code is the
    /// current choice.
    /// </summary>
    public bool AgeUnder50 { get => AgeGroupChoice == "under_50"; set => ChooseAge("under_50", value); }
    public bool Age50OrOlder { get => AgeGroupChoice == "50_or_older"; set => ChooseAge("50_or_older", value); }
    public bool AgePreferNotToSay { get => AgeGroupChoice == "prefer_not_to_say"; set => ChooseAge("prefer_not_to_say", value); }

    /// <summary>
    /// Only a checked radio changes the choice. The false sent for the radio being unchecked is
    /// ignored, so moving between radios can't clear AgeGroupChoice.
    /// </summary>
    private void ChooseAge(string value, bool chosen) { if (chosen) AgeGroupChoice = value; }

    private bool _isSavingAccount;

    /// <summary>
    /// Saves the age group by itself, so a change to it doesn't depend on the name and
    /// phone fields alongside it.
    /// </summary>
    private async Task SaveAgeGroupAsync(string? value)
    {
        // Marks the save as busy and re-queries commands before the await, disabling the account
        // buttons during the call; finally undoes both even if UpdateAsync throws.
        _isSavingAccount = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Sends only the age group; a null value asks for the saved answer to be removed.
            var result = await _account.UpdateAsync(ageGroupUpdate: new Licensing.AgeGroupUpdate(value));
            AccountMessageIsError = !result.Succeeded;
            AccountMessage = result.Succeeded
                ? value is null ? "Your age-group answer was removed." : "Age group saved."
                : result.Message;
            // After a successful removal the choice is cleared so no radio stays selected; after a
            // failure the choice is kept for another try.
            if (result.Succeeded && value is null) AgeGroupChoice = null;
            _status.Announce(AccountMessage ?? "");
        }
        finally
        {
            _isSavingAccount = false;
            // SavedAgeGroupText reads the profile, so it is re-raised whether or not the update
            // succeeded.
            Raise(nameof(SavedAgeGroupText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Fills the name, phone and age-group fields from the signed-in account's profile
    /// rather than leaving them empty.
    /// </summary>
    private void LoadAccountFields()
    {
        // When signed out, Profile is null, so the name and phone become empty and no age group is
        // chosen.
        DisplayNameInput = _account.Profile?.Name ?? "";
        PhoneInput = _account.Profile?.Phone ?? "";
        AgeGroupChoice = _account.Profile?.AgeGroup;
        Raise(nameof(IsSignedIn), nameof(IsSignedOut), nameof(AccountEmail), nameof(MarketingEmailOptIn),
            nameof(SavedAgeGroupText));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task SaveProfileAsync()
    {
        _isSavingAccount = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Name and phone are sent together; a failure shows the service's message and flags it
            // as an error.
            var result = await _account.UpdateAsync(DisplayNameInput, PhoneInput);
            AccountMessageIsError = !result.Succeeded;
            AccountMessage = result.Succeeded ? "Saved." : result.Message;
            _status.Announce(AccountMessage ?? "");
        }
        finally
        {
            _isSavingAccount = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task SetMarketingAsync(bool value)
    {
        var result = await _account.UpdateAsync(marketingEmailOptIn: value);
        AccountMessageIsError = !result.Succeeded;
        // The message depends on both the outcome and the direction: opting in announces the
        // product-news text, and opting out announces that promotional email is off.
        AccountMessage = result.Succeeded
            ? value ? "You'll get occasional product news and offers by email. You can turn this off at any time." : "Promotional email is off."
            : result.Message;
        _status.Announce(AccountMessage ?? "");
        // Re-raised so the checkbox shows what the profile now holds rather than the click that
        // started the call.
        Raise(nameof(MarketingEmailOptIn));
    }

    public bool StartWithWindows
    {
        // Only the On state counts as on; OffInWindows, where the entry is disabled in Windows'
        // own startup settings, shows as off.
        get => _startup.State == Reminders.Startup.StartupState.On;
        set
        {
            Reminders.Startup.StartupState state;
            try
            {
                // Set returns the state that resulted, which the message below is based on instead
                // of the requested value.
                state = _startup.Set(value);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
            {
                // Access, IO and security errors are logged and explained to the user. Re-raising
                // makes the toggle read the startup state again, so it shows the state that is
                // actually in effect.
                _log.Warn("Startup setting couldn't be changed: " + ex.Message);
                StartupMessage = "Windows didn't let PC Care change this setting. Try again, or use Windows Settings > Apps > Startup.";
                Raise(nameof(StartWithWindows));
                return;
            }
            // Example: asking for on can still end in OffInWindows, which gets the message
            // explaining where in Windows to turn it back on.
            StartupMessage = state switch
            {
                Reminders.Startup.StartupState.On =>
                    "PC Care will start quietly in the notification area when you sign in to Windows. Close its window to keep it there; choose Exit from its icon to stop it.",
                Reminders.Startup.StartupState.OffInWindows =>
                    "PC Care's startup entry is turned off in Windows' startup settings. Turn it on there if you want PC Care to start with Windows.",
                _ => "PC Care won't start when you sign in. Reminders appear only while PC Care is open."
            };
            _status.Announce(StartupMessage);
            Raise(nameof(StartWithWindows));
            Raise(nameof(StartupOffInWindows));
        }
    }

    public bool StartupOffInWindows => _startup.State == Reminders.Startup.StartupState.OffInWindows;

    public string StartupMessage
    {
        get => _startupMessage;
        private set => Set(ref _startupMessage, value);
    }

    // ---------------- Reminders and offers ------------------------------------------

    public System.Windows.Input.ICommand OpenStartupSettingsCommand { get; }

    public IReadOnlyList<Choice<Reminders.Scheduling.CleanupReminderMode>> CleanupModes { get; }
    public IReadOnlyList<Choice<int>> TrialNoticeChoices { get; }
    public IReadOnlyList<Choice<TimeOnly>> TimeChoices { get; }

    /// <summary>
    /// Inverse view of OptionalRemindersOff; setting it writes the opposite value through that
    /// property.
    /// </summary>
    public bool OptionalRemindersOn { get => !OptionalRemindersOff; set => OptionalRemindersOff = !value; }

    /// <summary>
    /// The "no optional reminders" switch. Turning it on also turns off all reminders,
    /// records offers as declined and clears notifications already showing. Turning it
    /// back off doesn't turn those back on.
    /// </summary>
    public bool OptionalRemindersOff
    {
        get => _schedule.Settings.OptionalOff;
        set
        {
            // The flag is stored first. Turning the switch back off undoes nothing else, so the
            // reminders, offers and notifications turned off earlier stay off.
            _schedule.ChangeSettings(s => s with { OptionalOff = value });
            if (value)
            {
                _reminders.TurnOffAllReminders();
                _agreements.RecordOffersChoice(false, "settings");
                UpgradeReminderService.ClearPromotionalNotifications(_notifications);
                // Anything already up goes too, or turning the whole thing off would leave
                // a reminder still sitting there.
                foreach (var group in new[] { "cleanup", "trial", "support" })
                    _notifications.RemoveGroup(group);
            }
            // Both the schedule and the reminder groups are re-raised, because this switch changes
            // state in both services.
            _status.Announce(value ? "Optional reminders are off." : "Reminders are on again (offers stay off until you turn them on).");
            RaiseSchedule();
            RaiseReminders();
        }
    }

    public Choice<Reminders.Scheduling.CleanupReminderMode> CleanupMode
    {
        get => CleanupModes.First(c => c.Value == _schedule.Settings.CleanupMode);
        // Writes only a non-null mode that differs from the stored one, so re-selecting the
        // current entry doesn't rewrite the schedule.
        set { if (value is not null && value.Value != _schedule.Settings.CleanupMode) _schedule.ChangeSettings(s => s with { CleanupMode = value.Value }); }
    }

    /// <summary>
    /// The three pickers map to slots 0, 1 and 2 of the stored cleanup times.
    /// </summary>
    public Choice<TimeOnly> CleanupTime1 { get => TimeAt(0); set => SetTime(0, value); }
    public Choice<TimeOnly> CleanupTime2 { get => TimeAt(1); set => SetTime(1, value); }
    public Choice<TimeOnly> CleanupTime3 { get => TimeAt(2); set => SetTime(2, value); }

    /// <summary>
    /// Example: OnceDaily with optional reminders on enables the first time picker only, and
    /// UpToThreeDaily enables all three. With optional reminders off, all three are disabled.
    /// </summary>
    public bool CleanupTimesEnabled => _schedule.Settings.CleanupMode != Reminders.Scheduling.CleanupReminderMode.Off && !_schedule.Settings.OptionalOff;

    public bool ExtraCleanupTimesEnabled => _schedule.Settings.CleanupMode == Reminders.Scheduling.CleanupReminderMode.UpToThreeDaily && !_schedule.Settings.OptionalOff;

    public Choice<int> TrialNotices
    {
        // A stored count with no matching entry shows as the Once a day choice.
        get => TrialNoticeChoices.FirstOrDefault(c => c.Value == _schedule.Settings.TrialNoticesPerDay) ?? TrialNoticeChoices[1];
        set { if (value is not null && value.Value != _schedule.Settings.TrialNoticesPerDay) _schedule.ChangeSettings(s => s with { TrialNoticesPerDay = value.Value }); }
    }

    public bool SupportReminders
    {
        // A stored null means the user never chose, so the default follows the plan: on when
        // unpaid, off when paid.
        get => _schedule.Settings.SupportReminders ?? _plan.IsUnpaid;
        set => _schedule.ChangeSettings(s => s with { SupportReminders = value });
    }

    public bool CanUseDoNotDisturb => _plan.IsPaid;

    /// <summary>
    /// True when the plan no longer allows Do Not Disturb but it is still on, which keeps the
    /// switch visible so it can be turned off.
    /// </summary>
    public bool DoNotDisturbKept => !CanUseDoNotDisturb && _schedule.Settings.DoNotDisturbOn;

    /// <summary>Shown only to someone who could use it now or is keeping it on after a cancellation.</summary>
    public bool ShowDoNotDisturb => CanUseDoNotDisturb || DoNotDisturbKept;

    /// <summary>
    /// The tab header names Do Not Disturb only while its switch is shown.
    /// </summary>
    public string TimingTabHeader => ShowDoNotDisturb ? "Timing and Do Not Disturb" : "Timing";

    public bool DoNotDisturb
    {
        get => _schedule.Settings.DoNotDisturbOn;
        set
        {
            // Skipping an unchanged value avoids a second store call and announcement when a
            // binding writes back the same value.
            if (value == DoNotDisturb) return;
            // Tells the store whether the plan allows Do Not Disturb. When the store returns
            // false, re-raising the schedule puts the switch back to the stored state.
            if (!_schedule.SetDoNotDisturb(value, CanUseDoNotDisturb))
            {
                _status.Announce("Do Not Disturb needs an active paid subscription confirmed by Miravex.");
                RaiseSchedule();
                return;
            }
            if (value)
            {
                // Clear anything already showing, now that it is held back.
                UpgradeReminderService.ClearPromotionalNotifications(_notifications);
                foreach (var group in new[] { "cleanup", "support" })
                    _notifications.RemoveGroup(group);
            }
            _status.Announce(value ? "Do Not Disturb is on. Optional reminder pop-ups and promotional notifications are held." : "Do Not Disturb is off.");
            RaiseSchedule();
        }
    }

    /// <summary>
    /// Created on first access and kept in the backing field, so the same command instance is
    /// returned each time.
    /// </summary>
    public System.Windows.Input.ICommand TurnOffDoNotDisturbCommand =>
        _turnOffDoNotDisturb ??= new RelayCommand(() => DoNotDisturb = false);
    private System.Windows.Input.ICommand? _turnOffDoNotDisturb;

    /// <summary>
    /// Text appears only while the stored notice marker is "dnd_on"; null hides the notice, and the
    /// dismiss command asks the schedule store to dismiss it.
    /// </summary>
    public string? QuietHoursNoticeText => _schedule.Settings.QuietHoursNotice == "dnd_on"
        ? "Quiet hours have been replaced. Because you had set your own quiet hours, Do Not Disturb is now on, so optional reminder pop-ups and promotional notifications are held at any time of day. Scan results, problems with something you started and important account notices still appear. You can turn Do Not Disturb off here."
        : null;

    public System.Windows.Input.ICommand DismissQuietHoursNoticeCommand =>
        _dismissQuietHoursNotice ??= new RelayCommand(() => _schedule.DismissQuietHoursNotice());
    private System.Windows.Input.ICommand? _dismissQuietHoursNotice;

    public bool HidePaidOffers
    {
        get => _schedule.Settings.HidePaidOffers;
        set => _schedule.ChangeSettings(s => s with { HidePaidOffers = value });
    }

    public bool IsPaid => _plan.IsPaid;

    public bool OpenForOffers
    {
        // Reads the effective value, which may differ from the stored OpenForOffers that the
        // setter writes. The setter raises nothing itself; the refresh comes from the
        // SettingsChanged handler set up in the constructor.
        get => _schedule.Settings.OpenForOffersEffective;
        set => _schedule.ChangeSettings(s => s with { OpenForOffers = value });
    }

    public System.Windows.Input.ICommand OpenNotificationSettingsCommand { get; }
    public System.Windows.Input.ICommand RequestAccountDeletionCommand { get; }
    public System.Windows.Input.ICommand OpenExportsFolderCommand { get; }

    private Choice<TimeOnly> TimeAt(int index)
    {
        // Stored times are used when they reach this slot, otherwise the defaults. The index is
        // clamped to the last entry. A time off the half-hour grid maps to its hour's slot: 07:15
        // gives 7 * 2 = 14, the 07:00 choice.
        var times = _schedule.Settings.CleanupTimes.Count > index
            ? _schedule.Settings.CleanupTimes
            : Reminders.Scheduling.ReminderSettings.DefaultCleanupTimes.ToList();
        var time = times[Math.Min(index, times.Count - 1)];
        return TimeChoices.FirstOrDefault(c => c.Value == time) ?? TimeChoices[Math.Clamp(time.Hour * 2, 0, 47)];
    }

    private void SetTime(int index, Choice<TimeOnly> value)
    {
        if (value is null) return;
        _schedule.ChangeSettings(s =>
        {
            // Works on a new list, so the settings record passed in isn't changed in place. With
            // fewer than three stored times the defaults become the base, and then the chosen slot
            // is overwritten.
            var times = s.CleanupTimes.Count >= 3
                ? s.CleanupTimes.ToList()
                : Reminders.Scheduling.ReminderSettings.DefaultCleanupTimes.ToList();
            times[index] = value.Value;
            return s with { CleanupTimes = times };
        });
    }

    /// <summary>
    /// Re-raises every property that reads the schedule or the plan; a new property of that kind
    /// needs its name added here to refresh.
    /// </summary>
    private void RaiseSchedule() => Raise(nameof(OptionalRemindersOff), nameof(OptionalRemindersOn),
        nameof(CleanupMode), nameof(CleanupTime1), nameof(CleanupTime2), nameof(CleanupTime3),
        nameof(CleanupTimesEnabled), nameof(ExtraCleanupTimesEnabled), nameof(TrialNotices), nameof(SupportReminders), nameof(HidePaidOffers),
        nameof(IsPaid), nameof(OpenForOffers), nameof(CanUseDoNotDisturb),
        nameof(DoNotDisturbKept), nameof(ShowDoNotDisturb), nameof(TimingTabHeader), nameof(DoNotDisturb), nameof(QuietHoursNoticeText));

    public bool InAppReminders
    {
        get => _reminders.State.InAppRemindersEnabled;
        // The reminder service holds this state, so the setter re-raises the reminder group after
        // changing it.
        set { _reminders.SetInAppReminders(value); RaiseReminders(); }
    }

    public bool WindowsReminders
    {
        get => _reminders.State.WindowsRemindersEnabled;
        set
        {
            // The preference and the offers choice are recorded before the background sync, and
            // the schedule group is re-raised as well as the reminder group.
            _reminders.SetWindowsReminders(value);
            // Turning them on records offers as accepted; turning them off, as declined.
            _agreements.RecordOffersChoice(value, "settings");
            if (!value) UpgradeReminderService.ClearPromotionalNotifications(_notifications);
            _background.Sync();
            RaiseReminders();
            RaiseSchedule();
            _status.Announce(value ? "Offers through Windows notifications are on." : "Offers through Windows notifications are off.");
        }
    }

    public bool AllRemindersOff
    {
        get => _reminders.State.AllOff;
        set
        {
            // Turning everything off also records offers as declined and clears promotional
            // notifications. Turning it back on enables only in-app reminders, so Windows
            // reminders stay as they were.
            if (value)
            {
                _reminders.TurnOffAllReminders();
                _agreements.RecordOffersChoice(false, "settings");
                UpgradeReminderService.ClearPromotionalNotifications(_notifications);
            }
            else _reminders.SetInAppReminders(true);
            _background.Sync();
            RaiseReminders();
        }
    }

    /// <summary>
    /// Empty when notifications are allowed, so no warning shows; any availability not listed gets
    /// the last, general message.
    /// </summary>
    public string WindowsNotificationStatus => _notifications.GetAvailability() switch
    {
        NotificationAvailability.Allowed => "",
        NotificationAvailability.DoNotDisturb => "Do Not Disturb is on right now, so Windows won't show notifications until it's off.",
        NotificationAvailability.DisabledByUser => "Notifications from PC Care are turned off in Windows Settings > System > Notifications, so none will appear.",
        NotificationAvailability.DisabledByPolicy => "Your organization's settings block notifications on this PC.",
        _ => "Windows notifications aren't available for PC Care on this PC (for example, if it wasn't installed with its installer)."
    };

    private void RaiseReminders() => Raise(nameof(InAppReminders), nameof(WindowsReminders),
        nameof(AllRemindersOff), nameof(WindowsNotificationStatus));

    // ---------------- Low-storage alerts ---------------------------------------------

    public bool IsSubscriber => _entitlements.Current.IsSubscriber;
    public bool IsLocked => !IsSubscriber;

    public IReadOnlyList<Choice<int>> ThresholdChoices { get; }

    public System.Windows.Input.ICommand SetUpAlertsCommand { get; }

    public bool LowStorageAlertsEnabled
    {
        get => _settings.Current.LowStorageAlerts.Enabled;
        set
        {
            // A non-subscriber's request to turn alerts on is stored as off, and RaiseAlerts makes
            // the toggle re-read it, so it flips back.
            _settings.Current.LowStorageAlerts.Enabled = value && IsSubscriber;
            _settings.Save();
            _background.Sync();
            RaiseAlerts();
        }
    }

    public Choice<int> Threshold
    {
        get => _threshold;
        set
        {
            // Only a real change is written and saved; Set has already raised the property change.
            if (Set(ref _threshold, value))
            {
                _settings.Current.LowStorageAlerts.ThresholdPercent = value.Value;
                _settings.Save();
            }
        }
    }
    private Choice<int> _threshold;

    public bool AlertAllDrives
    {
        get => _settings.Current.LowStorageAlerts.AllDrives;
        // Saved at once; the explicit Raise is needed because the value lives in settings rather
        // than a backing field.
        set { _settings.Current.LowStorageAlerts.AllDrives = value; _settings.Save(); Raise(nameof(AlertAllDrives)); }
    }

    private void RaiseAlerts() => Raise(nameof(IsSubscriber), nameof(IsLocked), nameof(LowStorageAlertsEnabled), nameof(AlertAllDrives));

    // ---------------- Help: start here ------------------------------------------------

    public System.Windows.Input.ICommand OpenWebsiteCommand { get; }
    public System.Windows.Input.ICommand OpenPrivacyCommand { get; }
    public System.Windows.Input.ICommand OpenTermsCommand { get; }
    public System.Windows.Input.ICommand EmailSupportCommand { get; }

    /// <summary>
    /// Shows explanatory text while the messaging service has no ID; the constructor re-raises this
    /// whenever messaging changes.
    /// </summary>
    public string InstallationIdText =>
        _messaging.InstallationId ?? "not assigned yet (PC Care gets one the first time it connects to Miravex)";

    public System.Windows.Input.ICommand CopyInstallationIdCommand { get; }

    public string PlanName => _product.SubscriptionPlanName;
    public string Price => _product.PriceSummary;

    // ---------------- About ------------------------------------------------------------

    public string ProductName => _product.ProductName;
    public string Publisher => _product.PublisherName;
    public string SupportEmail => _product.SupportEmail;
    public string VersionText => _updates.CurrentVersion.ToString(3);
    public string DataFolder => _paths.Root;

    public IReadOnlyList<Choice<ThemePreference>> ThemeChoices { get; }
    public IReadOnlyList<Choice<int>> TextSizes { get; }
    public IReadOnlyList<Choice<int>> FileAges { get; }

    public AsyncRelayCommand CheckUpdatesCommand { get; }
    public AsyncRelayCommand InstallUpdateCommand { get; }
    public System.Windows.Input.ICommand OpenDataFolderCommand { get; }
    public System.Windows.Input.ICommand OpenLogsCommand { get; }

    public Choice<ThemePreference> ThemeChoice
    {
        get => _themeChoice;
        set
        {
            // Saves and applies the theme only when the choice actually changed.
            if (Set(ref _themeChoice, value))
            {
                _settings.Current.Theme = value.Value;
                _settings.Save();
                _theme.Apply();
            }
        }
    }
    private Choice<ThemePreference> _themeChoice;

    public Choice<int> TextSize
    {
        get => _textSize;
        set
        {
            if (Set(ref _textSize, value))
            {
                // Saves, re-applies the theme so the new scale takes effect, and announces the
                // chosen label.
                _settings.Current.TextScalePercent = value.Value;
                _settings.Save();
                _theme.Apply();
                _status.Announce($"Text size set to {value.Label}.");
            }
        }
    }
    private Choice<int> _textSize;

    public Choice<int> FileAge
    {
        get => _fileAge;
        set
        {
            if (Set(ref _fileAge, value))
            {
                // Stored as TempFileMinimumAgeDays, while the initial selection was matched
                // against ClampedFileAgeDays.
                _settings.Current.TempFileMinimumAgeDays = value.Value;
                _settings.Save();
            }
        }
    }
    private Choice<int> _fileAge;

    public bool CheckAutomatically
    {
        get => _settings.Current.CheckForUpdatesAutomatically;
        set { _settings.Current.CheckForUpdatesAutomatically = value; _settings.Save(); Raise(nameof(CheckAutomatically)); }
    }

    public bool IsHighContrast => _theme.IsHighContrast;

    private string _updateStatus = "";
    public string UpdateStatus { get => _updateStatus; private set => Set(ref _updateStatus, value); }

    /// <summary>
    /// Manifest from the last completed check, null when none was found; HasUpdate, UpdateNotes and
    /// InstallUpdateCommand all read it.
    /// </summary>
    private UpdateManifest? _available;
    public bool HasUpdate => _available is not null;
    public string? UpdateNotes => _available?.ReleaseNotes;

    private bool _isCheckingUpdates;
    public bool IsCheckingUpdates
    {
        get => _isCheckingUpdates;
        private set { if (Set(ref _isCheckingUpdates, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private double _downloadProgress;
    public double DownloadProgress { get => _downloadProgress; private set => Set(ref _downloadProgress, value); }
    private bool _isDownloading;
    public bool IsDownloading
    {
        get => _isDownloading;
        private set { if (Set(ref _isDownloading, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// Raised with the check's message only when a check finds an update, whether the user started
    /// it or it ran in the background.
    /// </summary>
    public event EventHandler<string>? UpdateAvailable;

    public override bool RequiresToolAccess => false;
    public override string Title => "Settings";
    public override string Subtitle => "How PC Care looks, notifies and updates.";
    public override string Glyph => "\uE713";
    public override string Group => "Account";

    /// <summary>
    /// Refreshes values that can change while the page is away (high contrast, notification
    /// availability, subscription state) and completes synchronously.
    /// </summary>
    public override Task OnNavigatedToAsync()
    {
        Raise(nameof(IsHighContrast));
        RaiseReminders();
        RaiseAlerts();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks only when the option is on, and only after a day since the last check (or never).
    /// </summary>
    public async Task CheckInBackgroundIfDueAsync()
    {
        // Example: a last check 20 hours ago skips, 25 hours ago checks; a null LastUpdateCheck
        // checks whenever the option is on.
        var last = _settings.Current.LastUpdateCheck;
        if (!_settings.Current.CheckForUpdatesAutomatically ||
            (last is not null && DateTimeOffset.Now - last.Value < TimeSpan.FromHours(24)))
            return;
        await CheckUpdatesAsync(userInitiated: false);
    }

    private async Task CheckUpdatesAsync(bool userInitiated)
    {
        // The busy flag disables the check command. finally clears it even if CheckAsync throws,
        // and in that case the last-check time isn't saved and the exception propagates.
        IsCheckingUpdates = true;
        if (userInitiated) UpdateStatus = "Checking for updates…";
        try
        {
            var result = await _updates.CheckAsync();
            // The time is saved after every completed check, whatever its result, so a background
            // check won't repeat within 24 hours.
            _settings.Current.LastUpdateCheck = DateTimeOffset.Now;
            _settings.Save();
            _available = result.Manifest;
            UpdateStatus = result.Message;
            Raise(nameof(HasUpdate), nameof(UpdateNotes));
            if (result.Status == UpdateCheckStatus.UpdateAvailable) UpdateAvailable?.Invoke(this, result.Message);
            // Only a user-started check is announced; background checks still update UpdateStatus
            // and the available manifest.
            if (userInitiated) _status.Announce(result.Message);
        }
        finally { IsCheckingUpdates = false; }
    }

    private async Task InstallUpdateAsync()
    {
        // Captured once, so the confirmation, download and installer all use the same manifest
        // even if a later check replaces _available.
        var manifest = _available;
        if (manifest is null) return;
        if (!_dialogs.Confirm("Install update?",
            $"PC Care will download version {manifest.Version} from {_product.PublisherName}, check that it's genuine, and then start the installer. PC Care will close while the installer runs. Continue?"))
        {
            return;
        }
        IsDownloading = true;
        UpdateStatus = "Downloading the update…";
        _status.Announce(UpdateStatus);
        try
        {
            // Reports arrive as fractions, so 0.42 becomes 42 for the progress bar; Progress<T>
            // posts each callback to the synchronization context it was created on.
            var progress = new Progress<double>(p => DownloadProgress = p * 100);
            var path = await _updates.DownloadAndVerifyAsync(manifest, progress);
            UpdateStatus = "Update verified. Starting the installer…";
            // Shutdown follows the installer launch, so the app closes while the installer runs;
            // if the launch throws, the catch below keeps the app open.
            _updates.LaunchInstaller(path);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is UpdateVerificationException or HttpRequestException or TaskCanceledException or IOException or System.ComponentModel.Win32Exception)
        {
            _log.Error("Update failed", ex);
            UpdateStatus = ex is UpdateVerificationException ? ex.Message : $"The update couldn't be downloaded: {ex.Message}";
            _status.Announce(UpdateStatus);
        }
        finally { IsDownloading = false; }
    }
}
