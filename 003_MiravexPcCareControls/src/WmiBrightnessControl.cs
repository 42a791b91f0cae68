using System.Management;
using System.Runtime.InteropServices;

namespace Miravex.PcCare.Controls;

/// <summary>
/// Real control of the internal display's backlight, through Windows' monitor brightness WMI classes — the same
/// level the brightness slider in Windows settings shows. Desktops and external monitors have no instance there,
/// so they read as not supported. A Windows refusal is reported, never thrown.
/// </summary>
public sealed class WmiBrightnessControl : IBrightnessControl
{
    private const string Scope = @"root\wmi";
    private const string NoInternalDisplay = "External monitors set their brightness with their own buttons.";

    public LevelStatus Get()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope, "SELECT CurrentBrightness FROM WmiMonitorBrightness");
            using var results = searcher.Get();
            // Only the first listed display is read; a laptop has one internal panel.
            foreach (ManagementBaseObject instance in results)
            {
                using (instance)
                {
                    return new(ControlAvailability.Available, Convert.ToInt32(instance["CurrentBrightness"]), null, "");
                }
            }

            return new(ControlAvailability.NotSupported, null, null, NoInternalDisplay);
        }
        catch (ManagementException error) when (IsNoBrightnessClass(error))
        {
            return new(ControlAvailability.NotSupported, null, null, NoInternalDisplay);
        }
        catch (Exception error) when (error is ManagementException or COMException or UnauthorizedAccessException)
        {
            // No level is given, since Windows didn't say what it is.
            return new(ControlAvailability.Unavailable, null, null, "Windows didn't report the brightness just now.");
        }
    }

    public ControlChangeResult Set(int percent)
    {
        try
        {
            using var methods = new ManagementClass(Scope, "WmiMonitorBrightnessMethods", null);
            using var instances = methods.GetInstances();
            foreach (ManagementObject instance in instances)
            {
                using (instance)
                {
                    // WmiSetBrightness(Timeout, Brightness): the timeout is in seconds, the level in percent.
                    instance.InvokeMethod("WmiSetBrightness", [1u, (byte)percent]);
                    return new(true, "");
                }
            }

            return new(false, "This display's brightness can't be changed from PC Care. " + NoInternalDisplay);
        }
        catch (ManagementException error) when (IsNoBrightnessClass(error))
        {
            return new(false, "This display's brightness can't be changed from PC Care. " + NoInternalDisplay);
        }
        catch (Exception error) when (error is ManagementException or COMException or UnauthorizedAccessException)
        {
            // The Windows message is passed on so the user sees the system's own reason.
            return new(false, "Windows didn't allow the change (" + error.Message + ").");
        }
    }

    // A PC without a backlight control reports the class as unsupported or missing rather than returning no rows.
    private static bool IsNoBrightnessClass(ManagementException error) =>
        error.ErrorCode is ManagementStatus.NotSupported or ManagementStatus.InvalidClass or ManagementStatus.NotFound;
}
