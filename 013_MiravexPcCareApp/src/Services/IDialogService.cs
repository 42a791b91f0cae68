using System.Collections.Generic;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// Shows modal dialogs and returns the user's choice.
/// ViewModels call this instead of creating Windows directly.
/// </summary>
public interface IDialogService
{
    /// <summary>Returns true if the user confirms, false if cancelled.</summary>
    bool Confirm(string title, string message);

    /// <summary>Shows an informational message box.</summary>
    void Inform(string title, string message);

    /// <summary>Shows a folder-selection dialog and returns all chosen paths (empty if cancelled).</summary>
    IReadOnlyList<string> PickFolders(string title);

    /// <summary>Shows a single-folder picker, returns null if cancelled.</summary>
    string? PickFolder(string title);

    /// <summary>Shows a save dialog and returns the chosen file path, or null if cancelled.</summary>
    string? PickSaveFile(string title, string defaultFileName, string filter);
}
