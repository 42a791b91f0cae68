using System;
using System.Text.Json.Serialization;

namespace Miravex.PcCare.Messaging;

/// <summary>One message from the server. <see cref="Channel"/> is one of <see cref="MessageChannels"/>.</summary>
public sealed record CampaignMessage(
    [property: JsonPropertyName("campaignId")] string CampaignId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("promotional")] bool Promotional,
    [property: JsonPropertyName("test")] bool Test,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("image")] MessageImage? Image,
    [property: JsonPropertyName("primaryAction")] MessageAction? PrimaryAction,
    [property: JsonPropertyName("dismissLabel")] string? DismissLabel,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("advertiser")] string? Advertiser = null);

/// <summary>An https image; the card decodes it at most 640 pixels wide. Position is
/// <c>left</c>, <c>right</c>, <c>top</c>, <c>bottom</c> or null for centred.</summary>
public sealed record MessageImage(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("altText")] string? AltText = null,
    [property: JsonPropertyName("showWhole")] bool ShowWhole = false,
    [property: JsonPropertyName("position")] string? Position = null);

/// <summary>A message's button: an <c>app:</c> page or an https address on an allowed host.</summary>
public sealed record MessageAction(
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("destination")] string Destination);
