using System;

namespace Miravex.PcCare.Messaging;

/// <summary>A server message as kept on this PC, with what has happened to it.</summary>
public sealed record StoredMessage(CampaignMessage Message, StoredMessageState State)
{
    /// <summary>Not yet acted on, withdrawn or expired.</summary>
    public bool IsOpen(DateTimeOffset now) =>
        State is StoredMessageState.New or StoredMessageState.Shown && now < Message.ExpiresAt;
}

/// <summary>A placement as kept on this PC: the message, its slot and label, and whether the
/// customer has seen or hidden it.</summary>
public sealed record StoredPlacement(CampaignMessage Message, string Slot, string Label, bool Shown = false, bool Hidden = false);
