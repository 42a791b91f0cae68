using System.Text.Json.Serialization;

namespace Miravex.PcCare.Messaging;

/// <summary>The effective support display — a projection of the effective configuration at
/// response time. Display remains distinct from the eligibility truth the
/// server uses to license a cleanup, so this record carries the shop's scope statement for every
/// request source. Schedule and additional help are the display-only block:
/// <para>
/// <see cref="Schedule"/> is a label projection, not truth — it cannot gate any action and the
/// client must not infer one from it. When a remote-help override is in force and the effective
/// intent is neither <c>Ask</c> nor <c>Auto</c>, the server substitutes the secure default for this
/// field so the displayed schedule agrees with agent behavior; the operator's stated schedule is
/// preserved in <see cref="AdditionalHelp"/> when the override carries one.
/// </para>
/// </summary>
public sealed record SupportConfigDto(
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("owner")] string? Owner,
    [property: JsonPropertyName("hours")] string Hours,
    [property: JsonPropertyName("scope")] string Scope,
    [property: JsonPropertyName("free")] bool Free,
    [property: JsonPropertyName("charges")] string? Charges,
    [property: JsonPropertyName("verified")] bool Verified,
    [property: JsonPropertyName("schedule")] SupportScheduleDto? Schedule = null,
    [property: JsonPropertyName("additionalHelp")] AdditionalHelpDto? AdditionalHelp = null);
