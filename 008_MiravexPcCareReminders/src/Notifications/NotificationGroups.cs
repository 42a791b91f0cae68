namespace Miravex.PcCare.Reminders.Notifications;

/// <summary>
/// The notification groups this app uses, and nothing else.
/// </summary>
/// <remarks>
/// A group is declared on a notification when it is sent, and removing means
/// naming it again — so the name is the whole identity. There is no enumeration
/// of what a group contains: that is why each group holds at most one
/// notification, which is what keeps <c>RemoveGroup</c> meaning "clear what this
/// group was about" rather than "clear whatever happens to be in it".
/// </remarks>
public static class NotificationGroups
{
    /// <summary>
    /// "You can upgrade": the trial ending, a trial countdown, the subscription
    /// running out, and a limited-time offer. Cleared when access is paid, or
    /// when a limited-time offer opens — it takes over from the old reminder.
    /// </summary>
    public const string Upgrade = "upgrade";

    /// <summary>
    /// A reminder about looking after the computer: a cleanup due, or support
    /// offered. Cleared when the personal schedule turns off and when a limited-
    /// time offer opens — either leaves a maintenance toast with nothing to act
    /// on.
    /// </summary>
    public const string Maintenance = "maintenance";

    /// <summary>
    /// A cleanup the app has been patient about, now worth saying about: left
    /// waiting, or the computer out of space. Tied to the cleanup lane, so
    /// turning cleanup off clears it with everything else cleanup means.
    /// </summary>
    public const string Cleanup = "cleanup";

    /// <summary>
    /// The ordinary notice that the trial is still on. Kept apart from
    /// <see cref="Upgrade"/> because "consider upgrading" and "here is what trial
    /// means" are different kinds of message, and a trial day must not displace
    /// the reminder about the subscription running out.
    /// </summary>
    public const string Trial = "trial";

    /// <summary>
    /// Support that is quietly done with: the pro-plan hint and the name-your-
    /// computer ask. Kept apart from <see cref="Maintenance"/> because a
    /// persistent, onboarding-only waste note is not what a support reminder is
    /// about, and one must not displace the other.
    /// </summary>
    public const string Support = "support";
}
