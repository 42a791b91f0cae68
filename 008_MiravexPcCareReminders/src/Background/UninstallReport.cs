namespace Miravex.PcCare.Reminders.Background;

/// <summary>what an uninstall removed, and what it could not.</summary>
public sealed record UninstallReport(
    IReadOnlyList<string> TasksRemoved,
    IReadOnlyList<string> Problems,
    bool NotificationsCleared,
    bool RegistrationRemoved);
