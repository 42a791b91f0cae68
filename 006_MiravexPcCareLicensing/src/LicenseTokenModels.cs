namespace Miravex.PcCare.Licensing;

using System.Text.Json.Serialization;

/// <summary>The signed payload inside a license token, with short JSON property names.</summary>
public sealed record LicenseTokenPayload
{
    /// <summary>Token schema version.</summary>
    [JsonPropertyName("v")] public int Version { get; init; }

    /// <summary>
    /// Defaults to an empty string so a token without this field still deserialises as a non-null
    /// value.
    /// </summary>
    [JsonPropertyName("lid")] public string LicenseId { get; init; } = "";

    /// <summary>Hash of the device the token is locked to.</summary>
    [JsonPropertyName("dev")] public string DeviceHash { get; init; } = "";

    /// <summary>Server status string.</summary>
    [JsonPropertyName("st")] public string Status { get; init; } = "";

    /// <summary>Plan interval.</summary>
    [JsonPropertyName("plan")] public string Plan { get; init; } = "";

    /// <summary>Issued-at, Unix seconds UTC.</summary>
    [JsonPropertyName("iat")] public long IssuedAt { get; init; }

    /// <summary>Token expiry, Unix seconds UTC.</summary>
    [JsonPropertyName("exp")] public long ExpiresAt { get; init; }

    /// <summary>End of the current billing period, Unix seconds UTC.</summary>
    [JsonPropertyName("pe")] public long? CurrentPeriodEnd { get; init; }

    /// <summary>
    /// Missing in the JSON reads as false.
    /// </summary>
    [JsonPropertyName("cape")] public bool CancelAtPeriodEnd { get; init; }

    /// <summary>Timestamps as DateTimeOffset (UTC).</summary>
    public DateTimeOffset ExpiresAtTime => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);
    /// <summary>
    /// Converts to a UTC DateTimeOffset, e.g. 86400 becomes midnight UTC on the second day of 1970.
    /// </summary>
    public DateTimeOffset IssuedAtTime => DateTimeOffset.FromUnixTimeSeconds(IssuedAt);
    /// <summary>
    /// Null when the token has no "pe" instead of mapping to the Unix epoch.
    /// </summary>
    public DateTimeOffset? CurrentPeriodEndTime =>
        CurrentPeriodEnd is { } s ? DateTimeOffset.FromUnixTimeSeconds(s) : null;

    /// <summary>True when the payload grants in-app access (active, trialing, past_due, or trial).</summary>
    public bool GrantsAccess => Status is "active" or "trialing" or "past_due" or "trial";

    /// <summary>
    /// Only "trial" counts; "trialing" grants access but is not treated as a trial here.
    /// </summary>
    public bool IsTrial => Status == "trial";
}

/// <summary>The outcome of verifying a token locally, with its payload when one was read.</summary>
public sealed record TokenVerification(TokenCheck Result, LicenseTokenPayload? Payload);
