using System.Windows.Controls;

namespace Miravex.PcCare.App.Views.Pages;

public partial class SecurityToolsPage : UserControl
{
    public SecurityToolsPage()
    {
        InitializeComponent();

        // Five facts across, not five one-column cards: 2 under 620px, 3 under 900px.
        SizeChanged += (_, e) => StatusFacts.Columns =
            e.NewSize.Width < 620 ? 2 : e.NewSize.Width < 900 ? 3 : 5;
    }
}
