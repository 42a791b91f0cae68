namespace Miravex.PcCare.Reminders.Upgrade;

/// <summary>
/// The anti-spam rules that decide whether a reminder may show. All inputs are
/// explicit and the clock is a parameter, so every rule is unit-testable.
/// </summary>
public static class UpgradeReminderPolicy
{
    /// <summary>Minimum gap between in-app reminders.</summary>
    public static readonly TimeSpan InAppInterval = TimeSpan.FromDays(7);

    /// <summary>Minimum gap between Windows reminders.</summary>
    public static readonly TimeSpan WindowsInterval = TimeSpan.FromDays(3);

    /// <summary>A channel that showed within this window makes the other one step back.</summary>
    public static readonly TimeSpan CrossChannelGap = TimeSpan.FromHours(24);

    /// <summary>
    /// Checks run in order and the first match wins, so a disabled channel reports Disabled even
    /// when it is also too soon.
    /// </summary>
    public static UpgradeReminderDecision InApp(UpgradeReminderState state, DateTimeOffset now)
    {
        if (!state.InAppRemindersEnabled) return UpgradeReminderDecision.Disabled;
        if (Within(state.LastInAppReminderAt, now, InAppInterval)) return UpgradeReminderDecision.TooSoon;
        // Example: with a Windows reminder 20 hours ago and the last in-app reminder 8 days ago,
        // the result is OtherChannelRecently.
        if (Within(state.LastWindowsReminderAt, now, CrossChannelGap)) return UpgradeReminderDecision.OtherChannelRecently;
        return UpgradeReminderDecision.Show;
    }

    /// <summary>
    /// Same order as InApp with the shorter 3-day interval; this channel is off by default, so it
    /// answers Disabled until the user opts in.
    /// </summary>
    public static UpgradeReminderDecision Windows(UpgradeReminderState state, DateTimeOffset now)
    {
        if (!state.WindowsRemindersEnabled) return UpgradeReminderDecision.Disabled;
        if (Within(state.LastWindowsReminderAt, now, WindowsInterval)) return UpgradeReminderDecision.TooSoon;
        if (Within(state.LastInAppReminderAt, now, CrossChannelGap)) return UpgradeReminderDecision.OtherChannelRecently;
        return UpgradeReminderDecision.Show;
    }

    /// <summary>
    /// The bound is strict, so at exactly the interval the gap has passed. Example: last 7 days ago
    /// to the tick gives 7d &lt; 7d, false, which allows a reminder. A future timestamp yields a
    /// negative gap and counts as within.
    /// </summary>
    private static bool Within(DateTimeOffset? last, DateTimeOffset now, TimeSpan interval) =>
        last is { } at && now - at < interval;
}
