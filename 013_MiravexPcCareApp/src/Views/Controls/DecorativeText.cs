using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Miravex.PcCare.App.Views.Controls;

/// <summary>
/// TextBlock without a UI Automation peer, for purely decorative text.
/// </summary>
public sealed class DecorativeText : TextBlock
{
    /// <summary>
    /// Returning no peer removes the text from the automation tree entirely.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}
