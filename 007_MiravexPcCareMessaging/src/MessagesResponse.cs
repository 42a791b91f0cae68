using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Miravex.PcCare.Messaging;

/// <summary>The messages delivery and its withdrawal signal.</summary>
public sealed record MessagesResponse(
    [property: JsonPropertyName("messages")] IReadOnlyList<CampaignMessage> Messages,
    [property: JsonPropertyName("withdrawn")] IReadOnlyList<string> Withdrawn,
    [property: JsonPropertyName("pollAfterSeconds")] int PollAfterSeconds,
    [property: JsonPropertyName("placements")] IReadOnlyList<PlacementMessage>? Placements = null,
    [property: JsonPropertyName("refreshWhileOpenSeconds")] int? RefreshWhileOpenSeconds = null);
