using Miravex.PcCare.Core.Entitlements;

namespace Miravex.PcCare.Controls;

/// <summary>
/// Whether a control can act on this device: act only on Available, and say the rest in plain words.
/// </summary>
public enum ControlAvailability
{
    /// <summary>PC Care can change it.</summary>
    Available,
    /// <summary>The facility isn't on this PC.</summary>
    NotSupported,
    /// <summary>The organization's policy won't let it be changed.</summary>
    ManagedByOrganization,
    /// <summary>A hardware switch, airplane mode or the device settings are turning it off.</summary>
    BlockedBySwitch,
    /// <summary>Windows' privacy settings say apps may not use it.</summary>
    DeniedByPrivacySettings,
    /// <summary>Windows didn't answer.</summary>
    Unavailable,
    /// <summary>Not read yet.</summary>
    Unknown,
}

/// <summary>The outcome of a change: whether it took, and why not when it didn't.</summary>
public sealed record ControlChangeResult(bool Succeeded, string Message);

/// <summary>
/// The switches for a desk's everyday control panel: the radios (Wi-Fi/Bluetooth), speaker volume and mute, the display
/// brightness and the camera status.
/// </summary>
public sealed class PcControls
{
    /// <summary>
    /// All five dependencies are fixed at construction; none are replaced later.
    /// </summary>
    private readonly IRadioControl _radios;
    private readonly IAudioControl _audio;
    private readonly IBrightnessControl _brightness;
    private readonly ICameraStatusReader _camera;
    private readonly IToolAccess _access;

    /// <param name="radios">The Wi-Fi and Bluetooth switches.</param>
    /// <param name="audio">The speaker volume slider and mute.</param>
    /// <param name="brightness">The internal display's brightness slider.</param>
    public PcControls(IRadioControl radios, IAudioControl audio, IBrightnessControl brightness,
        ICameraStatusReader camera, IToolAccess? access = null)
    {
        _radios = radios; _audio = audio; _brightness = brightness; _camera = camera;
        // With no access given, every control is left open through ToolAccess.Unrestricted.
        _access = access ?? ToolAccess.Unrestricted;
    }

    /// <summary>
    /// Each read and change demands PcControls before touching the device, so a refused
    /// entitlement stops the call before Windows is asked.
    /// </summary>
    public Task<ToggleStatus> RadioAsync(RadioType type) { _access.Demand(ToolArea.PcControls); return _radios.GetAsync(type); }
    public Task<ControlChangeResult> SetRadioAsync(RadioType type, bool on) { _access.Demand(ToolArea.PcControls); return _radios.SetAsync(type, on); }

    /// <summary>What the internet connection looks like right now, for the tray flyout's caption line — an identity read,
    /// never a control, so it bypasses <see cref="IToolAccess"/>.</summary>
    public string WifiConnectionText() => _radios.WifiConnectionText();

    /// <summary>
    /// Volume and brightness are kept as 0–100 percent levels behind the audio and brightness
    /// controls.
    /// </summary>
    public LevelStatus Volume() { _access.Demand(ToolArea.PcControls); return _audio.Get(); }
    public ControlChangeResult SetVolume(int percent) { _access.Demand(ToolArea.PcControls); return _audio.SetVolume(percent); }
    public ControlChangeResult SetMute(bool muted) { _access.Demand(ToolArea.PcControls); return _audio.SetMute(muted); }
    public LevelStatus Brightness() { _access.Demand(ToolArea.PcControls); return _brightness.Get(); }
    public ControlChangeResult SetBrightness(int percent) { _access.Demand(ToolArea.PcControls); return _brightness.Set(percent); }
    /// <summary>
    /// The camera status is gated like the controls even though it only reads.
    /// </summary>
    public Task<CameraStatus> CameraAsync() { _access.Demand(ToolArea.PcControls); return _camera.GetAsync(); }

    /// <summary>The one sentence for a switch's settled state.</summary>
    public static string Explain(ControlAvailability availability, string detail) => availability switch
    {
        ControlAvailability.NotSupported => string.IsNullOrEmpty(detail) ? "Not supported on this device." : "Not supported on this device. " + detail,
        ControlAvailability.ManagedByOrganization => "Managed by your organization.",
        ControlAvailability.BlockedBySwitch => detail,
        ControlAvailability.DeniedByPrivacySettings => detail,
        ControlAvailability.Unavailable => "Unavailable right now.",
        _ => detail,
    };
}

/// <summary>
/// Every method reports Windows refusals as results rather than letting the listed Windows
/// exceptions escape.
/// </summary>
public interface IRadioControl
{
    Task<ToggleStatus> GetAsync(RadioType type);

    /// <summary>Sets the first matching adapter on/off; documents the reason instead of crashing when the facility declines.</summary>
    Task<ControlChangeResult> SetAsync(RadioType type, bool on);

    /// <summary>The plain sentence for what the internet connection looks like right now, for the tray flyout's caption.</summary>
    string WifiConnectionText();
}

/// <summary>
/// Find maps WiFi to RadioKind.WiFi and every other value to RadioKind.Bluetooth.
/// </summary>
public enum RadioType { WiFi, Bluetooth }

/// <summary>The speaker's volume and mute.</summary>
public interface IAudioControl
{
    /// <summary>
    /// Returns the current level and mute state for the slider, with an availability when the
    /// device won't answer.
    /// </summary>
    LevelStatus Get();

    ControlChangeResult SetVolume(int percent);

    ControlChangeResult SetMute(bool muted);
}

/// <summary>The internal display's backlight brightness.</summary>
public interface IBrightnessControl
{
    /// <summary>
    /// Reports the internal display only, so an external monitor has no brightness here.
    /// </summary>
    LevelStatus Get();

    /// <summary>Sets the internal display to <paramref name="percent"/>; reports when Windows declines.</summary>
    ControlChangeResult Set(int percent);
}
