namespace Miravex.PcCare.Reminders.Notifications;

/// <summary>
/// Sends one notification through the operating system.
/// </summary>
public interface INotificationSender
{
    /// <summary>
    /// Checked before Show so a reminder that could not appear is not counted as delivered.
    /// </summary>
    NotificationAvailability GetAvailability();

    void Show(NotificationRequest request);

    /// <summary>
    /// Withdraws every notification whose <see cref="NotificationRequest.Group"/>
    /// is <paramref name="group"/>. A group nothing used is a no-op.
    /// </summary>
    void RemoveGroup(string group);

    /// <summary>
    /// Withdraws every notification the sender has posted, in every group.
    /// </summary>
    void RemoveAll();
}
