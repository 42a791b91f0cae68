using System;

namespace Miravex.PcCare.Messaging;

/// <summary>
///     A source of the app-side facts messaging needs:
///     whether Windows notifications are allowed, the in-app notification preferences, and
///     the timestamps of the last promotions and announcements shown.
///     These facts live with the app (its settings store), not with this library, so the app
///     supplies them; tests supply fixed values.
/// </summary>
public interface IMessagingEnvironment
{
    /// <summary>Stable app version string, for example "1.7.0.0".</summary>
    string AppVersion { get; }

    /// <summary>Plan string as last confirmed by the server, for example "free" or "professional".</summary>
    string Plan();

    /// <summary>Whether Windows notifications are allowed and Do Not Disturb is off.</summary>
    bool WindowsNotificationsAllowed();

    /// <summary>Current in-app notification preferences; null when never loaded.</summary>
    PreferencesSnapshot? Preferences();

    /// <summary>When a promotion was last shown in the app, and when as a Windows notification.</summary>
    (DateTimeOffset? InApp, DateTimeOffset? Windows) LastPromotions();

    /// <summary>Signed account session credential; null when there is none.</summary>
    string? AccountSession();

    /// <summary>Reminder outcomes recorded by the app and not yet sent to the server.</summary>
    IReadOnlyList<ReminderEventDto> PendingReminderEvents();

    /// <summary>Called once the server has taken the reminder events with these ids.</summary>
    void ReminderEventsSent(IReadOnlyCollection<string> eventIds);
}

/// <summary>Delivery channel identifiers.</summary>
public static class MessageChannels
{
    /// <summary>
    /// These values are sent to the server as they stand, so changing one breaks matching with
    /// server-side data.
    /// </summary>
    public const string InAppCard = "in_app_card";

    public const string InAppDialog = "in_app_dialog";

    public const string WindowsNotification = "windows_notification";

    public const string Placement = "placement";
}

/// <summary>Message event types recorded locally and sent to the server.</summary>
public static class MessageEvents
{
    /// <summary>
    /// Event type strings are recorded locally and sent to the server, so renaming one splits
    /// stored history from new events.
    /// </summary>
    public const string Displayed = "displayed";
    public const string Submitted = "submitted";
    public const string Clicked = "clicked";
    public const string Dismissed = "dismissed";
    public const string Skipped = "skipped";
    public const string Failed = "failed";
    public const string Expired = "expired";
    public const string Withdrawn = "withdrawn";
}

/// <summary>Message skip reasons. Never sent as raw user input.</summary>
public static class SkipReasons
{
    /// <summary>
    /// Each reason is a fixed code, so the server only ever sees one of these values for a skip.
    /// </summary>
    public const string FrequencyLimit = "frequency_limit";
    public const string PreferenceOff = "preference_off";
    public const string Premium = "premium";
    public const string StatusUnknown = "status_unknown";
    public const string Busy = "busy";
    public const string WindowsDisabled = "windows_disabled";
    public const string DoNotDisturb = "do_not_disturb";
    public const string Expired = "expired";
    public const string InvalidContent = "invalid_content";
    public const string NotSupported = "not_supported";
    public const string SecurityActivity = "security_activity";
}

/// <summary>Placement slot names. Must match the Miravex API dashboard_placements constants.</summary>
public static class PlacementSlots
{
    /// <summary>Primary placement slot while the plan is Free.</summary>
    public const string UnpaidPrimary = "unpaid_primary";

    /// <summary>Secondary placement slot while the plan is Free.</summary>
    public const string UnpaidSecondary = "unpaid_secondary";

    /// <summary>Updates placement slot for paid users.</summary>
    public const string PaidUpdates = "paid_updates";
}

/// <summary>The lifecycle state of a stored message.</summary>
public enum StoredMessageState
{
    /// <summary>
    /// A message starts as New; the other states record what the user did or why it stopped being
    /// shown.
    /// </summary>
    New,

    Shown,

    Clicked,

    Dismissed,

    Submitted,

    Withdrawn,

    Expired
}

/// <summary>Outcome of a synchronisation attempt.</summary>
public enum SyncResult
{
    /// <summary>
    /// NotDue means no attempt was made because it was not yet time, which is different from a
    /// failed attempt.
    /// </summary>
    Synced,

    NotDue,

    RetryLater
}
