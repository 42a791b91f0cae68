using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Controls;
using Miravex.PcCare.Core.Entitlements;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// A slider that talks to the hardware: dragging it drives brightness / volume, and the slider
/// itself is kept in step with what the hardware actually reports. The debounce exists because
/// dragging a slider fires a change for every pixel, and each change is a real call.
/// </summary>
public sealed class LevelCard : ObservableObject
{
    private readonly Func<int, ControlChangeResult> _setLevel;
    private readonly Func<bool, ControlChangeResult>? _setMute;
    private readonly Action<string> _report;
    private readonly DispatcherTimer _debounce;
    private int _level;
    private int _pending;
    private LevelStatus _status = new(ControlAvailability.Unknown, null, null, "");
    private DateTime _userChangedAt = DateTime.MinValue;

    public LevelCard(string name, string glyph, string settingsPage, MyPcControlsViewModel owner,
        Func<int, ControlChangeResult> setLevel, Func<bool, ControlChangeResult>? setMute, Action<string> report)
    {
        Name = name;
        Glyph = glyph;
        _setLevel = setLevel;
        _setMute = setMute;
        _report = report;
        OpenSettingsCommand = new RelayCommand(() => owner.OpenSettings(settingsPage, name));
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // The timer is one-shot in effect: it stops itself and applies only the last value set, so
        // a drag that ends at 70 sends one call with 70, not one per step.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Apply(_pending); };
    }

    public string Name { get; }
    public string Glyph { get; }
    public bool HasMute => _setMute is not null;
    public ICommand OpenSettingsCommand { get; }

    public LevelStatus Status
    {
        get => _status;
        set
        {
            // Nothing is raised when the status is unchanged and the slider already shows its level,
            // so an identical poll result still snaps back a slider the device didn't follow.
            if (!Set(ref _status, value) && (value.Level ?? _level) == _level) return;
            // Don't yank the slider out from under the user mid-drag; follow it once they stop.
            if (DateTime.UtcNow - _userChangedAt > TimeSpan.FromSeconds(2) && value.Level is { } l && l != _level)
            {
                _level = l;
                Raise(nameof(Level));
            }
            Raise(nameof(IsMuted), nameof(CanChange), nameof(StatusText), nameof(Explanation), nameof(HasExplanation));
        }
    }

    public bool CanChange => Status.CanChange;

    public string StatusText => Status.Level is { } l
        ? (Status.IsMuted == true ? $"Muted ({l}%)" : $"{l}%")
        : "Unavailable";

    public string Explanation => PcControls.Explain(Status.Availability, Status.Detail);
    public bool HasExplanation => Status.Availability != ControlAvailability.Available && Explanation.Length > 0;

    /// <summary>The slider. Changes land in the device a beat after the hand stops moving.</summary>
    public int Level
    {
        get => _level;
        set
        {
            // The slider still moves when the control can't change, but nothing is sent and the
            // user time is not stamped, so the next status read snaps it back.
            if (!Set(ref _level, value) || !CanChange) return;
            _userChangedAt = DateTime.UtcNow;
            _pending = value;
            // Restarting on every move means the call waits until 200 ms after the last move, not
            // the first.
            _debounce.Stop();
            _debounce.Start();
        }
    }

    public bool IsMuted
    {
        get => Status.IsMuted == true;
        set
        {
            // The mute call is made only for a real change on a card that has a mute setter;
            // brightness passes none, so this whole branch never runs for it.
            if (_setMute is not null && value != IsMuted && CanChange)
            {
                var result = _setMute(value);
                if (!result.Succeeded) _report(result.Message);
                RefreshNow?.Invoke();
            }
            // Re-raise after the click so the toggle shows the reported state again.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => Raise(nameof(IsMuted))));
        }
    }

    /// <summary>Asks the owner for a fresh read once the user has let go of the slider or toggles.</summary>
    public Action? RefreshNow { get; set; }

