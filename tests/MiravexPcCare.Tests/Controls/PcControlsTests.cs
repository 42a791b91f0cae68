/*
 * Exercises PcControls against one in-memory object that plays the radio, audio, brightness and
 * camera roles at once, so every change made through the controls can be read back from the same
 * state. The first test changes each control and reads it back, including a brightness source that
 * reports no level. The second builds the controls with a locked plan and checks that every call
 * throws before reaching the devices, which it counts through Calls. It also checks that the Wi-Fi
 * connection text still comes through.
 */
using Miravex.PcCare.Controls;
using Miravex.PcCare.Core.Entitlements;

namespace Miravex.PcCare.Tests.Controls;

/// <summary>Windows' switches, kept in memory: a change is read back as Windows would report it.</summary>
internal sealed class FakeDevices : IRadioControl, IAudioControl, IBrightnessControl, ICameraStatusReader
{
    /// <summary>
    /// Wi-Fi starts on and Bluetooth off; GetAsync indexes this dictionary directly, so asking for
    /// any other radio type throws KeyNotFoundException.
    /// </summary>
    public Dictionary<RadioType, bool> Radios { get; } = new() { [RadioType.WiFi] = true, [RadioType.Bluetooth] = false };
    public int Volume { get; set; } = 50;
    public bool Muted { get; set; }
    public int? Brightness { get; set; } = 80;
    /// <summary>
    /// Goes up on every device call except WifiConnectionText; the locked-plan test expects it to
    /// stay at zero.
    /// </summary>
    public int Calls { get; private set; }

    public Task<ToggleStatus> GetAsync(RadioType type) { Calls++; return Task.FromResult(new ToggleStatus(ControlAvailability.Available, Radios[type], "")); }
    public Task<ControlChangeResult> SetAsync(RadioType type, bool on) { Calls++; Radios[type] = on; return Task.FromResult(new ControlChangeResult(true, "")); }
    public string WifiConnectionText() => "Connected to Home.";

    /// <summary>
    /// Implemented explicitly because IBrightnessControl also declares a Get that returns
    /// LevelStatus, so each interface gets its own body.
    /// </summary>
    LevelStatus IAudioControl.Get() { Calls++; return new(ControlAvailability.Available, Volume, Muted, ""); }
    public ControlChangeResult SetVolume(int percent) { Calls++; Volume = percent; return new(true, ""); }
    public ControlChangeResult SetMute(bool muted) { Calls++; Muted = muted; return new(true, ""); }

    LevelStatus IBrightnessControl.Get()
    {
        Calls++;
        // A null Brightness stands for a display without software control, such as an external
        // monitor: the status becomes NotSupported with no level, and its detail is the text
        // Explain appends.
        return Brightness is { } level
            ? new(ControlAvailability.Available, level, null, "")
            : new(ControlAvailability.NotSupported, null, null, "External monitors set their brightness with their own buttons.");
    }

    public ControlChangeResult Set(int percent) { Calls++; Brightness = percent; return new(true, ""); }

    public Task<CameraStatus> GetAsync()
    {
        Calls++;
        return Task.FromResult(new CameraStatus(ControlAvailability.Available, [new CameraInfo("Front Camera", false)], true, false, ""));
    }
}

public sealed class PcControlsTests
{
    [Fact]
    public async Task Each_control_is_changed_and_read_back()
    {
        var devices = new FakeDevices();
        // The same object fills all four roles, so the switches and the call counter are shared
        // between them.
        var controls = new PcControls(devices, devices, devices, devices);

        Assert.True((await controls.SetRadioAsync(RadioType.WiFi, false)).Succeeded);
        var wifi = await controls.RadioAsync(RadioType.WiFi);
        Assert.False(wifi.IsOn);
        Assert.True(wifi.CanChange);

        controls.SetVolume(30);
        controls.SetMute(true);
        // Volume and mute are set separately, and the read-back must combine both (30 percent and
        // muted) in one record.
        Assert.Equal(new LevelStatus(ControlAvailability.Available, 30, true, ""), controls.Volume());

        controls.SetBrightness(40);
        Assert.Equal(40, controls.Brightness().Level);

        // Clearing the level mid-test shows that Brightness reads the device again rather than
        // keeping the earlier 40.
        devices.Brightness = null;
        var external = controls.Brightness();
        Assert.False(external.CanChange);
        // Explain joins a fixed sentence for NotSupported to the device's detail text, with one
        // space between them.
        Assert.Equal("Not supported on this device. External monitors set their brightness with their own buttons.",
            PcControls.Explain(external.Availability, external.Detail));

        var camera = Assert.Single((await controls.CameraAsync()).Cameras);
        Assert.False(camera.IsEnabled);
    }

    [Fact]
    public async Task A_locked_plan_stops_every_control_before_Windows_is_asked_but_not_the_connection_line()
    {
        var devices = new FakeDevices();
        // LockedPlan.Access fills the optional tool-access argument; without it, as in the first
        // test, calls go straight to the devices.
        var controls = new PcControls(devices, devices, devices, devices, LockedPlan.Access);

        var refused = await Assert.ThrowsAsync<ToolsLockedException>(() => controls.RadioAsync(RadioType.WiFi));
        await Assert.ThrowsAsync<ToolsLockedException>(() => controls.SetRadioAsync(RadioType.Bluetooth, true));
        await Assert.ThrowsAsync<ToolsLockedException>(() => controls.CameraAsync());
        Assert.Throws<ToolsLockedException>(() => controls.Volume());
        Assert.Throws<ToolsLockedException>(() => controls.SetVolume(10));
        Assert.Throws<ToolsLockedException>(() => controls.SetMute(true));
        Assert.Throws<ToolsLockedException>(() => controls.Brightness());
        Assert.Throws<ToolsLockedException>(() => controls.SetBrightness(10));

        Assert.Equal(ToolArea.PcControls, refused.Area);
        // Zero calls and the untouched volume of 50 show that each refusal happens before any
        // device member runs.
        Assert.Equal(0, devices.Calls);
        Assert.Equal(50, devices.Volume);
        // The connection line is still answered under a locked plan.
        Assert.Equal("Connected to Home.", controls.WifiConnectionText());
    }
}
