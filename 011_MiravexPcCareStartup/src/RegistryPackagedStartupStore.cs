/*
 * Reads and writes the State DWORD of one packaged-app startup task under the current user's
 * SystemAppData key. ReadState returns null when the key is missing, the value is not a DWORD, or
 * access fails; WriteState only updates an existing record.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Miravex.PcCare.Startup;

public sealed class RegistryPackagedStartupStore : IPackagedStartupStore
{
    public const string SystemAppDataKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    public int? ReadState(string packageFamilyName, string taskId)
    {
        try
        {
            using var record = Registry.CurrentUser.OpenSubKey($@"{SystemAppDataKey}\{packageFamilyName}\{taskId}");
            return record?.GetValue("State") is int state ? state : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Unreadable counts as unknown, not as off.
            return null;
        }
    }

    public void WriteState(string packageFamilyName, string taskId, int state)
    {
        // The key is opened writable and never created; a missing record throws, and errors from
        // opening or SetValue propagate to the caller.
        using var record = Registry.CurrentUser.OpenSubKey($@"{SystemAppDataKey}\{packageFamilyName}\{taskId}", true)
            ?? throw new InvalidOperationException("Windows has no startup record for this app.");
        record.SetValue("State", state, RegistryValueKind.DWord);
    }
}
