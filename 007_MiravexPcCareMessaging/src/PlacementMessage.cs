using System;
using System.Text.Json.Serialization;

namespace Miravex.PcCare.Messaging;

/// <summary>A sponsor placement shipped to the browser, where the trusted rendering layer
/// transforms it into a presentation-time message.</summary>
/// <remarks>
/// Deliberately carries the slot, placement state label and advertiser — a trusted client
/// renderer is the only consumer — while a <see cref="CampaignMessage"/> never does. The
/// positional fields keep the field-for-field transform in <see cref="AsMessage"/> applying to
/// any material field added later.
/// </remarks>
public sealed record PlacementMessage(
    [property: JsonPropertyName("campaignId")] string CampaignId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("promotional")] bool Promotional,
    [property: JsonPropertyName("test")] bool Test,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("image")] MessageImage Image,
    [property: JsonPropertyName("primaryAction")] MessageAction PrimaryAction,
    [property: JsonPropertyName("dismissLabel")] string DismissLabel,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("slot")] string Slot,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("advertiser")] string? Advertiser = null)
{
    /// <summary>Projects the placement as the message the presentation-time display rules gate
    /// next; kind is the distinguishing field and is set only here.</summary>
    /// <remarks>
    /// New <see cref="CampaignMessage"/> members must be added to the projection below — an
    /// unset member silently defaults, which is a release blocker for a material field.
    /// </remarks>
    public CampaignMessage AsMessage() => new(
        CampaignId, Version, "placement", Category, Promotional, Test,
        Title, Body, Image, PrimaryAction, DismissLabel, ExpiresAt, Advertiser);
}
