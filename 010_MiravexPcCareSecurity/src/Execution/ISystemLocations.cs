namespace Miravex.PcCare.Security.Execution;

/// <summary>Collects the environment/filesystem facts the executable verifier and locator depend on, so the
/// path-containment and locating logic can be exercised against a temporary directory without a real Defender
/// install or a 64-bit OS.</summary>
public interface ISystemLocations
{
    string WindowsDirectory { get; }
    string ProgramData { get; }
    string? ProgramFiles64 { get; }
    /// <summary>
    /// Kept apart from the OS flag: a 32-bit process on 64-bit Windows reports false here and true
    /// below, and sees a redirected file system.
    /// </summary>
    bool Is64BitProcess { get; }
    bool Is64BitOperatingSystem { get; }

    /// <summary>The registered service image path for WinDefend (Defender's antimalware engine service), or null
    /// if the registry/service can't be read.</summary>
    string? DefenderServiceImagePath { get; }

    bool FileExists(string path);
    bool IsReparsePoint(string path);
    IEnumerable<string> GetDirectories(string path);
}
