using System;
using System.Windows.Input;
using System.Windows.Media;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Startup;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>One app that starts with Windows. The switch is the main control; the others are
/// secondary and appear only when the app can be changed, moved or opened.</summary>
public sealed partial class StartupAppRow : ObservableObject
{
    private readonly StartupViewModel _owner;
    private StartupEntry _entry;
    // The switch is never disabled while something happens, because on a screen reader a disabled
    // control stops taking focus and its result is lost. A re-entrant change is ignored instead.
    private bool _isChanging;
    /// <summary>
    /// Zero processes and zero windows until the owner reports otherwise, so a new row shows "Not
    /// running now".
    /// </summary>
    private RunningAppInfo _running = new(0, 0);

    public StartupAppRow(StartupViewModel owner, StartupEntry entry)
    {
        _owner = owner;
        _entry = entry;
        Icon = FileIcons.For(entry.TargetPath);
        OpenWindowsSettingsCommand = new RelayCommand(owner.OpenWindowsSettings);
        // Blocked while a change is in progress so closing the app and switching it cannot
        // overlap.
        CloseNowCommand = new AsyncRelayCommand(() => owner.CloseNowAsync(this), () => CanCloseNow && !_isChanging);
        ExitMiravexCommand = new RelayCommand(owner.ExitMiravex);
        // TargetExists is nullable; an unknown result counts as missing, so the location is only
        // offered for a file known to exist.
        OpenLocationCommand = new RelayCommand(() => owner.OpenLocation(this), () => Entry is not null && Entry.TargetExists == true && Entry.TargetPath is not null);
    }

    public StartupEntry Entry
    {
        get => _entry;
        set
        {
            // Replacing the entry after a change is what moves the switch; every property derived
            // from it is raised together so the text, accessible name and switch never disagree.
            if (Set(ref _entry, value))
            {
                // CanCloseNow is not raised here, so a new entry that changes Control or
                // TargetPath leaves that command stale until Running changes.
                Raise(nameof(IsOn), nameof(StateText), nameof(AccessibleName), nameof(CanToggle), nameof(ShowStateOnly));
            }
        }
    }

    // Only what the PC itself provides, so the screen never downloads anything to show an icon.
    public ImageSource? Icon { get; }
    public bool HasIcon => Icon is not null;

    public string Name => Entry.DisplayName;

    // This is not a verified publisher. It comes from the file and a registry value, both of
    // which the app itself can write. The screen also says it is not verified.
    public string? Publisher => Entry.CompanyFromFileDetails;
    public string PublisherLine => Publisher is null
        ? "Publisher not shown in the file"
        : $"From the file's details: {Publisher} (not verified)";
    public string StateText => $"Starts with Windows: {Entry.StateDisplay}";

    // One phrase each for the two columns that compare across rows; the full reason is in the
    // expanded details, so the table does not repeat a whole sentence down the screen.
    public string SourceShort => Entry.Source switch
    {
        StartupSourceKind.RegistryRun or StartupSourceKind.RegistryRunOnce => "Registry",
        StartupSourceKind.StartupFolder => "Startup folder",
        StartupSourceKind.ScheduledTask => "Sign-in task",
        StartupSourceKind.PackagedApp => "Store app",
        _ => "",
    };
    public string PublisherShort => Publisher ?? "Publisher unknown";
    /// <summary>
    /// Any process counts here, windowed or not, unlike CanCloseNow.
    /// </summary>
    public bool IsRunningNow => Running.Processes > 0;
    public bool CanSwitchNow => CanToggle;
    public bool ShowExit => IsMiravex;
    /// <summary>
    /// Rows that can be neither switched nor sent to Windows settings show only their state.
    /// </summary>
    public bool ShowStateOnly => !CanToggle && !ShowWindowsSettings;
    public string AccessibleName => $"{Name}. {StateText}.";
    public string? Note => Entry.ControlNote;
    public bool ShowWindowsSettings => Entry.Control == StartupControlKind.WindowsSettings;
    public bool IsMiravex => Entry.Control == StartupControlKind.Miravex;

    public bool IsOn
    {
        get => Entry.Enabled == true;
        set
        {
            if (value != IsOn && !_isChanging)
            {
                // Fire-and-forget: the setter returns before the change finishes, so the box keeps
                // showing the old state until Entry is replaced with the result.
                _owner.ChangeAsync(this, value);
            }

            // Put the control back exactly where it is now. Raising the property directly sets a
            // checked box that is already checked and unchecks it, and the box then shows the
            // opposite of the state.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                Raise(nameof(IsOn));
            });
        }
    }

    public bool IsChanging
    {
        get => _isChanging;
        set
        {
            // Commands re-check CanExecute only when WPF asks, so requerying here lets Close now
            // turn off and back on around a change.
            if (Set(ref _isChanging, value))
            {
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>Whether the app behind this entry is open right now.</summary>
    public RunningAppInfo Running
    {
        get => _running;
        set
        {
            if (Set(ref _running, value))
            {
                Raise(nameof(CanCloseNow), nameof(RunningText), nameof(IsRunningNow));
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Only apps with a window can be closed here, so background-only processes never offer Close
    /// now, and only entries this app or Windows settings controls qualify.
    /// </summary>
    public bool CanCloseNow => Running is { WithWindows: > 0 }
        && Entry.Control is StartupControlKind.Toggle or StartupControlKind.WindowsSettings
        && Entry.TargetPath is not null
        // Closing Explorer takes the whole taskbar with it; that is what Sign out is for.
        && !Entry.TargetPath.EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Zero processes is "not running"; processes without any window count as background.
    /// </summary>
    public string RunningText => Running.Processes == 0 ? "Not running now" : Running.WithWindows > 0 ? "Running now" : "Running in the background";

    public ICommand OpenWindowsSettingsCommand { get; }
    public AsyncRelayCommand CloseNowCommand { get; }
    public ICommand ExitMiravexCommand { get; }
    public ICommand OpenLocationCommand { get; }
}
