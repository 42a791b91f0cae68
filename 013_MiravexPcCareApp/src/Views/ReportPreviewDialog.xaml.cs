using System.Windows;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.App.Views;

/// <summary>
/// Shows a plain-text report exactly as it will be saved, with one checkbox that re-renders it (for
/// example, whether the computer name is included), and saves it where the person chooses.
/// </summary>
public partial class ReportPreviewDialog : Window
{
    private readonly Func<bool, string> _render;
    private readonly string _suggestedFileName;
    private readonly IDialogService _dialogs;
    private readonly IAppLog _log;

    public ReportPreviewDialog(string title, Func<bool, string> render, string includeLabel, string suggestedFileName,
        IDialogService dialogs, IAppLog log)
    {
        InitializeComponent();
        DialogScale.Apply(this);
        _render = render;
        _suggestedFileName = suggestedFileName;
        _dialogs = dialogs;
        _log = log;

        Title = title;
        Heading.Text = title;
        // Unchecked to start, so the preview opens on the version with less in it.
        IncludeBox.Content = includeLabel;
        Preview.Text = render(false);

        Window? owner = Application.Current?.MainWindow;
        // A hidden or absent main window is never made the owner.
        Owner = owner is { IsVisible: true } ? owner : null;
        Loaded += (_, _) => Preview.Focus();
    }

    /// <summary>Where the report was saved; stays null when the person cancels or saving fails.</summary>
    public string? SavedPath { get; private set; }

    private void Include_Changed(object sender, RoutedEventArgs e) => Preview.Text = _render(IncludeBox.IsChecked == true);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var path = _dialogs.PickSaveFile(Title, _suggestedFileName, "Text file (*.txt)|*.txt");
        if (path is null)
        {
            return;
        }

        try
        {
            // The text shown is the text saved, so it is taken from the preview rather than rendered again.
            File.WriteAllText(path, Preview.Text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("The report couldn't be saved: " + ex.Message);
            _dialogs.Inform("Couldn't save", $"PC Care couldn't save the file: {ex.Message}");
            return;
        }

        SavedPath = path;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
