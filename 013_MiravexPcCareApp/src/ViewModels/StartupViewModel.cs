using System.Collections.ObjectModel;
using System.Security;
using System.Windows.Input;
using System.Windows.Threading;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Reminders.Startup;
using Miravex.PcCare.Startup;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// Startup apps: what Windows starts when someone signs in, with a switch where Windows offers one,
/// the way to Windows' own settings where it doesn't, and a polite "close now" for apps already open.
/// PC Care's own entry is switched through its own setting rather than Windows' list.
/// </summary>
public sealed class StartupViewModel : PageViewModel
{
    private readonly IStartupInventoryService _inventory;
    private readonly IStartupControl _control;
    private readonly IRunningApps _running;
    private readonly StartupPreference _startup;
    private readonly IShellService _shell;
    private readonly IDialogService _dialogs;
    private readonly StatusAnnouncer _status;
    private readonly AppLifetime _lifetime;
    private readonly IAppLog _log;
    private readonly DispatcherTimer _poll;
    private bool _isLoading;
    private bool _showBuiltInTasks;
    private string? _message;
    private bool _messageIsError;
    private IReadOnlyList<string> _problems = Array.Empty<string>();
    private string? _hiddenBuiltInTasksText;
    private string _collectedText = "";
    private bool _polling;

    public StartupViewModel(
        IStartupInventoryService inventory,
        IStartupControl control,
        IRunningApps running,
        StartupPreference startup,
        IShellService shell,
        IDialogService dialogs,
        StatusAnnouncer status,
        AppLifetime lifetime,
        IAppLog log)
    {
        _inventory = inventory;
        _control = control;
        _running = running;
        _startup = startup;
        _shell = shell;
        _dialogs = dialogs;
        _status = status;
        _lifetime = lifetime;
        _log = log;

        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsLoading);
        OpenWindowsSettingsCommand = new RelayCommand(OpenWindowsSettings);

