namespace Miravex.PcCare.App.ViewModels;

public sealed partial class RadioCard
{
    /// <summary>Whether Windows has said whether the radio is on; until then the card shows its state in words.</summary>
    public bool IsKnown => Status.IsOn is not null;
}
