namespace Miravex.PcCare.Reminders.Background;

/// <summary>
/// Registers enough process identity for desktop toast notifications.
/// </summary>
public interface IAppRegistration
{
    /// <summary>
    /// Creates or refreshes the per-user registration data.
    /// </summary>
    void EnsureRegistered();

    /// <summary>
    /// Removes the registration data. Safe if it does not exist.
    /// </summary>
    void Remove();
}
