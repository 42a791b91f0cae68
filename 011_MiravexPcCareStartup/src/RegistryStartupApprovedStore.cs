/*
 * Reads and writes StartupApproved switches: Read opens the given hive's 64-bit view read-only and
 * decodes the item's bytes via StartupApprovedValue, while Write stores freshly encoded bytes
 * under the current user.
 */
using Microsoft.Win32;

namespace Miravex.PcCare.Startup;

/// <summary>
/// Switches under Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved. A denied read reports
/// no value instead of failing.
/// </summary>
public sealed class RegistryStartupApprovedStore : IStartupApprovedStore
{
    public const string BaseKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    public bool? Read(RegistryHive hive, string list, string itemKey)
    {
        try
        {
            using var host = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = host.OpenSubKey($@"{BaseKey}\{list}", writable: false);
            // A missing list key leaves key null, so a missing key or a missing value yields null
            // rather than an error.
            return StartupApprovedValue.IsEnabled(key?.GetValue(itemKey) as byte[]);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public void Write(string list, string itemKey, bool enabled, DateTimeOffset now)
    {
        // CreateSubKey creates the list key when absent; the hive is always CurrentUser, whatever
        // hive Read was given.
        using var key = Registry.CurrentUser.CreateSubKey($@"{BaseKey}\{list}", writable: true)!;
        key.SetValue(itemKey, StartupApprovedValue.Encode(enabled, now), RegistryValueKind.Binary);
    }
}
