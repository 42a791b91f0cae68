using Microsoft.Win32;
using Miravex.PcCare.Reminders.Background;

namespace Miravex.PcCare.Notifications;

/// <summary>
/// The per-user identity toasts are sent under, for a program that is not packaged: the
/// AppUserModelId with its display name and icon, and the <c>miravex-pccare:</c> protocol that
/// toast clicks launch. Both live under the current user's <paramref name="classesRoot"/>.
/// </summary>
public sealed class AppRegistration(string exePath, string iconPath, string classesRoot) : IAppRegistration
{
    /// <summary>Shared with <see cref="WindowsToastSender"/>, which sends under it.</summary>
    public const string AppUserModelId = "Miravex.PcCare";

    public const string ProtocolScheme = "miravex-pccare";

    public const string DisplayName = "Miravex PC Care";

    private string AumidKey => $@"{classesRoot}\AppUserModelId\{AppUserModelId}";

    private string ProtocolKey => $@"{classesRoot}\{ProtocolScheme}";

    /// <summary>Writes both keys again every time, so a moved program is picked up.</summary>
    public void EnsureRegistered()
    {
        using (RegistryKey aumid = Registry.CurrentUser.CreateSubKey(AumidKey, writable: true))
        {
            aumid.SetValue("DisplayName", DisplayName, RegistryValueKind.String);
            aumid.SetValue("IconUri", iconPath, RegistryValueKind.String);
        }
        using RegistryKey protocol = Registry.CurrentUser.CreateSubKey(ProtocolKey, writable: true);
        protocol.SetValue("", "URL:" + DisplayName, RegistryValueKind.String);
        protocol.SetValue("URL Protocol", "", RegistryValueKind.String);
        using RegistryKey command = protocol.CreateSubKey(@"shell\open\command", writable: true);
        command.SetValue("", $"\"{exePath}\" \"%1\"", RegistryValueKind.String);
    }

    public void Remove()
    {
        Registry.CurrentUser.DeleteSubKeyTree(AumidKey, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, throwOnMissingSubKey: false);
    }
}
