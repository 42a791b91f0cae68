using System;
using System.Collections.Generic;

namespace Miravex.PcCare.Messaging;

/// <summary>
/// What the messaging service keeps between runs, in <c>messages.json</c>: the stored messages and
/// placements, the events still to send, when to sync next, and what the server was last told.
/// </summary>
public sealed record MessagingState
{
    /// <summary>In the order the server last sent them.</summary>
    public IReadOnlyList<StoredMessage> Messages { get; init; } = [];

    public IReadOnlyList<StoredPlacement> Placements { get; init; } = [];

    public IReadOnlyList<PendingEvent> PendingEvents { get; init; } = [];

    /// <summary>"campaignId@version" of the messages already reported as invalid content.</summary>
    public IReadOnlyList<string> InvalidContent { get; init; } = [];

    public DateTimeOffset? NextSyncAt { get; init; }

    /// <summary>When a sync is due while the window is open; null means the same as NextSyncAt.</summary>
    public DateTimeOffset? NextRefreshAt { get; init; }

    public DateTimeOffset? LastSuccessfulSyncAt { get; init; }

    /// <summary>The plan reported in the last successful sync.</summary>
    public string? PlanAtLastSync { get; init; }

    /// <summary>The ChangedAt of the preferences the server last accepted.</summary>
    public DateTimeOffset? PreferencesSentAt { get; init; }

    /// <summary>SHA-256 of the account session this installation is linked to; null when unlinked.</summary>
    public string? LinkedSessionHash { get; init; }

    /// <summary>The last promotional campaign clicked, for checkout attribution.</summary>
    public string? AttributedCampaignId { get; init; }

    public DateTimeOffset? AttributedAt { get; init; }
}
