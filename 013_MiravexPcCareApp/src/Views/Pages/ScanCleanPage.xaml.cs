using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Miravex.PcCare.App.ViewModels;

namespace Miravex.PcCare.App.Views.Pages;

public partial class ScanCleanPage : UserControl
{
    /// <summary>
    /// Content comes from the XAML and its DataContext.
    /// </summary>
    public ScanCleanPage() => InitializeComponent();

    /// <summary>
    /// Space toggles every selected row; this covers the larger selection
    /// without binding a command into the row template.
    /// </summary>
    private void EligibleGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space) return;
        // Without a scan view model or grid, Space falls through to the grid's default handling.
        if (DataContext is not ScanCleanViewModel vm || sender is not DataGrid grid) return;

        vm.ToggleItems(grid.SelectedItems.OfType<ScanItemViewModel>());
        // Marking it handled stops the grid also toggling the focused row a second time.
        e.Handled = true;
    }
}
