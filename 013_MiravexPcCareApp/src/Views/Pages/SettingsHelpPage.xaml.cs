/*
 * Code-behind that only builds the page from its XAML markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Miravex.PcCare.App.Views.Pages;

public partial class SettingsHelpPage : UserControl
{
    public SettingsHelpPage() => InitializeComponent();
}
