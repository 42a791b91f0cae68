using System.Text.Json;

namespace Miravex.PcCare.Core.Configuration;

/// <summary>
/// The product's shipped settings (product.json): names, plans, links, the server's base address,
/// the licence public key and the update rules. A missing field fails the load.
/// </summary>
public sealed record ProductConfiguration
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public required string ProductName { get; init; }
    public required string PublisherName { get; init; }
    public required string SubscriptionPlanName { get; init; }
    public required string PriceSummary { get; init; }
    public required int TrialDays { get; init; }
    public required IReadOnlyList<PlanOption> Plans { get; init; }
    public required string ApiBaseUrl { get; init; }
    public required string WebsiteUrl { get; init; }
    public required string PrivacyPolicyUrl { get; init; }
    public required string TermsUrl { get; init; }
    public required string SupportEmail { get; init; }
    public required SupportPhoneConfiguration SupportPhone { get; init; }
    public required string LicensePublicKeyPem { get; init; }
    public required string UpdateManifestUrl { get; init; }
    public required IReadOnlyList<string> AllowedUpdateHosts { get; init; }
    public required bool RequireSignedUpdates { get; init; }
    public string? ExpectedUpdateSignerSubject { get; init; }

    /// <summary>Reads product.json; throws JsonException when a required field is missing or malformed.</summary>
    public static ProductConfiguration Load(Stream stream)
    {
        return JsonSerializer.Deserialize<ProductConfiguration>(stream, Options)
            ?? throw new JsonException("product.json is empty.");
    }
}
