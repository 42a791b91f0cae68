/*
 * Holds the fixed wording for reminder surfaces and builds a Windows notification request for each
 * reminder category from it. ReminderTexts supplies constants and two formatted lines.
 * ReminderNotifications combines them with launch and action targets, interaction flags and expiry
 * times. It takes the countdown title and cleanup expiry from ReminderPolicy, and the subscription
 * copy from the shared upgrade offer. The countdown toast expires at the trial end or 12 hours
 * after creation, whichever comes first: a trial ending in 5 hours expires with it.
 */
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Reminders.Notifications;
using Miravex.PcCare.Reminders.Upgrade;

namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>Notification and surface copy — wording is part of the acceptance
/// contract, identical in app surfaces and Windows toasts.</summary>
public static class ReminderTexts
{
    public const string CleanupTitle = "Ready for a cleanup?";
    public const string CleanupBody = "Review approved temporary files and choose what to remove.";
    public const string ReviewCleanup = "Review cleanup";
    public const string Snooze = "Snooze";

    /// <summary>
    /// Body line of the trial countdown toast.
    /// </summary>
    public const string TrialSubscribeLine = "Subscribe to keep using Miravex PC Care's tools.";
    public const string SeePlans = "See plans";

    public const string TrialEndedTitle = "Your 7-day trial has ended.";
    public const string TrialEndedBody = "Subscribe to continue using Miravex PC Care's tools. Your settings have been saved.";
    public const string Subscribe = "Subscribe";
    public const string RestoreAccess = "Restore access";

    public const string Close = "Close";

    public const string SupportTitle = "Need help with Miravex PC Care?";
    /// <summary>
    /// The phone string is inserted exactly as given.
    /// </summary>
    public static string SupportBody(string phone) => $"Talk to our support team at {phone}.";
    public const string ViewSupportDetails = "View support details";

    /// <summary>Dismiss action copy.</summary>
    public const string Dismiss = "Dismiss";

    /// <summary>
    /// Appears on every toast except trial ended.
    /// </summary>
    public const string Settings = "Settings";
    public const string TurnOffReminders = "Turn off reminders";
    public const string TurnOffSupportReminders = "Turn off support reminders";

    public static string TrialEndsAtLine(DateTimeOffset trialEndsAt, TimeZoneInfo zone)
    {
        // Shows the end time in the user's zone rather than UTC.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(trialEndsAt, zone);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Both the long day pattern and the short time pattern follow the current culture, so the
        // wording changes with locale.
        return $"Your trial ends on {local.ToString("dddd, MMMM d", culture)} at {local.ToString("t", culture)}.";
    }
}

/// <summary>Windows notification requests for the reminder events.</summary>
public static class ReminderNotifications
{
    /// <summary>
    /// The cleanup toast expires after SlotWindow, matching how long a cleanup slot stays due in
    /// ReminderPolicy.
    /// </summary>
    public static NotificationRequest Cleanup(DateTimeOffset now) => new(
        "cleanup-reminder", "cleanup",
        ReminderTexts.CleanupTitle, ReminderTexts.CleanupBody,
        Detail: null,
        LaunchUri: "miravex-pccare://review-cleanup",
        Actions:
        [
            new NotificationAction(ReminderTexts.ReviewCleanup, "miravex-pccare://review-cleanup"),
            new NotificationAction(ReminderTexts.Snooze, "miravex-pccare://snooze-cleanup"),
            new NotificationAction(ReminderTexts.TurnOffReminders, "miravex-pccare://reminders-off/cleanup"),
            new NotificationAction(ReminderTexts.Settings, "miravex-pccare://settings/cleanup-reminders"),
        ],
        RequireInteraction: true,
        ExpiresAt: now.Add(ReminderPolicy.SlotWindow));

    /// <summary>
    /// Detail carries the local end time line.
    /// </summary>
    public static NotificationRequest TrialCountdown(DateTimeOffset trialEndsAt, DateTimeOffset now,
        TimeZoneInfo zone) => new(
        "trial-countdown", "trial",
        ReminderPolicy.TrialCountdownTitle(trialEndsAt, now), ReminderTexts.TrialSubscribeLine,
        ReminderTexts.TrialEndsAtLine(trialEndsAt, zone),
        LaunchUri: "miravex-pccare://premium",
        Actions:
        [
            new NotificationAction(ReminderTexts.SeePlans, "miravex-pccare://premium"),
            new NotificationAction(ReminderTexts.Dismiss, "system:dismiss"),
            new NotificationAction(ReminderTexts.Settings, "miravex-pccare://settings/trial-notices"),
        ],
        RequireInteraction: true,
        ExpiresAt: trialEndsAt < now.AddHours(12) ? trialEndsAt : now.AddHours(12));

    /// <summary>
    /// Offers only subscribe and restore actions, with no dismiss or settings entry, and stays for
    /// one day.
    /// </summary>
    public static NotificationRequest TrialEnded(DateTimeOffset now) => new(
        "trial-ended", "trial",
        ReminderTexts.TrialEndedTitle, ReminderTexts.TrialEndedBody,
        Detail: null,
        LaunchUri: "miravex-pccare://premium",
        Actions:
        [
            new NotificationAction(ReminderTexts.Subscribe, "miravex-pccare://premium"),
            new NotificationAction(ReminderTexts.RestoreAccess, "miravex-pccare://restore-access"),
        ],
        RequireInteraction: true,
        ExpiresAt: now.AddDays(1));

    /// <summary>
    /// The support toast expires 12 hours after creation.
    /// </summary>
    public static NotificationRequest Support(string phone, DateTimeOffset now) => new(
        "support-reminder", "support",
        ReminderTexts.SupportTitle, ReminderTexts.SupportBody(phone),
        Detail: null,
        LaunchUri: "miravex-pccare://support",
        Actions:
        [
            new NotificationAction(ReminderTexts.ViewSupportDetails, "miravex-pccare://support"),
            new NotificationAction(ReminderTexts.Dismiss, "system:dismiss"),
            new NotificationAction(ReminderTexts.TurnOffSupportReminders, "miravex-pccare://reminders-off/support"),
            new NotificationAction(ReminderTexts.Settings, "miravex-pccare://settings/offers"),
        ],
        RequireInteraction: true,
        ExpiresAt: now.AddHours(12));

    /// <summary>
    /// The subscription offer as a Windows notification, in the same words and with the same price
    /// line as the in-app offer.
    /// </summary>
    public static NotificationRequest Subscription(ProductConfiguration product, DateTimeOffset now)
    {
        // Title, body, price line and primary button all come from the shared offer, so the toast
        // and the in-app offer cannot drift apart.
        UpgradeOffer offer = UpgradeOffers.Subscription(product);
        return new(
            "subscription-reminder", NotificationGroups.Upgrade,
            offer.Title, offer.Body,
            offer.PriceDisclosure,
            LaunchUri: "miravex-pccare://premium",
            Actions:
            [
                new NotificationAction(offer.PrimaryButton, "miravex-pccare://premium"),
                new NotificationAction(ReminderTexts.Dismiss, "system:dismiss"),
                new NotificationAction(ReminderTexts.Settings, "miravex-pccare://settings/offers"),
            ],
            ExpiresAt: now.AddDays(1));
    }
}
