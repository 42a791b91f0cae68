namespace Miravex.PcCare.Reminders.Upgrade;

/// <summary>
/// The features that come with a paid plan.
/// </summary>
public enum PaidFeature
{
    ScheduledCleanup,
    LowStorageAlerts,
    HistoryAndActivity,
}
