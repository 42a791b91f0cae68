using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Miravex.PcCare.Security.Execution;

/// <summary>
/// Windows' own answers about where things are: the system folders, and the Defender service's
/// registered program from the registry.
/// </summary>
/// <remarks>
/// The Windows, ProgramData and Program Files folders come from
/// <see cref="Environment.GetFolderPath(Environment.SpecialFolder)"/>.
/// </remarks>
public sealed class WindowsSystemLocations : ISystemLocations
{
    public string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public string? ProgramFiles64
    {
        // A 32-bit process on 64-bit Windows is redirected: Program Files means Program Files (x86)
        // to it, so it has no path to the 64-bit folder here.
        get => !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem
            ? null
            : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    }

    public bool Is64BitProcess => Environment.Is64BitProcess;

    public bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

    public string? DefenderServiceImagePath
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WinDefend");
                // The value is read unexpanded so that a path with %variables% reaches the locator
                // as it stands and is refused there.
                return key?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            }
            catch (Exception exception) when (
                exception is SecurityException or UnauthorizedAccessException or IOException)
            {
                // A key that can't be read counts as no service path, and the locator then
                // searches only the fixed folders.
                return null;
            }
        }
    }

    public bool FileExists(string path) => File.Exists(path);

    public bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If it can't be inspected it can't be trusted, and treating it as a link refuses it
            // rather than starting something of unknown shape.
            return true;
        }
    }

    public IEnumerable<string> GetDirectories(string path)
    {
        try
        {
            // A missing or unreadable platform root gives no candidates instead of throwing.
            return Directory.Exists(path) ? Directory.GetDirectories(path) : Array.Empty<string>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }
}
