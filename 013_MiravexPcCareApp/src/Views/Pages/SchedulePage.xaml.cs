/*
 * Code-behind with no logic beyond loading the page's XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Miravex.PcCare.App.Views.Pages;

public partial class SchedulePage : UserControl
{
    public SchedulePage() => InitializeComponent();
}
