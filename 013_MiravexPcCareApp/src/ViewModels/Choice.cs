/*
 * Pairs a display label with a value; ToString returns the label.
 */
namespace Miravex.PcCare.App.ViewModels;

public sealed record Choice<T>(string Label, T Value)
{
    public override string ToString() => Label;
}
