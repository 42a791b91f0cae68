using System;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// OS-shell actions a ViewModel needs but must not call directly.
/// </summary>
public interface IShellService
{
    /// <summary>Opens a URL in the default browser. Returns false if it failed.</summary>
    bool OpenUrl(Uri url);

    /// <summary>
    /// Reveals an existing file (or its folder) in Explorer. Returns false
    /// if the file does not exist or Explorer could not be launched.
    /// </summary>
    bool RevealInExplorer(string filePath);

    /// <summary>Opens a folder in Explorer. Returns false if it could not be launched.</summary>
    bool OpenFolder(string folderPath);

    /// <summary>Opens the native Windows Startup (Autostart) settings page.</summary>
    bool OpenStartupSettings();

    /// <summary>Opens the native Windows notification settings page.</summary>
    bool OpenNotificationSettings();

    /// <summary>Opens the native Windows Security page.</summary>
    bool OpenWindowsSecurity();

    /// <summary>Opens any Windows settings URI, e.g. ms-settings:startupapps.</summary>
    bool OpenSettingsPage(string page);

    /// <summary>Starts a program, optionally with one argument.</summary>
    bool StartProgram(string programPath, string? argument = null);

    /// <summary>True when this PC can dial an ordinary phone-number URI.</summary>
    bool CanStartCall();

    /// <summary>Opens the default calling app with the number; does not complete the call.</summary>
    bool StartCall(string phoneNumber);
}
