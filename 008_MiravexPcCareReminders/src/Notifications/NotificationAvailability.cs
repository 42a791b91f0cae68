namespace Miravex.PcCare.Reminders.Notifications;

/// <summary>
/// Whether this account can show desktop notifications right now.
/// </summary>
public enum NotificationAvailability
{
    /// <summary>
    /// Only Allowed means a notification can appear now.
    /// </summary>
    Allowed,
    DisabledByUser,
    DisabledByPolicy,
    DoNotDisturb,
    NotRegistered,
    Unavailable,
}
