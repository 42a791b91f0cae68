using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Miravex.PcCare.Messaging;

/// <summary>One local event awaiting upload.</summary>
public sealed record PendingEvent(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("campaignId")] string CampaignId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt);

/// <summary>The app's current promo preferences together with the agreement and
/// offers choice snapshots and the optional promo, startup and reminder views.</summary>
public sealed record PreferencesSnapshot(
    bool InAppPromotions,
    bool WindowsPromotions,
    bool AllPromotionsOff,
    DateTimeOffset? WindowsConsentAt,
    DateTimeOffset ChangedAt,
    AgreementSnapshot Agreement,
    OffersChoiceSnapshot OffersChoice,
    PromoPreferenceSnapshot? PromoPreference = null,
    StartupSnapshot? Startup = null,
    ReminderSettingsSnapshot? Reminders = null);

/// <summary>Whether the promo checkbox is on, whether it was preselected or changed,
/// whether offers were supported, the wording version shown and when it was decided.</summary>
public sealed record PromoPreferenceSnapshot(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("preselected")] bool Preselected,
    [property: JsonPropertyName("changed")] bool Changed,
    [property: JsonPropertyName("supportOffers")] bool SupportOffers,
    [property: JsonPropertyName("wordingVersion")] string WordingVersion,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("decidedAt")] DateTimeOffset DecidedAt);

/// <summary>The optional startup view: whether it is enabled, where that came from,
/// and when it changed.</summary>
public sealed record StartupSnapshot(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("changedAt")] DateTimeOffset ChangedAt);

/// <summary>The cleanup reminder mode and its times.</summary>
public sealed record CleanupRemindersSnapshot(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("times")] IReadOnlyList<string> Times);
