using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using Windows.Devices.Enumeration;

namespace Miravex.PcCare.Controls;

/// <summary>
/// Reads the cameras Windows lists and the camera privacy settings. It only lists devices: it never opens a
/// camera, so the camera light never comes on because PC Care looked.
/// </summary>
public sealed class WindowsCameraStatusReader : ICameraStatusReader
{
    // The "Let apps access your camera" switch in Windows privacy settings, per user: "Allow" or "Deny".
    private const string ConsentKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";
    // The organization's policy for the same switch: 0 leaves it to the user, 1 forces allow, 2 forces deny.
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy";

    public async Task<CameraStatus> GetAsync()
    {
        bool? appsMayUse = AppsMayUseCamera();
        bool managed = ManagedByOrganization();
        try
        {
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            var cameras = devices.Select(d => new CameraInfo(d.Name, d.IsEnabled)).ToList();

            if (cameras.Count == 0)
                return new(ControlAvailability.NotSupported, cameras, appsMayUse, managed, "No camera was found.");

            return new(ControlAvailability.Available, cameras, appsMayUse, managed, "");
        }
        catch (Exception error) when (error is UnauthorizedAccessException or InvalidOperationException or COMException)
        {
            return new(ControlAvailability.Unavailable, [], appsMayUse, managed, "Windows didn't report the cameras just now.");
        }
    }

    /// <summary>Null when the setting can't be read or holds anything but Allow or Deny.</summary>
    private static bool? AppsMayUseCamera()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ConsentKey);
            return (key?.GetValue("Value") as string) switch
            {
                "Allow" => true,
                "Deny" => false,
                _ => null,
            };
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static bool ManagedByOrganization()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
            // Only a forced allow or deny takes the choice away from the user.
            return key?.GetValue("LetAppsAccessCamera") is int policy && policy is 1 or 2;
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
