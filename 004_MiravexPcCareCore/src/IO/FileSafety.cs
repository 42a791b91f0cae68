using Miravex.PcCare.Core.Diagnostics;

namespace Miravex.PcCare.Core.IO;

public static class FileSafety
{
    // Cloud-placeholder flags (winnt.h). They are not exposed by
    // System.IO.FileAttributes, so they are defined locally.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    public static bool IsReparsePoint(FileAttributes attributes) =>
        (attributes & FileAttributes.ReparsePoint) != 0;

    /// True for cloud-provider placeholders (OneDrive Files On-Demand,
    /// iCloud, Dropbox). Opening one silently downloads it.
    public static bool IsCloudPlaceholder(FileAttributes attributes) =>
        (attributes & (RecallOnOpen | RecallOnDataAccess)) != 0;

    /// Fully normalized directory key: ~ short names expanded, trailing
    /// separator removed, drive-letter case preserved.
    public static string NormalizeDirectory(string path) =>
        Path.TrimEndingDirectorySeparator(ExpandShortNames(Path.GetFullPath(path)));

    /// Containment by the file's own absolute parent chain — never by
    /// Contains()/StartsWith() on raw paths, extended paths, or partial text.
    public static bool IsStrictlyInside(string candidate, string root)
    {
        // Both sides go through GetFullPath, so ".." segments cannot climb out of the root before
        // the prefix test.
        string full = Path.GetFullPath(candidate);
        // The appended separator keeps a sibling such as C:\Temp2 from matching root C:\Temp; the
        // length test excludes the root itself.
        string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))
            + Path.DirectorySeparatorChar;

        return full.Length > normalizedRoot.Length
            && full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// True if any component of the file's absolute parent chain up to the root
    /// is a junction or symlink, or if the chain never reaches the root.
    public static bool HasReparsePointBetween(string filePath, string root)
    {
        string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string? directory = Path.GetDirectoryName(Path.GetFullPath(filePath));

        // Walks upward from the file's parent; the root directory's own attributes are checked too
        // before the loop stops there.
        while (!string.IsNullOrEmpty(directory))
        {
            // File.GetAttributes throws if a directory in the chain no longer exists, so callers
            // see an exception rather than a result.
            if (IsReparsePoint(File.GetAttributes(directory)))
            {
                return true;
            }

            if (string.Equals(directory, normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            directory = Path.GetDirectoryName(directory);
        }

        // Running out of parents without meeting the root counts as unsafe, so files outside the
        // root are never treated as link-free.
        return true;
    }

    /// Expands 8.3 short-name components (RUNNER~1, LOCALA~1) to long names.
    public static string ExpandShortNames(string path)
    {
        // Only paths containing '~' can hold short names, so the native call is skipped otherwise.
        if (!path.Contains('~', StringComparison.Ordinal))
        {
            return path;
        }

        // 32,768 characters covers the longest extended-length path Windows allows.
        char[] buffer = new char[32_768];
        uint length = NativeMethods.GetLongPathName(path, buffer, (uint)buffer.Length);

        // The path is returned unchanged on failure (0) or when the result would not fit the
        // buffer.
        return length > 0 && length < buffer.Length
            ? new string(buffer, 0, (int)length)
            : path;
    }
}

public sealed class WindowsKnownFolders : IKnownFolders
{
    public string TempPath => Path.GetTempPath();

    public string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public string UserProfile =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public IReadOnlyList<string> ProtectedFolders
    {
        get
        {
            List<string> folders = [];

            foreach (Environment.SpecialFolder special in new[]
            {
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.MyDocuments,
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.MyPictures,
                Environment.SpecialFolder.MyMusic,
                Environment.SpecialFolder.MyVideos,
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.System,
            })
            {
                string folder = Environment.GetFolderPath(special);

                // Folders that do not exist on this system come back empty and are left out, so no
                // empty path is ever treated as protected.
                if (!string.IsNullOrEmpty(folder))
                {
                    folders.Add(folder);
                }
            }

            // Downloads has no SpecialFolder value, so it is built from the user profile.
            folders.Add(Path.Combine(UserProfile, "Downloads"));

            return folders;
        }
    }
}