        // Whether each app is open changes without anyone telling the page, so it is re-read while the
        // page is shown.
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _poll.Tick += async (_, _) => await UpdateRunningAsync();
    }

    public override string Title => "Startup apps";
    public override string Subtitle => "Apps that start when you sign in to Windows.";
    public override string Glyph => "\uE7E8";
    public override string Group => "My computer";
    public override ICommand RefreshCommand { get; }

    public ICommand OpenWindowsSettingsCommand { get; }

    public ObservableCollection<StartupAppRow> Rows { get; } = new();

    public bool HasNoRows => !IsLoading && Rows.Count == 0 && _message is null;

    /// <summary>Windows' own sign-in tasks are left out unless asked for; changing this reads the list again.</summary>
    public bool ShowBuiltInTasks
    {
        get => _showBuiltInTasks;
        set
        {
            if (Set(ref _showBuiltInTasks, value))
            {
                _ = LoadAsync();
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (Set(ref _isLoading, value))
            {
                Raise(nameof(HasNoRows));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string? Message { get => _message; private set { if (Set(ref _message, value)) Raise(nameof(HasNoRows)); } }
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }

    /// <summary>What couldn't be read while listing, in Windows' words.</summary>
    public IReadOnlyList<string> Problems { get => _problems; private set => Set(ref _problems, value); }

    /// <summary>How many of Windows' own tasks are left out, or null when none are.</summary>
    public string? HiddenBuiltInTasksText { get => _hiddenBuiltInTasksText; private set => Set(ref _hiddenBuiltInTasksText, value); }

    public string CollectedText { get => _collectedText; private set => Set(ref _collectedText, value); }

    public override async Task OnNavigatedToAsync()
    {
        await LoadAsync();
        _poll.Start();
    }

    public override void OnNavigatedFrom() => _poll.Stop();

    private async Task LoadAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        Message = null;
        try
        {
            var inventory = await _inventory.CollectAsync(ShowBuiltInTasks, CancellationToken.None);

            // Rows are matched by the entry's stable id, so a refresh updates a row in place rather
            // than rebuilding it under the person's focus.
            var byId = Rows.ToDictionary(r => r.Entry.Id);
            var ordered = new List<StartupAppRow>();
            foreach (var entry in inventory.Entries)
            {
                if (byId.TryGetValue(entry.Id, out var row))
                {
                    row.Entry = entry;
                }
                else
                {
                    row = new StartupAppRow(this, entry);
                }

                ordered.Add(row);
            }

            Rows.Clear();
            foreach (var row in ordered) Rows.Add(row);

            Problems = inventory.Problems;
            HiddenBuiltInTasksText = !ShowBuiltInTasks && inventory.HiddenBuiltInTasks > 0
                ? $"{Format.Count(inventory.HiddenBuiltInTasks, "of Windows' own sign-in task", "of Windows' own sign-in tasks")} not shown."
                : null;
            CollectedText = "Read " + Format.Relative(inventory.CollectedAt, DateTimeOffset.Now) + ".";
            _status.Announce(Format.Count(Rows.Count, "app") + " start with Windows.");
        }
        catch (ToolsLockedException)
        {
            // The tool gate refuses before anything is read, so nothing on screen is stale data.
            _poll.Stop();
            Report("Startup apps needs an active trial or subscription.", error: true);
        }
        finally
        {
            IsLoading = false;
        }

        await UpdateRunningAsync();
    }

    /// <summary>Re-reads which of the listed apps are open now.</summary>
    private async Task UpdateRunningAsync()
    {
        // A tick that lands while the last read is still running is dropped.
        if (_polling) return;
        _polling = true;
        try
        {
            var targets = Rows.Where(r => r.Entry.TargetPath is not null).Select(r => (Row: r, Path: r.Entry.TargetPath!)).ToList();
            // Process lookups read every process's path, so they run off the UI thread; the rows are
            // updated back on it.
            var found = await Task.Run(() => targets.Select(t => (t.Row, Info: _running.Find(t.Path))).ToList());
            foreach (var (row, info) in found)
            {
                row.Running = info;
            }
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>Switches one row. Called by the row's switch; a second change while one runs is ignored.</summary>
    internal async Task ChangeAsync(StartupAppRow row, bool on)
    {
        if (row.IsChanging) return;
        row.IsChanging = true;
        try
        {
            if (row.Entry.Control == StartupControlKind.Miravex)
            {
                // PC Care's own entry belongs to its "start with Windows" setting, so the same setting
                // changes here as in Settings.
                var state = _startup.Set(on);
                row.Entry = row.Entry with { Enabled = state == StartupState.On };
                Report(state switch
                {
                    StartupState.On => "PC Care will start quietly when you sign in.",
                    StartupState.OffInWindows => "PC Care's startup entry is turned off in Windows' startup settings. Turn it on there.",
                    _ => "PC Care won't start when you sign in.",
                }, error: state == StartupState.OffInWindows);
                return;
            }

            var entry = row.Entry;
            var result = await Task.Run(() => _control.SetEnabled(entry, on));
            // The row takes what Windows now holds, which can differ from what was asked.
            row.Entry = entry with { Enabled = result.EnabledNow };
            Report(result.Message, error: !result.Succeeded);
        }
        catch (ToolsLockedException)
        {
            Report("Startup apps needs an active trial or subscription. Nothing was changed.", error: true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            _log.Warn("Startup setting couldn't be changed: " + ex.Message);
            Report("Windows didn't let PC Care change this setting. Try again, or use Windows Settings > Apps > Startup.", error: true);
        }
        finally
        {
            row.IsChanging = false;
        }
    }

    /// <summary>Asks an open app to close, the same as its own Close button; nothing is forced.</summary>
    internal async Task CloseNowAsync(StartupAppRow row)
    {
        if (row.Entry.TargetPath is not { } path) return;
        if (!_dialogs.Confirm($"Close {row.Name}?",
                $"PC Care will ask {row.Name} to close its windows, just like clicking its Close button. " +
                $"If it has unsaved work, {row.Name} may ask you what to do first. Nothing is forced to close.\n\nClose {row.Name} now?"))
        {
            return;
        }

        row.IsChanging = true;
        try
        {
            var outcome = await _running.RequestCloseAsync(path, TimeSpan.FromSeconds(10), CancellationToken.None);
            Report(outcome switch
            {
                CloseAppOutcome.Closed => $"{row.Name} closed.",
                CloseAppOutcome.NotRunning => $"{row.Name} isn't running.",
                CloseAppOutcome.NoWindow => $"{row.Name} has no open window to close. It may keep running in the background.",
                _ => $"{row.Name} is still running. It may be asking you something in its own window.",
            }, error: outcome is CloseAppOutcome.StillRunning or CloseAppOutcome.NoWindow);
        }
        finally
        {
            row.IsChanging = false;
        }

        await UpdateRunningAsync();
    }

    internal void OpenWindowsSettings()
    {
        if (!_shell.OpenStartupSettings())
        {
            Report("Windows Settings couldn't be opened. Open Settings, then Apps, then Startup.", error: true);
        }
    }

    internal void OpenLocation(StartupAppRow row)
    {
        if (row.Entry.TargetPath is { } path && !_shell.RevealInExplorer(path))
        {
            Report("The file's folder couldn't be opened.", error: true);
        }
    }

    /// <summary>PC Care's own row offers to exit, which is how the background copy is stopped.</summary>
    internal void ExitMiravex() => _lifetime.RequestExit();

    private void Report(string message, bool error)
    {
        Message = message;
        MessageIsError = error;
        _status.Announce(message);
    }
}
