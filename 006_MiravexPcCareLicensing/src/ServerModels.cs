using System.Text.Json.Serialization;

namespace Miravex.PcCare.Licensing;

/// <summary>The state of a license as the server reports it.</summary>
public sealed record LicenseSummary(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("currentPeriodEnd")] long? CurrentPeriodEnd,
    [property: JsonPropertyName("cancelAtPeriodEnd")] bool CancelAtPeriodEnd,
    [property: JsonPropertyName("devicesUsed")] int DevicesUsed,
    [property: JsonPropertyName("maxDevices")] int MaxDevices,
    [property: JsonPropertyName("plan")] LicensePlan? Plan = null);

/// <summary>
/// The subscription's billing interval.
/// </summary>
/// <param name="Display">For example <c>Monthly</c>.</param>
/// <param name="Interval">For example <c>month</c>.</param>
public sealed record LicensePlan(
    [property: JsonPropertyName("display")] string Display,
    [property: JsonPropertyName("interval")] string Interval);

/// <summary>
/// The result of activating a code or renewing a stored token.
/// </summary>
/// <param name="DeviceCredential">Absent where the server sends none.</param>
public sealed record ActivationResponse(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("license")] LicenseSummary License,
    [property: JsonPropertyName("deviceCredential")] string? DeviceCredential = null);

/// <summary>
/// Identifies the device to the licensing service.
/// </summary>
public sealed record DeviceProof(string DeviceHash, string? PreviousDeviceHash = null, string? Credential = null, string? Label = null);
