namespace Miravex.PcCare.Controls;

/// <summary>
/// A 0–100 percent level (volume or brightness) as Windows reported it. Level is null when it couldn't be read;
/// IsMuted is null where there is no mute (brightness) or it couldn't be read.
/// </summary>
public sealed record LevelStatus(ControlAvailability Availability, int? Level, bool? IsMuted, string Detail)
{
    /// <summary>Only an Available level is changed; the rest are explained through PcControls.Explain.</summary>
    public bool CanChange => Availability == ControlAvailability.Available;
}
