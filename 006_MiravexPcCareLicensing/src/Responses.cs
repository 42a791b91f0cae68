/*
 * Immutable records that System.Text.Json binds JSON response bodies to through their
 * constructors. The property: target puts each JsonPropertyName on the generated property, so
 * camelCase JSON members map to PascalCase names. PlanInfo nests an optional PlanSavings, and
 * PlansResponse wraps a list of PlanInfo.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Miravex.PcCare.Licensing;

/// <summary>
/// LicenseKey is nullable, so callers must allow a Status that arrives without a key.
/// </summary>
public sealed record ClaimResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("licenseKey")] string? LicenseKey);

/// <summary>
/// The same single url member as CheckoutResponse, without the reused flag.
/// </summary>
public sealed record UrlResponse(
    [property: JsonPropertyName("url")] string? Url);

/// <summary>
/// If the JSON omits reused, the constructor parameter gets its default, so Reused reads false.
/// </summary>
public sealed record CheckoutResponse(
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("reused")] bool Reused);

/// <summary>
/// Label and Savings have null defaults, so JSON without those members still binds.
/// </summary>
public sealed record PlanInfo(
    [property: JsonPropertyName("planId")] string PlanId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("amount")] long Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("interval")] string Interval,
    [property: JsonPropertyName("intervalCount")] int IntervalCount,
    [property: JsonPropertyName("display")] string Display,
    [property: JsonPropertyName("renewal")] string Renewal,
    [property: JsonPropertyName("cancellation")] string Cancellation,
    [property: JsonPropertyName("taxMayApply")] bool TaxMayApply,
    // Optional card badge; null when absent.
    [property: JsonPropertyName("label")] string? Label = null,
    // Optional savings chip; null when absent.
    [property: JsonPropertyName("savings")] PlanSavings? Savings = null);

/// <summary>
/// Reached only through PlanInfo.Savings, which stays null when the savings member is absent.
/// </summary>
public sealed record PlanSavings(
    [property: JsonPropertyName("percent")] int Percent,
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("basis")] string Basis);

// Internal: only the licensing stack materialises the plan list; the serialized member is
// still `plans`.
internal sealed record PlansResponse(
    [property: JsonPropertyName("plans")] List<PlanInfo> Plans);

// Server-backed account profile.
public sealed record AccountProfile(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("marketingEmailOptIn")] bool MarketingEmailOptIn,
    // Server-held age band; null when the server does not send it.
    [property: JsonPropertyName("ageGroup")] string? AgeGroup = null);
