/*
 * Code-behind for a browser cleanup page that only loads its markup.
 */
using System.Windows.Controls;

namespace Miravex.PcCare.App.Views.Pages;

public partial class BrowserCleanupPage : UserControl
{
    public BrowserCleanupPage()
    {
        InitializeComponent();
    }
}
