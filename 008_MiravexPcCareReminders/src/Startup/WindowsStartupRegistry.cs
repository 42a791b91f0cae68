/*
 * Reads, writes and deletes named values in the current user's Run key, and asks a separate
 * approved-list store whether Windows has switched an entry off; reading and deleting do nothing
 * when the key is missing.
 */
using Microsoft.Win32;
using Miravex.PcCare.Startup;

namespace Miravex.PcCare.Reminders.Startup;

/// <summary>
/// The current user's <c>Run</c> key, and Windows' own approved list beside it.
/// </summary>
public sealed class WindowsStartupRegistry : IStartupRegistry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly RegistryStartupApprovedStore _approved = new();

    public string? GetRunValue(string name)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        // Read as written: an expandable value keeps its %variables%.
        return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    public void SetRunValue(string name, string command)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        key.SetValue(name, command, RegistryValueKind.String);
    }

    public void DeleteRunValue(string name)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing key or value is not an error, so disabling something never enabled does
        // nothing.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    /// <summary>
    /// StartWithWindows reads only false as switched off, so a null answer counts as on.
    /// </summary>
    public bool? IsApprovedByWindows(string name) =>
        _approved.Read(RegistryHive.CurrentUser, "Run", name);
}
