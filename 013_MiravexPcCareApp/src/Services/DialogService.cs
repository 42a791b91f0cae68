using Microsoft.Win32;
using System.Windows;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// Native message boxes, folder pickers and save dialog. Dialogs are owned by the main window
/// when it is visible so they centre on it, and fall back to top-level otherwise.
/// WPF <see cref="MessageBox"/> is acceptable here unlike the MVVM rule for ViewModels —
/// it is native UI, not view logic, and is wrapped rather than referenced.
/// </summary>
public sealed class DialogService : IDialogService
{
    private static Window? Owner
    {
        get
        {
            var window = Application.Current?.MainWindow;
            // A hidden or minimised-to-tray main window is not used as owner, so the dialog still
            // appears on its own instead of behind an invisible parent.
            return window is { IsVisible: true } ? window : null;
        }
    }

    public bool Confirm(string title, string message)
    {
        // The default button is No, so Enter or an accidental keypress never confirms.
        var result = Owner is { } owner
            ? MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            : MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    public void Inform(string title, string message)
    {
        if (Owner is { } owner)
        {
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    public IReadOnlyList<string> PickFolders(string title)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = true };
        // Cancel or closing the picker gives an empty list rather than null, so callers can
        // iterate without a check.
        return dialog.ShowDialog(Owner) == true ? dialog.FolderNames : [];
    }

    public string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        return dialog.ShowDialog(Owner) == true ? dialog.FolderName : null;
    }

    public string? PickSaveFile(string title, string defaultFileName, string filter)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = defaultFileName,
            Filter = filter,
            AddExtension = true,
            OverwritePrompt = true
        };
        // OverwritePrompt makes the user confirm before an existing file is returned; null means
        // cancelled.
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }
}
