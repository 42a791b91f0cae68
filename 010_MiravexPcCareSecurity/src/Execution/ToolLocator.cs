using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace Miravex.PcCare.Security.Execution;

/// <summary>
/// Where a named tool was found, or what stopped PC Care from running it.
/// </summary>
/// <remarks>
/// One or the other is set: a path to start, or a sentence that names what's in the way. The
/// sentence is meant to be shown to the person as it stands.
/// </remarks>
public sealed record ToolLocation(string? Path, string? Problem);

/// <summary>
/// Finds where Microsoft Defender keeps its engine, or that it isn't installed.
/// </summary>
/// <remarks>
/// Windows can keep more than one Defender folder: a newer one under
/// <c>%ProgramData%\Microsoft\Windows Defender\Platform\{version}</c> where the platform update
/// installed it, and the install's own folder under Program Files. The service's registry entry
/// names whichever one is running now.
/// </remarks>
public sealed class TrustedToolLocator
{
    public const string MpCmdRunFileName = "MpCmdRun.exe";
    public const string MrtFileName = "MRT.exe";

    private readonly ISystemLocations _system;

    public TrustedToolLocator(ISystemLocations system) => _system = system;

    private string PlatformRoot => Path.Combine(_system.ProgramData, "Microsoft", "Windows Defender", "Platform");

    private string? ProgramFilesDefender
    {
        get
        {
            var programFiles = _system.ProgramFiles64;
            return programFiles is null ? null : Path.Combine(programFiles, "Windows Defender");
        }
    }

    /// <summary>The Defender command-line tool.</summary>
    public ToolLocation FindMpCmdRun()
    {
        // The first candidate that exists and is not a reparse point wins, so a link in a
        // higher-priority folder falls through to the next.
        foreach (var directory in MpCmdRunCandidateDirectories())
        {
            var candidate = Path.Combine(directory, MpCmdRunFileName);
            if (_system.FileExists(candidate) && !_system.IsReparsePoint(candidate))
            {
                return new ToolLocation(candidate, null);
            }
        }
        return new ToolLocation(null, "Microsoft Defender's command-line tool (MpCmdRun.exe) wasn't found in its usual Windows folders.");
    }

    /// <summary>The folders that might hold the running Defender engine, where it's named first.</summary>
    internal IEnumerable<string> MpCmdRunCandidateDirectories()
    {
        var service = ServiceDirectory();
        if (service is not null)
        {
            yield return service;
        }

        // Only folders whose names parse as a platform version count, newest first. For example,
        // 4.18.24090.11-0 comes before 4.18.23110.3.
        var platform = _system.GetDirectories(PlatformRoot)
            .Select(d => (directory: d, version: ParsePlatformVersion(Path.GetFileName(d))))
            .Where(d => d.version is not null)
            .OrderByDescending(d => d.version);
        foreach (var (directory, _) in platform)
        {
            yield return directory;
        }

        if (ProgramFilesDefender is { } programFiles)
        {
            yield return programFiles;
        }
    }

    /// <summary>
    /// The folder the registry says the Defender service runs from, if that folder looks like a
    /// trusted Defender install rather than anything a registry value can point at.
    /// </summary>
    private string? ServiceDirectory()
    {
        // DefenderServiceImagePath returns the value unexpanded, so any path with a variable is
        // refused below.
        var imagePath = _system.DefenderServiceImagePath?.Trim();
        if (string.IsNullOrEmpty(imagePath))
        {
            return null;
        }

        string executable;
        if (imagePath.StartsWith('"'))
        {
            var close = imagePath.IndexOf('"', 1);
            if (close <= 1)
            {
                return null;
            }
            // For "\"C:\\x y\\MsMpEng.exe\" -s" this takes the text between the quotes, C:\x
            // y\MsMpEng.exe. An empty pair "" is refused.
            executable = imagePath.Substring(1, close - 1);
        }
        else
        {
            // An unquoted value is cut at its first space, so an unquoted path with spaces becomes
            // a partial path that fails the trust check.
            executable = imagePath.Split(' ')[0];
        }

        // A relative path or an unexpanded environment variable isn't trusted.
        if (!Path.IsPathFullyQualified(executable) || executable.Contains('%'))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(executable));
        // The registry's folder is only used if it is a platform version folder or Program Files'
        // Defender folder.
        return directory is not null && IsTrustedDefenderDirectory(directory) ? directory : null;
    }

    /// <summary>
    /// Whether a folder is where Defender's command-line tool can live: one of the
    /// <c>Platform\{version}</c> folders, or the Defender folder under Program Files.
    /// </summary>
    internal bool IsTrustedDefenderDirectory(string directory)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var platformRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(PlatformRoot));

        // Only a direct child of the platform root counts; deeper folders fall through and fail
        // unless they equal the Program Files folder.
        if (string.Equals(Path.GetDirectoryName(full), platformRoot, StringComparison.OrdinalIgnoreCase))
        {
            return ParsePlatformVersion(Path.GetFileName(full)) is not null;
        }

        return ProgramFilesDefender is { } programFiles
            && string.Equals(full, Path.TrimEndingDirectorySeparator(Path.GetFullPath(programFiles)), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A Defender platform folder's version, which is a version number followed by an
    /// optional all-digit tag (<c>4.18.24090.11-0</c>). Anything else is refused, so a stray folder
    /// under the platform root isn't started.
    /// </summary>
    internal static Version? ParsePlatformVersion(string? folderName)
    {
        if (string.IsNullOrEmpty(folderName))
        {
            return null;
        }

        var hyphen = folderName.IndexOf('-', StringComparison.Ordinal);
        var number = hyphen < 0 ? folderName : folderName[..hyphen];
        // A tag that is not all digits is refused. An empty tag, as in "4.18-", passes this check.
        if (hyphen >= 0
            && !folderName[(hyphen + 1)..].All(char.IsAsciiDigit))
        {
            return null;
        }

        // Version.TryParse needs at least major.minor, so "4" alone is refused, and a major of 0
        // is refused as well.
        return Version.TryParse(number, out var version) && version.Major > 0 ? version : null;
    }

    /// <summary>
    /// The Malicious Software Removal Tool, which is started straight from
    /// <c>%SystemRoot%\System32</c>.
    /// </summary>
    public ToolLocation FindMrt()
    {
        // A 32-bit process on 64-bit Windows reaches the native System32 through Sysnative;
        // System32 would be redirected to SysWOW64.
        var native = _system.Is64BitOperatingSystem && !_system.Is64BitProcess ? "Sysnative" : "System32";
        var candidate = Path.Combine(_system.WindowsDirectory, native, MrtFileName);

        if (!_system.FileExists(candidate))
        {
            return new ToolLocation(null, "Microsoft's Malicious Software Removal Tool (MRT.exe) isn't installed on this PC.");
        }
        if (_system.IsReparsePoint(candidate))
        {
            return new ToolLocation(null, "MRT.exe isn't a normal file, so PC Care won't start it.");
        }
        return new ToolLocation(candidate, null);
    }
}
