namespace Miravex.PcCare.Controls;

/// <summary>
/// One radio's state as Windows reported it. IsOn is null when Windows didn't say which state it is in.
/// </summary>
public sealed record ToggleStatus(ControlAvailability Availability, bool? IsOn, string Detail)
{
    /// <summary>Only an Available switch is acted on; the rest are explained through PcControls.Explain.</summary>
    public bool CanChange => Availability == ControlAvailability.Available;
}
