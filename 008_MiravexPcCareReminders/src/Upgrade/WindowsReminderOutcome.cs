namespace Miravex.PcCare.Reminders.Upgrade;

/// <summary>
/// What a Windows reminder attempt came to, so a caller can tell the person
/// the right thing rather than having to infer it from a single bool. A named
/// variant rather than a method per outcome: the callers already branch on one
/// value, and each then reads the right fields off this.
/// </summary>
public enum WindowsReminderOutcome
{
    /// <summary>
    /// Only Sent means the person may actually have seen a notification.
    /// </summary>
    Sent,

    Disabled,

    TooSoon,

    /// <summary>
    /// Another premium reminder has already been seen this week, on the other
    /// channel or on a campaign path whose state the attempt cannot see.
    /// </summary>
    OtherChannelRecently,

    /// <summary>
    /// Windows itself withheld the toast, so the app's own settings are not the cause.
    /// </summary>
    SuppressedByWindows,

    /// <summary>
    /// No notification system is set up, which means the person has never
    /// opened PC Care. Not ordinary first launch — the setup page covers
    /// that — but a reminder would reach nobody, and recording it would
    /// spend a weekly slot the person never saw.
    /// </summary>
    NotFree,

    /// <summary>
    /// Another instance began the same check first.
    /// </summary>
    AlreadySentByAnotherInstance,

    /// <summary>
    /// Another app was in front, so showing a toast now would interrupt that
    /// person without having shown one ourselves. Not recorded as seen, so the
    /// next check tries again rather than this one being lost.
    /// </summary>
    SecurityActivity,
}
