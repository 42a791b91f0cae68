namespace Miravex.PcCare.Reminders.Upgrade;


/// <summary>
/// The user's reminder preferences and the anti-spam history behind them.
/// Consent is per channel: each channel has its own switch.
/// </summary>
public sealed record UpgradeReminderState
{
    /// <summary>
    /// Schema number for the stored preferences; defaults to 1 when a record is created without
    /// one.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>In-app reminders; on by default.</summary>
    public bool InAppRemindersEnabled { get; init; } = true;

    /// <summary>Windows reminders; off until the user turns them on.</summary>
    public bool WindowsRemindersEnabled { get; init; }

    /// <summary>When the user agreed to Windows reminders.</summary>
    public DateTimeOffset? WindowsConsentAt { get; init; }

    /// <summary>When the user last said "no reminders at all", if they have.</summary>
    public DateTimeOffset? AllTurnedOffAt { get; init; }

    /// <summary>
    /// Stamped when an in-app reminder shows; null means none has shown, so neither the in-app
    /// interval nor the cross-channel gap applies.
    /// </summary>
    public DateTimeOffset? LastInAppReminderAt { get; init; }

    /// <summary>
    /// Stamped when a Windows reminder shows; null means none has shown, so neither the Windows
    /// interval nor the cross-channel gap applies.
    /// </summary>
    public DateTimeOffset? LastWindowsReminderAt { get; init; }

    /// <summary>
    /// Whether the first-run explanation of reminders has been shown.
    /// </summary>
    public bool OnboardingShown { get; init; }

    /// <summary>When the user last changed their preferences.</summary>
    public DateTimeOffset? PreferencesChangedAt { get; init; }

    /// <summary>
    /// True only when both channel switches are off; it reads the switches and never looks at
    /// AllTurnedOffAt.
    /// </summary>
    public bool AllOff => !InAppRemindersEnabled && !WindowsRemindersEnabled;
}

/// <summary>Whether a reminder may show, and if not, why.</summary>
public enum UpgradeReminderDecision
{
    /// <summary>
    /// Every check passed and the reminder may appear.
    /// </summary>
    Show,
    /// <summary>
    /// The user's switch for this channel is off.
    /// </summary>
    Disabled,
    /// <summary>
    /// This same channel showed within its own minimum interval.
    /// </summary>
    TooSoon,
    /// <summary>
    /// The other channel showed within the last 24 hours.
    /// </summary>
    OtherChannelRecently,
}
