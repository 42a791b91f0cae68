namespace Miravex.PcCare.App.Services;

/// <summary>
/// The closed set of Windows Settings pages PC Care may open on request.
/// </summary>
/// <remarks>
/// Matched exactly, ignoring case, never by prefix.
/// </remarks>
public static class WindowsSettingsPages
{
    public const string Startup = "ms-settings:startupapps";
    public const string Notifications = "ms-settings:notifications";
    /// <summary>
    /// This page is what the security view opens when Defender is not the active antivirus.
    /// </summary>
    public const string WindowsSecurity = "ms-settings:windowsdefender";
    public const string WiFi = "ms-settings:network-wifi";
    public const string Bluetooth = "ms-settings:bluetooth";
    public const string Sound = "ms-settings:sound";
    public const string Display = "ms-settings:display";

    /// <summary>Camera <i>privacy</i> — whether apps may access the camera at all.</summary>
    public const string CameraPrivacy = "ms-settings:privacy-webcam";

    /// <summary>Camera devices — choosing between more than one. Offered separately, never instead.</summary>
    public const string Cameras = "ms-settings:camera";

    public const string DefaultApps = "ms-settings:defaultapps";

    /// <summary>
    /// Any page added above must be added here too, or a request for it is not matched.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Startup, Notifications, WindowsSecurity, WiFi, Bluetooth,
        Sound, Display, CameraPrivacy, Cameras, DefaultApps,
    };
}