    private void Apply(int level)
    {
        var result = _setLevel(level);
        if (!result.Succeeded)
        {
            _report(result.Message);
            // Clearing the user time makes the two-second hold lapse at once, so the next status
            // read puts the slider back at the real level.
            _userChangedAt = DateTime.MinValue;   // let the slider follow reality again
        }
        RefreshNow?.Invoke();
    }
}

/// <summary>
/// My PC controls: the radios, volume and brightness you can change from here, and the
/// camera, whose settings pages it opens. It re-reads everything when it's opened and while
/// it stays open, so a change made in Windows Settings shows up here.
/// </summary>
public sealed class MyPcControlsViewModel : PageViewModel
{
    public const string CameraInfo =
        "Camera privacy settings choose which apps may use the camera; the camera itself stays on. " +
        "Turning a camera off in Camera settings stops the device for every app until it's turned back on " +
        "(this may need an administrator). PC Care never turns your camera on to check it.";

    public const string PageInfo =
        "PC Care changes these settings only where Windows allows apps to, and shows the state " +
        "Windows reports. Where Windows has to make the change itself, the settings button opens " +
        "the right page. PC Care never changes settings your organization manages, and can't turn on " +
        "something a hardware switch has turned off. No administrator rights are needed.";

    private readonly PcControls _controls;
    private readonly IShellService _shell;
    private readonly IDialogService _dialogs;
    private readonly StatusAnnouncer _status;
    private readonly DispatcherTimer _poll;
    private string? _message;
    private bool _messageIsError;
    private string _cameraText = "Checking…";
    private string _cameraAccessText = "";
    private bool _refreshing;

    public MyPcControlsViewModel(PcControls controls, IShellService shell, IDialogService dialogs, StatusAnnouncer status)
    {
        _controls = controls;
        _shell = shell;
        _dialogs = dialogs;
        _status = status;

        WiFi = new RadioCard(this, RadioType.WiFi, "Wi-Fi", "\uE701", "ms-settings:network-wifi");
        Bluetooth = new RadioCard(this, RadioType.Bluetooth, "Bluetooth", "\uE702", "ms-settings:bluetooth");
        Volume = new LevelCard("Volume", "\uE767", "ms-settings:sound", this,
            controls.SetVolume, controls.SetMute, Report);
        Brightness = new LevelCard("Brightness", "\uE706", "ms-settings:display", this,
            controls.SetBrightness, null, Report);

        // A change made through a slider is read back right away instead of waiting for the next poll.
        Volume.RefreshNow = () => _ = RefreshAsync();
        Brightness.RefreshNow = () => _ = RefreshAsync();

        OpenCameraPrivacyCommand = new RelayCommand(() => OpenSettings("ms-settings:privacy-webcam", "Camera privacy"));
        OpenCameraSettingsCommand = new RelayCommand(() => OpenSettings("ms-settings:camera", "Cameras"));
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        DismissMessageCommand = new RelayCommand(() => Message = null);

        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The timer keeps ticking while a refresh awaits; the refreshing flag makes overlapping
        // ticks return instead of reading twice.
        _poll.Tick += async (_, _) => await RefreshAsync();
    }

    public override string Title => "PC Controls";
    public override string Subtitle => "Wi-Fi, Bluetooth, sound, brightness and camera.";
    public override string Glyph => "\uE9E9";
    public override string Group => "My computer";

    public RadioCard WiFi { get; }
    public RadioCard Bluetooth { get; }
    public LevelCard Volume { get; }
    public LevelCard Brightness { get; }

    public string CameraText { get => _cameraText; private set => Set(ref _cameraText, value); }
    public string CameraAccessText { get => _cameraAccessText; private set => Set(ref _cameraAccessText, value); }
    public ICommand OpenCameraPrivacyCommand { get; }
    public ICommand OpenCameraSettingsCommand { get; }
    public override ICommand RefreshCommand { get; }

