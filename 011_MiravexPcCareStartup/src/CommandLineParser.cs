using System;
using System.IO;
using System.Linq;

namespace Miravex.PcCare.Startup;

/// <summary>
/// Windows startup commands are written one way: an executable, possibly inside quotes,
/// followed by its arguments — <c>"C:\My Programs\Driver.exe" /background</c> or
/// <c>C:\Tools\Updater.exe -tray</c>. Finding where the executable stops needs more than
/// one rule, because executable names can legitimately contain spaces.
/// To settle it we prefer the shortest prefix that is an existing executable file, then the
/// shortest prefix that simply looks like one.
/// </summary>
public static class CommandLineParser
{
    private static readonly string[] ExecutableExtensions = { ".exe", ".com", ".bat", ".cmd", ".lnk", ".vbs", ".js", ".ps1", ".scr" };

    /// <summary>
    /// Null, empty or whitespace input gives null; otherwise a non-empty-looking path is always
    /// returned, falling back to the first space-separated token.
    /// </summary>
    public static string? ExtractExecutable(string? command, Func<string, bool>? fileExists = null)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }
        fileExists ??= File.Exists;

        var trimmed = Environment.ExpandEnvironmentVariables(command.Trim());

        // A quoted executable ends at the next quote; with no closing quote the whole string minus
        // quotes is taken.
        if (trimmed.StartsWith('"'))
        {
            var closing = trimmed.IndexOf('"', 1);
            return closing > 1 ? trimmed.Substring(1, closing - 1) : trimmed.Trim('"');
        }

        var tokens = trimmed.Split(' ');
        string? firstCandidate = null;
        // Growing prefixes one token at a time: for "C:\My Programs\Driver.exe /background" the
        // prefixes are "C:\My", then "C:\My Programs\Driver.exe", which matches.
        for (var length = 1; length <= tokens.Length; length++)
        {
            var candidate = string.Join(' ', tokens, 0, length);
            if (!ExecutableExtensions.Any(ext => candidate.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            if (fileExists(candidate))
            {
                return candidate;
            }
            // Kept so a command whose file is missing still yields the shortest executable-looking
            // prefix.
            firstCandidate ??= candidate;
        }

        return firstCandidate ?? tokens[0];
    }
}
