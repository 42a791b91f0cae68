/*
 * Backs the page that edits and saves an automatic cleanup schedule. The constructor seeds an
 * editable draft from the saved schedule, or from defaults, and builds the day, time and category
 * choices. Draft setters raise change notifications and re-check commands through RaiseSummary.
 * Save confirms with the user, copies the draft into the live settings and registers a Windows
 * scheduled task built from it. Only after that succeeds does it mark the schedule enabled and
 * persist it. TurnOff removes the task before clearing the saved approval, and RefreshStatus
 * combines the run ledger and the task's reported state into TaskStatus.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.IO;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Core.Security;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Scanning;
using Miravex.PcCare.Scheduling;

namespace Miravex.PcCare.App.ViewModels;

public sealed class ScheduleViewModel : PageViewModel
{
    private readonly ISettingsStore _settings;
    private readonly IEntitlementService _entitlements;
    private readonly IScheduledTaskService _tasks;
    private readonly StatusAnnouncer _status;
    private readonly IDialogService _dialogs;
    private readonly IAppLog _log;
    private readonly ProductConfiguration _product;
    /// <summary>
    /// Only read, in RefreshStatus, for the time of the last scheduled run.
    /// </summary>
    private readonly LockedJsonFile<ScheduleRunLedger> _ledger;

    // The editable draft: nothing here changes Windows until Save is chosen.
    private ScheduleFrequency _frequency;
    /// <summary>
    /// Used for Weekly and as the first of the two days for TwiceWeekly; SecondDay matters only for
    /// TwiceWeekly.
    /// </summary>
    private Choice<DayOfWeek> _firstDay;
    private Choice<DayOfWeek> _secondDay;
    private Choice<TimeOnly> _time;
    private bool _runAtSignIn;
    private bool _onlyWhenPluggedIn;

    public ScheduleViewModel(
        ISettingsStore settings,
        IEntitlementService entitlements,
        IScheduledTaskService tasks,
        IKnownFolders folders,
        StatusAnnouncer status,
        IDialogService dialogs,
        IAppLog log,
        ProductConfiguration product,
        LockedJsonFile<ScheduleRunLedger> ledger)
    {
        _settings = settings;
        _entitlements = entitlements;
        _tasks = tasks;
        _status = status;
        _dialogs = dialogs;
        _log = log;
        _product = product;
        _ledger = ledger;

        // Lists Monday first: (i + 1) % 7 maps 0..5 to Monday..Saturday and 6 to 0, Sunday; labels
        // use the current culture's day names.
        DaysOfWeek = Enumerable.Range(0, 7)
            .Select(i => (DayOfWeek)((i + 1) % 7))
            .Select(d => new Choice<DayOfWeek>(CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(d), d))
            .ToList();

        // Builds 48 half-hour slots: i = 21 gives hour 21 / 2 = 10 and minute (21 % 2) * 30 = 30,
        // so 10:30; the last slot, i = 47, is 23:30.
        Times = Enumerable.Range(0, 48)
            .Select(i => new TimeOnly(i / 2, (i % 2) * 30))
            .Select(t =>
            {
                // The TimeOnly is placed on a fixed day only so the culture's short time pattern
                // "t" can format it, e.g. as 10:30 or 10:30 AM.
                var when = new DateTime(2000, 1, 1).Add(t.ToTimeSpan());
                return new Choice<TimeOnly>(when.ToString("t", CultureInfo.CurrentCulture), t);
            })
            .ToList();

        // Start from the saved schedule, or safe defaults.
        var current = settings.Current.Schedule;
        // A disabled schedule ignores its stored frequency and days and starts from Daily, Monday
        // and Thursday.
        _frequency = current.Enabled ? current.Frequency : ScheduleFrequency.Daily;
        // First cannot throw here because DaysOfWeek holds all seven days.
        _firstDay = DaysOfWeek.First(d => d.Value == (current.Enabled ? current.DayOfWeek : DayOfWeek.Monday));
        _secondDay = DaysOfWeek.First(d => d.Value == (current.Enabled ? current.SecondDayOfWeek : DayOfWeek.Thursday));
        // A stored time that matches no slot falls back to Times[20], which is 10:00 (20 / 2 = 10,
        // 20 % 2 = 0).
        _time = Times.FirstOrDefault(t => t.Value == current.TimeOfDay) ?? Times[20];
        // An unset RunAtSignIn defaults to true for a schedule that is off and to false for one
        // that is on.
        _runAtSignIn = current.RunAtSignIn ?? !current.Enabled;
        _onlyWhenPluggedIn = current.OnlyWhenPluggedIn;

        // Approved categories are reused only for an enabled schedule with at least one; otherwise
        // the definitions marked EnabledByDefault are preselected.
        var saved = current.Enabled && current.ApprovedCategories.Count > 0
            ? current.ApprovedCategories
            : CleanupAllowlist.Definitions.Where(d => d.EnabledByDefault).Select(d => d.Id).ToList();
        foreach (var category in CleanupAllowlist.Resolve(folders))
        {
            var option = new CategoryOption(category, saved.Contains(category.Id));
            // Ticking a category must refresh the summary and re-check SaveCommand, which needs at
            // least one selected category.
            option.PropertyChanged += (_, _) => RaiseSummary();
            Categories.Add(option);
        }

        // Save stays disabled without a subscription, with no category ticked, or with two equal
        // twice-weekly days; RaiseSummary prompts WPF to re-check this.
        SaveCommand = new RelayCommand(Save,
            () => IsSubscriber && Categories.Any(c => c.IsSelected) && DaysValid);
        // Turning off depends only on the saved schedule being enabled, not on the draft.
        TurnOffCommand = new RelayCommand(TurnOff, () => IsEnabled);
        RefreshCommand = new RelayCommand(RefreshStatus);
        SetFrequencyCommand = new RelayCommand(p =>
        {
            // The parameter must be a string naming a ScheduleFrequency member; anything else
            // leaves the frequency unchanged.
            if (p is string name && Enum.TryParse<ScheduleFrequency>(name, out var chosen))
            {
                Frequency = chosen;
            }
        });

        // Entitlement changes are raised through OnUi so the lock state and the paused wording
        // update while the page is open.
        entitlements.Changed += (_, _) =>
            OnUi(() => Raise(nameof(IsSubscriber), nameof(IsLocked), nameof(LockedText)));
    }

    public override string Title => "Schedule";
    public override string Subtitle => "Clean approved temporary files automatically.";
    public override string Glyph => "\uE787";
    public override string Group => "Clean and maintain";
    public IReadOnlyList<Choice<DayOfWeek>> DaysOfWeek { get; }
    public IReadOnlyList<Choice<TimeOnly>> Times { get; }
    public ObservableCollection<CategoryOption> Categories { get; } = new();
    public ICommand SaveCommand { get; }
    public ICommand TurnOffCommand { get; }
    public override ICommand RefreshCommand { get; }
    public ICommand SetFrequencyCommand { get; }
    public bool IsSubscriber => _entitlements.Current.IsSubscriber;
    public bool IsLocked => !IsSubscriber;
    public bool IsEnabled => _settings.Current.Schedule.Enabled;

    /// <summary>A schedule can already exist while there is no active trial or subscription.
    /// It stays saved but paused, so say that plainly instead of greying the whole page out.</summary>
    public string LockedText =>
        "Scheduled cleanup needs an active trial or subscription." +
        (IsEnabled
            ? " Your schedule is saved and paused: it won't delete anything until your trial or subscription is active again."
            : "");

    public ScheduleFrequency Frequency
    {
        get => _frequency;
        set
        {
            // Set returns true only for a real change, so the dependent radio, day and summary
            // notifications fire once per change.
            if (Set(ref _frequency, value))
            {
                Raise(nameof(IsDaily), nameof(IsTwiceWeekly), nameof(IsWeekly), nameof(IsLegacyMonthly),
                    nameof(ShowDays), nameof(DaysLabel));
                RaiseSummary();
            }
        }
    }

    public bool IsDaily
    {
        get => Frequency == ScheduleFrequency.Daily;
        // Only a true value acts, here and in the two setters below: a radio button being
        // unchecked sends false, which must not change the frequency.
        set { if (value) { Frequency = ScheduleFrequency.Daily; } }
    }

    public bool IsTwiceWeekly
    {
        get => Frequency == ScheduleFrequency.TwiceWeekly;
        set { if (value) { Frequency = ScheduleFrequency.TwiceWeekly; } }
    }

    public bool IsWeekly
    {
        get => Frequency == ScheduleFrequency.Weekly;
        set { if (value) { Frequency = ScheduleFrequency.Weekly; } }
    }

    /// <summary>
    /// Read-only: Monthly can only arrive from saved settings, and Save converts it to Weekly.
    /// </summary>
    public bool IsLegacyMonthly => Frequency == ScheduleFrequency.Monthly;

    /// <summary>
    /// Daily hides the day pickers, but the chosen days still go into the draft.
    /// </summary>
    public bool ShowDays => Frequency is ScheduleFrequency.Weekly or ScheduleFrequency.TwiceWeekly;
    public string DaysLabel => IsTwiceWeekly ? "On these two days" : "On this day";

    public Choice<DayOfWeek> FirstDay
    {
        get => _firstDay;
        set { if (Set(ref _firstDay, value)) { RaiseSummary(); } }
    }

    public Choice<DayOfWeek> SecondDay
    {
        get => _secondDay;
        set { if (Set(ref _secondDay, value)) { RaiseSummary(); } }
    }

    /// <summary>Twice weekly on the same day of the week is not a valid schedule.</summary>
    public bool DaysValid => !IsTwiceWeekly || FirstDay.Value != SecondDay.Value;
    public string? DaysError => DaysValid ? null : "Choose two different days.";

    public bool RunAtSignIn
    {
        get => _runAtSignIn;
        // ShowTime is the inverse of this flag, so the time picker hides while running at sign-in.
        set { if (Set(ref _runAtSignIn, value)) { Raise(nameof(ShowTime)); RaiseSummary(); } }
    }

    public bool ShowTime => !RunAtSignIn;
    public Choice<TimeOnly> Time { get => _time; set { if (Set(ref _time, value)) { RaiseSummary(); } } }

    public bool OnlyWhenPluggedIn
    {
        get => _onlyWhenPluggedIn;
        set => Set(ref _onlyWhenPluggedIn, value);
    }

    public string Summary => IsLegacyMonthly && !IsEnabled
        ? "" // The legacy Monthly option is only described for a schedule that is already on.
        : ScheduleOccurrence.Summary(Draft());

    public string SelectedCategoriesText
    {
        get
        {
            var names = Categories.Where(c => c.IsSelected).Select(c => c.DisplayName).ToList();
            // With nothing ticked the text asks for a choice; with two ticked names A and B it
            // reads "Cleans: A, B.".
            return names.Count == 0 ? "No categories chosen yet." : "Cleans: " + string.Join(", ", names) + ".";
        }
    }

    private void RaiseSummary()
    {
        // Every draft edit funnels through here; InvalidateRequerySuggested makes WPF re-run the
        // CanExecute checks, including SaveCommand's.
        Raise(nameof(Summary), nameof(SelectedCategoriesText), nameof(DaysValid), nameof(DaysError));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Enabled is forced true so ScheduleOccurrence describes the draft as an active schedule;
    /// DayOfMonth is copied from the saved schedule because nothing on this page edits it.
    /// </summary>
    private ScheduleSettings Draft() => new()
    {
        Enabled = true,
        Frequency = Frequency,
        DayOfWeek = FirstDay.Value,
        SecondDayOfWeek = SecondDay.Value,
        DayOfMonth = _settings.Current.Schedule.DayOfMonth,
        TimeOfDay = Time.Value,
        RunAtSignIn = RunAtSignIn,
        OnlyWhenPluggedIn = OnlyWhenPluggedIn
    };

    public string TaskStatus
    {
        get => _taskStatus;
        private set => Set(ref _taskStatus, value);
    }

    public string Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    public bool MessageIsError
    {
        get => _messageIsError;
        private set => Set(ref _messageIsError, value);
    }

    private string _taskStatus = "";
    private string? _message;
    private bool _messageIsError;

    /// <summary>
    /// Describes the saved schedule rather than the draft, so it changes only when Save or TurnOff
    /// raises it.
    /// </summary>
    public string CurrentScheduleText => IsEnabled
        ? "Your schedule: " + ScheduleOccurrence.Summary(_settings.Current.Schedule)
        : "No schedule is set. Nothing is cleaned automatically.";

    public override Task OnNavigatedToAsync()
    {
        // These getters read live settings and entitlements without raising change events
        // themselves, so they are re-raised on each visit.
        Raise(nameof(IsSubscriber), nameof(IsLocked), nameof(LockedText), nameof(IsEnabled), nameof(CurrentScheduleText));
        RefreshStatus();
        return Task.CompletedTask;
    }

    private void Save()
    {
        // Monthly is treated as weekly going forward; the option is no longer offered.
        if (Frequency == ScheduleFrequency.Monthly)
        {
            Frequency = ScheduleFrequency.Weekly;
        }

        // The draft is taken after the Monthly switch, so both the task and the settings get
        // Weekly.
        var draft = Draft();
        var chosen = Categories.Where(c => c.IsSelected).ToList();
        // The confirmation lists the schedule, the chosen categories and the clamped minimum file
        // age, so the user approves exactly what will run unattended.
        var plan = ScheduleOccurrence.Summary(draft) +
                   "\n\nPC Care will delete eligible files in these categories without asking each time:\n" +
                   string.Join("\n", chosen.Select(c => "  • " + c.DisplayName)) +
                   $"\n\nFiles changed in the last {_settings.Current.ClampedFileAgeDays} days, files in use, " +
                   "cookies, browsing history and your personal files are never included. " +
                   "Each cleanup is recorded in History. You can turn the schedule off at any time.\n\nSave this schedule?";
        if (!_dialogs.Confirm("Save schedule?", plan))
        {
            return;
        }

        // The draft is copied into the live settings object before the task is built, because
        // TaskXmlBuilder reads from it; Enabled and the approval are set only after registration
        // succeeds.
        var settings = _settings.Current.Schedule;
        var ids = chosen.Select(c => c.Id).ToList();
        settings.Frequency = draft.Frequency;
        settings.DayOfWeek = draft.DayOfWeek;
        settings.SecondDayOfWeek = draft.SecondDayOfWeek;
        settings.TimeOfDay = draft.TimeOfDay;
        settings.RunAtSignIn = draft.RunAtSignIn;
        settings.OnlyWhenPluggedIn = draft.OnlyWhenPluggedIn;
        settings.Categories = ids;
        settings.MinimumFileAgeDays = _settings.Current.ClampedFileAgeDays;

        // Only the exception types in the filter are caught; any other failure propagates out of
        // the command.
        try
        {
            // A missing process path throws InvalidOperationException, which the filter turns into
            // the same user message.
            var programPath = Environment.ProcessPath ?? throw new InvalidOperationException("Couldn't find PC Care's program file.");
            var xml = TaskXmlBuilder.Build(settings, programPath, ProcessElevation.CurrentUserSid(), DateTime.Now,
                _product.ProductName);
            _tasks.Register(xml);
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            _log.Error("Couldn't register scheduled task", exception);
            ShowMessage("Windows didn't accept the schedule, so nothing was scheduled. (" + exception.Message + ")", error: true);
            return;
        }

        // Enabled and the approval are recorded and persisted only once Windows has accepted the
        // task.
        settings.Enabled = true;
        settings.ApprovedAt = DateTimeOffset.Now;
        settings.ApprovedCategories = ids;
        _settings.Save();
        Raise(nameof(IsEnabled), nameof(LockedText), nameof(CurrentScheduleText));
        ShowMessage("Schedule saved. " + ScheduleOccurrence.Summary(settings), error: false);
        // RefreshStatus then reads the new task's state and next run time.
        RefreshStatus();
    }

    private void TurnOff()
    {
        if (!_dialogs.Confirm("Turn off scheduled cleanup?",
            "PC Care will remove its scheduled task from Windows, so nothing is cleaned automatically. You can turn it back on at any time."))
        {
            return;
        }

        // The task is removed first; if Windows refuses, the saved schedule stays enabled and
        // unchanged.
        try
        {
            _tasks.Unregister();
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or InvalidOperationException)
        {
            _log.Error("Couldn't remove scheduled task", exception);
            ShowMessage("Windows didn't let PC Care remove the task. (" + exception.Message + ")", error: true);
            return;
        }

        var settings = _settings.Current.Schedule;
        settings.Enabled = false;
        settings.ApprovedAt = null;
        // With the approvals cleared, a later visit falls back to the default categories, since
        // the constructor reuses approvals only for an enabled schedule.
        settings.ApprovedCategories = new();
        _settings.Save();
        // Summary is raised because its legacy Monthly case depends on IsEnabled.
        Raise(nameof(IsEnabled), nameof(LockedText), nameof(CurrentScheduleText), nameof(Summary));
        ShowMessage("Scheduled cleanup is off. Nothing will be cleaned automatically.", error: false);
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        var lines = new List<string>();
        try
        {
            // The ledger is read first, so its last-run line survives even if the task query below
            // fails.
            if (_ledger.Read().LastRunAt is { } lastRun)
            {
                lines.Add("Last scheduled cleanup: " + Format.DateTime(lastRun) + ". The result is in History.");
            }

            var task = _tasks.GetStatus();
            if (!task.Exists)
            {
                // An enabled setting without a task means the two are out of step; a disabled one
                // simply has nothing set.
                lines.Add(IsEnabled
                    ? "PC Care's scheduled task is missing from Windows. Choose Save schedule to recreate it."
                    : "No schedule is set.");
            }
            else if (task.State == ScheduledTaskState.Disabled)
            {
                lines.Add("The task is turned off in Windows Task Scheduler, so it won't run.");
            }
            else if (_settings.Current.Schedule.RunAtSignIn != true && task.NextRunTime is { } next)
            {
                // A next-run line is added only when RunAtSignIn is false or unset, so a sign-in
                // schedule never shows one.
                lines.Add("Next run: " + Format.DateTime(next) + ".");
            }
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or InvalidOperationException or IOException or TimeoutException)
        {
            // Example: the ledger read succeeds and GetStatus throws a TimeoutException, so
            // TaskStatus shows the last-run sentence followed by this one.
            lines.Add("Windows didn't report the schedule's status just now.");
            _log.Warn("Task status unavailable: " + exception.Message);
        }

        // With no lines, for example no ledger entry and an enabled task with no next run time,
        // TaskStatus becomes empty.
        TaskStatus = string.Join(" ", lines);
    }

    private void ShowMessage(string message, bool error)
    {
        // Sets the banner text and its error flag, and also passes the message to StatusAnnouncer.
        Message = message;
        MessageIsError = error;
        _status.Announce(message);
    }
}
