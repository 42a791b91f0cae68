using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Data;
using Miravex.PcCare.App.ViewModels;

namespace Miravex.PcCare.App;

/// <summary>
/// The main window: the sidebar of pages, the page host with its lock screen, and the update and
/// reminder banners. Closing it only hides it; the program stays in the notification area until Exit.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Below this width the sidebar shows only its icons.</summary>
    private const double CompactBelow = 900;

    private bool _exiting;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // The sidebar lists the pages under their group headings.
        CollectionViewSource.GetDefaultView(viewModel.Pages).GroupDescriptions
            .Add(new PropertyGroupDescription(nameof(PageViewModel.Group)));

        SizeChanged += (_, _) => viewModel.IsCompactNav = ActualWidth < CompactBelow;

        // Every status message is also raised to screen readers, shown or quiet.
        viewModel.Status.Announced += (_, _) => Dispatcher.BeginInvoke(() =>
            UIElementAutomationPeer.CreatePeerForElement(StatusText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged));
    }

    /// <summary>Lets the window close for good, when the program exits.</summary>
    public void CloseForExit()
    {
        _exiting = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The close button sends the program to the notification area; Exit there ends it.
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }
}
