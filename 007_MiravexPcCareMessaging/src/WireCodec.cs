/*
 * Immutable records that System.Text.Json maps to and from camelCase JSON fields through the
 * JsonPropertyName attribute on each positional property; they carry no logic and share no state.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Miravex.PcCare.Messaging;

public sealed record EventsResponse(
    [property: JsonPropertyName("accepted")] int Accepted,
    [property: JsonPropertyName("duplicates")] int Duplicates,
    [property: JsonPropertyName("rejected")] int Rejected);

public sealed record RegisterResponse(
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("installationToken")] string InstallationToken);

/// <summary>
/// Both members are nullable, so a payload that lacks support or serverTime deserializes with them
/// left null.
/// </summary>
public sealed record AppConfigResponse(
    [property: JsonPropertyName("support")] SupportConfigDto? Support,
    [property: JsonPropertyName("serverTime")] DateTimeOffset? ServerTime);

/// <summary>
/// Days, Opens and Closes stay raw values with no parsing or range checks here, so consumers must
/// validate them.
/// </summary>
public sealed record SupportScheduleDto(
    [property: JsonPropertyName("timeZone")] string? TimeZone,
    [property: JsonPropertyName("days")] IReadOnlyList<int>? Days,
    [property: JsonPropertyName("opens")] string? Opens,
    [property: JsonPropertyName("closes")] string? Closes);

public sealed record AdditionalHelpDto(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("heading")] string? Heading,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("charges")] string? Charges);

/// <summary>
/// OccurredAt is not nullable, so an absent occurredAt deserializes to the DateTimeOffset default
/// instead of null.
/// </summary>
public sealed record ReminderEventDto(
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("occurredAt")] DateTimeOffset OccurredAt);
