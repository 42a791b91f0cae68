using System.Runtime.InteropServices;
using Miravex.PcCare.Reminders.Notifications;
using Windows.UI.Notifications;

namespace Miravex.PcCare.Notifications;

/// <summary>
/// Sends notifications as Windows toasts under <see cref="AppRegistration.AppUserModelId"/>, which
/// must be registered first.
/// </summary>
public sealed partial class WindowsToastSender : INotificationSender
{
    // QUERY_USER_NOTIFICATION_STATE values under which Windows holds notifications back.
    private const int QunsBusy = 2;
    private const int QunsRunningD3dFullScreen = 3;
    private const int QunsPresentationMode = 4;
    private const int QunsQuietTime = 6;
    private const int QunsApp = 7;

    public NotificationAvailability GetAvailability()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
        {
            return NotificationAvailability.Unavailable;
        }
        NotificationSetting setting;
        try
        {
            setting = ToastNotificationManager.CreateToastNotifier(AppRegistration.AppUserModelId).Setting;
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80070490))
        {
            // An unpackaged identity has no setting ("element not found") until its first toast is shown;
            // nothing has been turned off yet, so it is read as Enabled.
            setting = NotificationSetting.Enabled;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException)
        {
            // An identity Windows does not know cannot be asked about.
            return NotificationAvailability.NotRegistered;
        }
        return setting switch
        {
            NotificationSetting.Enabled => IsQuietNow() ? NotificationAvailability.DoNotDisturb : NotificationAvailability.Allowed,
            NotificationSetting.DisabledForApplication or NotificationSetting.DisabledForUser => NotificationAvailability.DisabledByUser,
            NotificationSetting.DisabledByGroupPolicy => NotificationAvailability.DisabledByPolicy,
            _ => NotificationAvailability.NotRegistered,
        };
    }

    public void Show(NotificationRequest request)
    {
        var xml = new Windows.Data.Xml.Dom.XmlDocument();
        xml.LoadXml(ToastXml.Build(request));
        var toast = new ToastNotification(xml)
        {
            Tag = request.Tag,
            Group = request.Group,
            ExpirationTime = request.ExpiresAt,
        };
        ToastNotificationManager.CreateToastNotifier(AppRegistration.AppUserModelId).Show(toast);
    }

    public void RemoveGroup(string group) =>
        ToastNotificationManager.History.RemoveGroup(group, AppRegistration.AppUserModelId);

    public void RemoveAll() =>
        ToastNotificationManager.History.Clear(AppRegistration.AppUserModelId);

    private static bool IsQuietNow() =>
        SHQueryUserNotificationState(out int state) == 0
        && state is QunsBusy or QunsRunningD3dFullScreen or QunsPresentationMode or QunsQuietTime or QunsApp;

    [LibraryImport("shell32.dll")]
    private static partial int SHQueryUserNotificationState(out int state);
}