    public string? Message { get => _message; private set => Set(ref _message, value); }
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }
    public ICommand DismissMessageCommand { get; }

    public override async Task OnNavigatedToAsync()
    {
        await RefreshAsync();
        _poll.Start();
    }

    public override void OnNavigatedFrom() => _poll.Stop();

    /// <summary>
    /// Reads every control. The volume and brightness reads run off the UI thread.
    /// </summary>
    private async Task RefreshAsync()
    {
        // Guards against slider read-backs, the poll and the refresh command running at once; a
        // call that lands here is dropped, not queued.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // A radio being switched is not read, so the poll can't show the old state in the
            // middle of the change.
            if (!WiFi.IsChanging)
            {
                WiFi.Status = await _controls.RadioAsync(RadioType.WiFi);
                // When Wi-Fi is on, say what it's connected to.
                WiFi.Extra = WiFi.Status.IsOn == true ? _controls.WifiConnectionText() : "";
            }

            if (!Bluetooth.IsChanging)
                Bluetooth.Status = await _controls.RadioAsync(RadioType.Bluetooth);

            // Run on the thread pool and awaited, so the status is still assigned on the UI
            // thread.
            Volume.Status = await Task.Run(_controls.Volume);
            Brightness.Status = await Task.Run(_controls.Brightness);

            var cameras = await _controls.CameraAsync();
            // With no camera listed the text explains why from availability; with more than one
            // each name is joined, for example "2 cameras: A, B (turned off)".
            CameraText = cameras.Cameras.Count switch
            {
                0 => PcControls.Explain(cameras.Availability, cameras.Detail),
                1 => cameras.Cameras[0].Name + (cameras.Cameras[0].IsEnabled ? "" : " (turned off in Windows)"),
                _ => $"{cameras.Cameras.Count} cameras: " +
                     string.Join(", ", cameras.Cameras.Select(c => c.Name + (c.IsEnabled ? "" : " (turned off)")))
            };
            // Organization management is checked first and hides the app permission; a null
            // permission means it couldn't be read.
            CameraAccessText = cameras.ManagedByOrganization
                ? "Which apps can use the camera is managed by your organization."
                : cameras.AppsMayUseCamera is { } may
                    ? $"Apps can use the camera: {(may ? "On" : "Off")} (Windows privacy settings)."
                    : "Apps can use the camera: set in Windows privacy settings.";
        }
        catch (ToolsLockedException) { _poll.Stop(); }
        finally { _refreshing = false; }
    }

    internal async Task ChangeRadioAsync(RadioCard card, bool on)
    {
        // Only turning Wi-Fi off asks first; turning it on, or Bluetooth either way, goes ahead
        // without asking.
        if (card.Type == RadioType.WiFi && !on && !_dialogs.Confirm(
                "Turn off Wi-Fi?",
                "Turning off Wi-Fi disconnects this PC from the internet, unless it's also connected by cable. " +
                "Downloads, calls and online work stop until Wi-Fi is on again.\n\nTurn off Wi-Fi?"))
            return;

        // Set before the call so refreshes skip this card until the change is done and read back.
        card.IsChanging = true;
        try
        {
            var result = await _controls.SetRadioAsync(card.Type, on);
            Report(result.Succeeded ? $"{card.Name} is {(on ? "on" : "off")}." : result.Message, error: !result.Succeeded);
        }
        catch (ToolsLockedException)
        {
            Report("PC Controls needs an active trial or subscription. Nothing was changed.");
        }
        finally
        {
            // Cleared before the read-back so the card takes the state Windows now reports,
            // whether the change worked or failed.
            card.IsChanging = false;
            card.Status = await _controls.RadioAsync(card.Type);
        }
    }

    internal void OpenSettings(string page, string name)
    {
        var opened = _shell.OpenSettingsPage(page);
        Report(opened
            ? $"Opened Windows Settings for {name}. Changes you make there show here when you come back."
            : $"Windows Settings couldn't be opened. Open Settings and look for {name}.",
            error: !opened);
    }

    /// <summary>
    /// The one-argument form always reports as an error; the cards use it only for failures.
    /// </summary>
    private void Report(string message) => Report(message, error: true);

    private void Report(string message, bool error)
    {
        if (error) { Message = message; MessageIsError = true; }
        else if (MessageIsError) Message = null;
        _status.Announce(message);
    }
}
