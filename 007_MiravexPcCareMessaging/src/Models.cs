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
    AgreementSnapshot? Agreement,
    OffersChoiceSnapshot? OffersChoice,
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

/// <summary>The legal documents accepted on this PC and when, as reported to the server.</summary>
public sealed record AgreementSnapshot(
    [property: JsonPropertyName("licenseAgreementVersion")] string? LicenseAgreementVersion,
    [property: JsonPropertyName("termsVersion")] string? TermsVersion,
    [property: JsonPropertyName("privacyPolicyVersion")] string? PrivacyPolicyVersion,
    [property: JsonPropertyName("acceptedAt")] DateTimeOffset? AcceptedAt,
    [property: JsonPropertyName("refundPolicyVersion")] string? RefundPolicyVersion);

/// <summary>The offers choice: whether offers are on, when and where it was chosen, and the wording shown.</summary>
public sealed record OffersChoiceSnapshot(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("chosenAt")] DateTimeOffset ChosenAt,
    [property: JsonPropertyName("wordingVersion")] string WordingVersion,
    [property: JsonPropertyName("source")] string Source);

/// <summary>The reminder settings view sent as <c>reminders</c>.</summary>
public sealed record ReminderSettingsSnapshot(
    [property: JsonPropertyName("optionalOff")] bool OptionalOff,
    [property: JsonPropertyName("cleanupReminders")] CleanupRemindersSnapshot CleanupReminders,
    [property: JsonPropertyName("trialNoticesPerDay")] int TrialNoticesPerDay,
    [property: JsonPropertyName("supportReminders")] bool SupportReminders,
    [property: JsonPropertyName("doNotDisturb")] DoNotDisturbSnapshot? DoNotDisturb,
    [property: JsonPropertyName("hidePaidOffers")] bool HidePaidOffers);

/// <summary>Whether do-not-disturb is on, what turned it on, and when.</summary>
public sealed record DoNotDisturbSnapshot(
    [property: JsonPropertyName("on")] bool On,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("changedAt")] DateTimeOffset? ChangedAt);
