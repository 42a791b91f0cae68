using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Miravex.PcCare.Licensing;

/// <summary>An account's trial standing.</summary>
/// <remarks>Status: <c>eligible</c> (signed in, nothing to report) / <c>active</c> (running) / <c>expired</c>
/// (ended unconverted). <c>problem</c> names a recoverable stall — <c>"stalled"</c> or <c>"failed"</c>.
/// <c>started</c> (the start result) and <c>message</c> (a user-facing note) are optional.</remarks>
public sealed record TrialInfo(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("startedAt")] long? StartedAt = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("expiresAt")] long? ExpiresAt = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("reason")] string? Reason = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("started")] bool? Started = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("problem")] string? Problem = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("message")] string? Message = null)
{
    /// <summary>
    /// Compares exactly, so only a lowercase "active" counts; any other casing or an unknown status
    /// reads as not active.
    /// </summary>
    public bool IsActive => Status == "active";

    /// <summary>
    /// Also case-sensitive. A signed-in account reports "eligible" when there is nothing else to
    /// say, so this alone does not mean a trial can start.
    /// </summary>
    public bool IsEligible => Status == "eligible";

    /// <summary>The trial's expiry as an instant, read from the unix-seconds <see cref="ExpiresAt"/>. Null when there
    /// is no expiry.</summary>
    public DateTimeOffset? ExpiresAtTime => ExpiresAt is { } secs ? DateTimeOffset.FromUnixTimeSeconds(secs) : null;
}

/// <summary>One age group's age-band update.</summary>
public sealed record AgeGroupUpdate(string? Value);
/// <summary>Answer to a code request.</summary>
public sealed record CodeSentResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds,
    [property: System.Text.Json.Serialization.JsonPropertyName("resendAfterSeconds")] int ResendAfterSeconds);

/// <summary>Result of a verified code.</summary>
/// <param name="Trial">The account's trial, when the server reports one with this verification; otherwise null.</param>
public sealed record VerifyResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("sessionToken")] string SessionToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("account")] AccountProfile Account,
    [property: System.Text.Json.Serialization.JsonPropertyName("existing")] bool Existing,
    [property: System.Text.Json.Serialization.JsonPropertyName("trial")] TrialInfo? Trial = null);

/// <summary>
/// Account subscription standing. <see cref="Status"/>: <c>none</c> / <c>active</c> / <c>past_due</c> / <c>canceled</c>.
/// </summary>
/// <param name="CheckoutPending">The server has an unfinished checkout for this account — a payment was started but
/// the new subscription has not landed yet.</param>
/// <param name="Trial">The account's trial standing. Null from a server without trials, or when the
/// account has never had one.</param>
public sealed record AccountSubscription(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("currentPeriodEnd")] long? CurrentPeriodEnd,
    [property: System.Text.Json.Serialization.JsonPropertyName("cancelAtPeriodEnd")] bool CancelAtPeriodEnd,
    [property: System.Text.Json.Serialization.JsonPropertyName("checkoutPending")] bool CheckoutPending,
    [property: System.Text.Json.Serialization.JsonPropertyName("trial")] TrialInfo? Trial = null);

/// <summary>
/// The signed-in account bundle — profile plus subscription.
/// </summary>
public sealed record AccountResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("account")] AccountProfile Account,
    [property: System.Text.Json.Serialization.JsonPropertyName("subscription")] AccountSubscription Subscription);
