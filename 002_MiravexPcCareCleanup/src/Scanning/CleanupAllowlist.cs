using Miravex.PcCare.Core.IO;

namespace Miravex.PcCare.Scanning;

/// <summary>
/// One allowlisted temporary-file location. The id is stored in settings and history, so it never
/// changes.
/// </summary>
/// <param name="Root">Builds the folder from this PC's known folders; null when it can't be built.</param>
/// <param name="FilePatterns">File names the category cleans (wildcards); any other name is skipped.</param>
public sealed record CleanupCategoryDefinition(
    string Id,
    string DisplayName,
    string? Description,
    string? LocationDescription,
    bool EnabledByDefault,
    Func<IKnownFolders, string?> Root,
    IReadOnlyList<string> FilePatterns);

/// <summary>A definition bound to this PC's folders. RootPath is normalized (short names expanded).</summary>
public sealed record ResolvedCategory(
    CleanupCategoryDefinition Definition,
    string? RootPath,
    bool IsAvailable,
    string? UnavailableReason)
{
    public string Id => Definition.Id;
}

/// <summary>
/// The fixed list of user-level temporary locations PC Care may clean. Browsers, cookies, history and
/// personal folders are never on it.
/// </summary>
public static class CleanupAllowlist
{
    private static readonly string[] AnyFile = ["*"];

    public static IReadOnlyList<CleanupCategoryDefinition> Definitions { get; } =
    [
        new("user-temp", "Temporary files",
            "Files programs leave behind in your temporary folder.",
            @"%TEMP%", true,
            f => f.TempPath, AnyFile),
        new("crash-dumps", "Crash dumps",
            "Memory dumps written when a program crashed.",
            @"%LOCALAPPDATA%\CrashDumps", true,
            f => Under(f.LocalAppData, "CrashDumps"), ["*.dmp"]),
        new("error-reports", "Windows error reports",
            "Problem reports Windows kept after they were sent or queued.",
            @"%LOCALAPPDATA%\Microsoft\Windows\WER", true,
            f => Under(f.LocalAppData, "Microsoft", "Windows", "WER"), AnyFile),
        new("shader-cache", "DirectX shader cache",
            "Graphics data games and programs rebuild when they need it.",
            @"%LOCALAPPDATA%\D3DSCache", false,
            f => Under(f.LocalAppData, "D3DSCache"), AnyFile),
    ];

    /// <summary>
    /// One entry per definition, in order. A category is unavailable when its folder can't be found,
    /// is a link, or is (or holds) one of the protected folders. A folder that doesn't exist stays
    /// available: the scan reports it as missing.
    /// </summary>
    public static IReadOnlyList<ResolvedCategory> Resolve(IKnownFolders folders)
    {
        var protectedFolders = folders.ProtectedFolders
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(FileSafety.NormalizeDirectory)
            .ToList();

        return Definitions.Select(d => Resolve(d, folders, protectedFolders)).ToList();
    }

    private static ResolvedCategory Resolve(CleanupCategoryDefinition definition, IKnownFolders folders,
        IReadOnlyList<string> protectedFolders)
    {
        ResolvedCategory Unavailable(string? root, string reason) => new(definition, root, false, reason);

        var raw = definition.Root(folders);
        // A relative path would resolve against the current folder, which is never a temp location.
        if (string.IsNullOrWhiteSpace(raw) || !Path.IsPathFullyQualified(raw))
            return Unavailable(null, "PC Care couldn't find this folder on this PC.");

        string root;
        try { root = FileSafety.NormalizeDirectory(raw); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            { return Unavailable(null, "PC Care couldn't find this folder on this PC."); }

        if (protectedFolders.Any(p => string.Equals(p, root, StringComparison.OrdinalIgnoreCase) ||
                                      FileSafety.IsStrictlyInside(p, root)))
            return Unavailable(root, "This folder is, or holds, one of your personal or Windows folders, so PC Care won't clean it.");

        try
        {
            var info = new DirectoryInfo(root);
            if (info.Exists && FileSafety.IsReparsePoint(info.Attributes))
                return Unavailable(root, "This folder is a link to another location, so PC Care won't clean it.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Unavailable(root, "PC Care couldn't open this folder.");
        }

        return new ResolvedCategory(definition, root, true, null);
    }

    // An empty base (a known folder Windows didn't report) yields null rather than a relative path.
    private static string? Under(string baseFolder, params string[] parts) =>
        string.IsNullOrWhiteSpace(baseFolder) ? null : Path.Combine([baseFolder, .. parts]);
}
