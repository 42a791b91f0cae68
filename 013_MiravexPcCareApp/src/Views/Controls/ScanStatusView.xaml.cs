/*
 * Code-behind that only loads the control's markup and adds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using Miravex.PcCare.App.Mvvm;

namespace Miravex.PcCare.App.Views.Controls;

public partial class ScanStatusView : UserControl
{
    public ScanStatusView()
    {
        InitializeComponent();
    }
}
