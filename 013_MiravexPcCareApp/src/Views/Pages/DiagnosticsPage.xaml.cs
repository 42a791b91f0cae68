using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Miravex.PcCare.App.ViewModels;

namespace Miravex.PcCare.App.Views.Pages;

public partial class DiagnosticsPage : UserControl
{
    private DiagnosticsViewModel? _viewModel;

    /// <summary>
    /// Below 880px wide the tabs stack, so the tab row needs more height (520 vs 250).
    /// </summary>
    private const double StackedBelowWidth = 880;

    private const double StackedTabsMinHeight = 520;
    private const double SideBySideTabsMinHeight = 250;

    public DiagnosticsPage()
    {
        InitializeComponent();

        // Detaching the old view model first keeps it from calling back into a page it no longer
        // backs.
        DataContextChanged += (_, _) => Attach(DataContext as DiagnosticsViewModel);
        // Unloading drops the subscription; a page loaded again re-attaches only when DataContext
        // changes.
        Unloaded += (_, _) => Attach(null);

        SizeChanged += (_, e) =>
        {
            // Height changes alone leave the stacked or side-by-side choice unchanged.
            if (e.WidthChanged) FitTabs(e.NewSize.Width);
        };
    }

    private void FitTabs(double width) =>
        TabsRow.MinHeight = width < StackedBelowWidth ? StackedTabsMinHeight : SideBySideTabsMinHeight;

    private void Attach(DiagnosticsViewModel? viewModel)
    {
        if (_viewModel is not null) _viewModel.FocusDetailsRequested -= OnFocusDetails;
        _viewModel = viewModel;
        if (_viewModel is not null) _viewModel.FocusDetailsRequested += OnFocusDetails;
    }

    /// <summary>
    /// Reached from the event row: land the reader at the top of the
    /// preview with the message ready to select and copy, rather than the
    /// keyboard cursor stranded wherever the list was.
    /// </summary>
    private void OnFocusDetails(object? sender, System.EventArgs e)
    {
        // Loaded priority lets the new event's details lay out before scrolling and focusing.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            DetailScroller.ScrollToTop();
            EventMessage.Focus();
        });
    }
}
