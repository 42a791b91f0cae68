/*
 * Code-behind that only builds the page from its XAML markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace Miravex.PcCare.App.Views.Pages;

public partial class CheckMyPcPage : UserControl
{
    public CheckMyPcPage() => InitializeComponent();
}
