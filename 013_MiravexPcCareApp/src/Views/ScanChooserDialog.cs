/*
 * Shows a window describing an event, or the network panel when there is no event, alongside
 * Defender and Windows tool status, and records which scan the user picks. The constructor fills
 * every text from the context record and enables the scan buttons. Each button handler goes
 * through Choose, which stores the pick in Choice and then closes. Link handlers pass URLs to the
 * callback the caller supplied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Miravex.PcCare.Diagnostics.Events;
using Miravex.PcCare.App.ViewModels;

namespace Miravex.PcCare.App.Views;

/// <summary>
/// What to show the user about a scan: an event they're asking about, live Defender and Windows
/// tools state, and an optional search link. The network-panel shape carries no event and sets
/// <see cref="FromNetworkPanel"/>.
/// </summary>
public sealed record ScanChooserContext(
    WindowsEventEntry? Event,
    EventGuidance? Guidance,
    string? SearchUrl,
    bool FromNetworkPanel,
    bool DefenderCanScan,
    string DefenderStatus,
    bool MrtAvailable,
    string MrtStatus,
    string? BusyReason);

public partial class ScanChooserDialog : Window
{
    private readonly ScanChooserContext _context;
    private readonly Action<string> _openUrl;

    public ScanChooserDialog(ScanChooserContext context, Action<string> openUrl)
    {
        InitializeComponent();
        DialogScale.Apply(this);
        _context = context;
        _openUrl = openUrl;

        var mainWindow = Application.Current?.MainWindow;
        // An owner is attached only when a main window exists and is visible; otherwise the dialog
        // has none.
        Owner = mainWindow is not null && mainWindow.IsVisible ? mainWindow : null;

        if (context.Event is { } entry)
        {
            EventTitle.Text = $"{entry.Severity} · {entry.Log} log · {entry.Provider} · Event ID {entry.EventId}";
            // The conditional binds looser than +, so event data is appended only to the fallback
            // text. For example, data ["a","b"] adds " Event data: a | b".
            EventMessage.Text = entry.HasDescription
                ? entry.Description.Trim()
                : "Windows has no description for this event."
                + (entry.EventData.Count > 0 ? " Event data: " + string.Join(" | ", entry.EventData) : "");
            // Multi-line metadata is flattened onto one line by replacing each newline with " · ".
            EventMeta.Text = DiagnosticsViewModel.Metadata(entry).Replace("\n", " · ", StringComparison.Ordinal);
            Disclaimer.Text = "Windows errors and warnings do not necessarily indicate malware. "
                + "A security scan may not explain or resolve this event.";
            GuidanceText.Text = context.Guidance?.Summary
                ?? "PC Care doesn't have guidance for this kind of event, so it shows the event exactly as Windows recorded it, without interpretation.";
            // An empty array stands in for missing guidance, so the list never binds to null.
            GuidanceLinks.ItemsSource = context.Guidance?.Links ?? Array.Empty<GuidanceLink>();
        }
        else
        {
            // No event: drop the evidence and guidance panels, which only make sense next to a real event.
            EventPanel.Visibility = Visibility.Collapsed;
            GuidancePanel.Visibility = Visibility.Collapsed;
            // An event-less call that is not from the network panel reuses the event disclaimer.
            Disclaimer.Text = context.FromNetworkPanel
                ? "Microsoft Defender scans files on this PC. It doesn't scan or judge the remote addresses "
                + "in the connection list, and a connection isn't a sign of malware."
                : "Windows errors and warnings do not necessarily indicate malware. "
                + "A security scan may not explain or resolve this event.";
        }

        // Search_Click also checks for null, so a missing URL is guarded twice.
        SearchLink.Visibility = context.SearchUrl is null ? Visibility.Collapsed : Visibility.Visible;

        DefenderLine.Text = "Status: " + context.DefenderStatus;
        MrtLine.Text = context.MrtStatus;
        var busy = context.BusyReason;
        BusyLine.Text = busy ?? "";
        BusyLine.Visibility = busy is null ? Visibility.Collapsed : Visibility.Visible;
        // The three Defender buttons share one state. BusyReason "x" with DefenderCanScan true
        // still disables them all.
        QuickButton.IsEnabled = FullButton.IsEnabled = FolderButton.IsEnabled = busy is null && context.DefenderCanScan;
        // MRT depends only on busy and its own availability, not on Defender.
        MrtButton.IsEnabled = busy is null && context.MrtAvailable;

        Loaded += (_, _) => CloseButton.Focus();
    }

    /// <summary>
    /// Closing the window any way other than a button leaves this at None.
    /// </summary>
    public ScanChoice Choice { get; private set; } = ScanChoice.None;

    private void Choose(ScanChoice choice)
    {
        // Set before Close so the caller can read it once the window has closed.
        Choice = choice;
        Close();
    }

    private void Quick_Click(object sender, RoutedEventArgs e) => Choose(ScanChoice.QuickScan);
    private void Full_Click(object sender, RoutedEventArgs e) => Choose(ScanChoice.FullScan);
    private void Folder_Click(object sender, RoutedEventArgs e) => Choose(ScanChoice.FolderScan);
    private void Mrt_Click(object sender, RoutedEventArgs e) => Choose(ScanChoice.Mrt);

    private void Close_Click(object sender, RoutedEventArgs e) => Choose(ScanChoice.None);

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        // The URL comes from the button's Tag. Senders without a string Tag are ignored.
        if (sender is Button button && button.Tag is string url)
        {
            _openUrl(url);
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        if (_context.SearchUrl is { } url)
        {
            _openUrl(url);
        }
    }
}
