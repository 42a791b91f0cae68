using System.Windows;
using Miravex.PcCare.App.ViewModels;

namespace Miravex.PcCare.App.Views;

/// <summary>
/// The Security page's results window: the latest scan or MRT outcome, MRT's own account of its last
/// run, and Microsoft Defender's detection history. Read-only; everything shown comes from the page.
/// </summary>
public partial class ResultsDialog : Window
{
    public ResultsDialog(SecurityToolsViewModel viewModel)
    {
        InitializeComponent();
        DialogScale.Apply(this);
        DataContext = viewModel;

        Window? owner = Application.Current?.MainWindow;
        // A hidden or absent main window is never made the owner.
        Owner = owner is { IsVisible: true } ? owner : null;
        Loaded += (_, _) => CloseButton.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
