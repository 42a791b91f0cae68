namespace Miravex.PcCare.Reminders;

/// <summary>
/// A command sent to the reminders background process from the Control Center.
/// Each value travels in <see cref="ProtocolMessages.Body"/> as its
/// <see cref="ProtocolMessages.Of"/> string, so renaming a value would
/// silently stop an old build from understanding a new one.
/// </summary>
public enum ProtocolCommand
{
    /// <summary>
    /// Numbered explicitly so adding a command never shifts the value of an existing one.
    /// </summary>
    None = 0,
    OpenApp = 1,
    ShowPremium = 2,
    TurnOffReminders = 3,
    ReviewCleanup = 4,
    SnoozeCleanup = 5,
    TurnOffCleanupReminders = 6,
    ShowSupport = 7,
    /// <summary>
    /// New commands take the next number rather than reusing a gap.
    /// </summary>
    TurnOffSupportReminders = 8,

    /// <summary>
    /// Asks the background process to check the purchase again now, without
    /// waiting for its next check or for the user to reopen the premium page.
    /// </summary>
    RestoreAccess = 9,

    /// <summary>
    /// Opens the Control Center on all of its reminder and startup settings.
    /// For the tray menu, where there is no page to point the user at.
    /// </summary>
    ShowSettings = 10,

    /// <summary>
    /// Opens the Control Center on the current limited-time offer.
    /// Campaign renewals send this instead of a feature name, because the
    /// limited-time offer is a screen of its own — it is not a feature.
    /// </summary>
    ShowOffer = 11,

    /// <summary>
    /// Opens the Control Center on the Cleanup reminders settings — how often,
    /// after a resume, waking the computer. For Core's cleanup reminder button,
    /// which sends the reminder back far enough that it reminds again.
    /// </summary>
    ShowCleanupReminderSettings = 12,

    /// <summary>
    /// Opens the Control Center on the trial notice settings — how often any of
    /// the trial notices may appear. For the second <see cref="Core.TrialNotice"/>
    /// button, which is a frequency cap, not a one-off snooze.
    /// </summary>
    ShowTrialNoticeSettings = 13,

    /// <summary>
    /// Opens the Control Center on the special offer settings — how often the
    /// periodic offer reminder may appear. For Core's measured offer button,
    /// which sends that reminder back far enough that it reminds again.
    /// </summary>
    ShowOfferSettings = 14,
}
