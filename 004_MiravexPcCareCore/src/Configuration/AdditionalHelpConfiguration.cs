/*
 * Text and a switch for an offer of further help. It shows by default, and Charges has no default
 * text.
 */
namespace Miravex.PcCare.Core.Configuration;

public sealed record AdditionalHelpConfiguration
{
    public bool Enabled { get; init; } = true;

    public string? Heading { get; init; } = "Need help with other computer problems?";

    public string? Description { get; init; } =
        "Talk to our team about troubleshooting your computer.";

    public string? Charges { get; init; }
}
