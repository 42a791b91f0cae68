/*
 * Reads and switches the PC's Wi-Fi and Bluetooth radios through the Windows radio API, and
 * describes the current internet connection in one sentence. Each public method turns the expected
 * Windows failures (access, invalid operation, COM) into a status or message instead of throwing.
 * Reads and changes both locate the radio through Find, which takes the first radio of the
 * matching kind, so a PC with two Wi-Fi adapters only reports and switches one of them.
 */
using System.Runtime.InteropServices;
using Windows.Devices.Radios;
using Windows.Networking.Connectivity;

namespace Miravex.PcCare.Controls;

/// <summary>
/// Real control of the PC's Wi-Fi and Bluetooth, through Windows' built-in radio facility — the same switch the taskbar shows.
/// It declines rather than forcing: when Windows doesn't allow a change, it says so instead.
/// </summary>
public sealed class WindowsRadioControl : IRadioControl
{
    public async Task<ToggleStatus> GetAsync(RadioType type)
    {
        try
        {
            // Access is asked for before the lookup, but its answer only labels the result; it
            // never prevents the state from being read.
            var access = await Radio.RequestAccessAsync();
            var radio = await Find(type);

            if (radio is null)
                return new(ControlAvailability.NotSupported, null, type == RadioType.WiFi ? "No Wi-Fi adapter was found." : "No Bluetooth adapter was found.");

            // A disabled radio is reported as blocked before the access answer is considered.
            if (radio.State == RadioState.Disabled)
                return new(ControlAvailability.BlockedBySwitch, false, "Turned off by a hardware switch, airplane mode or the device settings.");

            bool on = radio.State == RadioState.On;
            // The real on/off state is returned whatever access says, so a denied radio still
            // shows its position; any unlisted access value becomes NotSupported.
            return access switch
            {
                RadioAccessStatus.Allowed => new(ControlAvailability.Available, on, ""),
                RadioAccessStatus.DeniedBySystem => new(ControlAvailability.ManagedByOrganization, on, "Windows doesn't let apps change this on this PC."),
                RadioAccessStatus.DeniedByUser => new(ControlAvailability.DeniedByPrivacySettings, on, "Windows privacy settings don't let apps control radios."),
                _ => new(ControlAvailability.NotSupported, on, "Windows doesn't let PC Care change this here."),
            };
        }
        catch (Exception error) when (error is UnauthorizedAccessException or InvalidOperationException or COMException)
        {
            return new(ControlAvailability.Unavailable, null, "Windows didn't report this just now.");
        }
    }

    public async Task<ControlChangeResult> SetAsync(RadioType type, bool on)
    {
        try
        {
            var radio = await Find(type);

            if (radio is null)
                return new(false, "This PC doesn't have it.");

            // The access answer here comes from SetStateAsync itself, not from a separate request.
            var access = await radio.SetStateAsync(on ? RadioState.On : RadioState.Off);

            if (access != RadioAccessStatus.Allowed)
                return new(false, "Windows didn't allow the change. Use Windows settings instead.");

            // Windows can take a moment to apply the change: re-read every 300 ms, up to 10 times, before claiming it didn't take.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                // The first re-read happens at once; e.g. a radio reaching the asked state on the
                // third read returns after two 300 ms waits, while one never matching costs ten
                // reads and about 3 seconds. A radio missing on a re-read counts as not matched.
                var refreshed = await Find(type);
                if (refreshed is not null && (refreshed.State == RadioState.On) == on) return new(true, "");
                await Task.Delay(300);
            }

            return new(false, "Windows didn't confirm the change. Use Windows settings instead.");
        }
        catch (Exception error) when (error is UnauthorizedAccessException or InvalidOperationException or COMException)
        {
            // The Windows exception message is put into the text shown to the user.
            return new(false, "Windows didn't allow the change (" + error.Message + ").");
        }
    }

    public string WifiConnectionText()
    {
        try
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            if (profile is null) return "Not connected to the internet.";
            if (!profile.IsWlanConnectionProfile)
                return profile.IsWwanConnectionProfile ? "Connected by mobile data." : "Connected by cable (not Wi-Fi).";

            // ssid stays null when the details are absent or the read is refused, giving the
            // generic Wi-Fi sentence.
            string? ssid = null;
            try { ssid = profile.WlanConnectionProfileDetails?.GetConnectedSsid(); }
            catch (UnauthorizedAccessException) { /* SSID needs location permission — still an honest "Wi-Fi" line below */ }
            return string.IsNullOrWhiteSpace(ssid) ? "Connected to Wi-Fi." : "Connected to " + ssid + ".";
        }
        catch (Exception error) when (error is UnauthorizedAccessException or COMException)
        {
            return "Connection status unavailable.";
        }
    }

    private static async Task<Radio?> Find(RadioType type)
    {
        var kind = type == RadioType.WiFi ? RadioKind.WiFi : RadioKind.Bluetooth;
        var radios = await Radio.GetRadiosAsync();
        return radios.FirstOrDefault(r => r.Kind == kind);
    }
}
