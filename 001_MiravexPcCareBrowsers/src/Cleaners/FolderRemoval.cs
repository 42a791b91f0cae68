using Miravex.PcCare.Core.IO;

namespace Miravex.PcCare.Browsers.Cleaners;

/// <summary>
/// Measures and empties data folders. Links (junctions, symbolic links) are never followed, so
/// nothing outside the folder is counted or removed, and a file that can't be deleted is kept
/// and counted with its reason rather than stopping the rest.
/// </summary>
internal static class FolderRemoval
{
    private const string InUse = "in use by the browser or another program";
    private const string Denied = "Windows didn't allow PC Care to remove them";

    /// <summary>Files and bytes under the folders; a missing folder counts nothing.</summary>
    public static FolderMeasurement Measure(IEnumerable<string> folders)
    {
        long files = 0, bytes = 0;
        var incomplete = false;
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder))
                continue;
            foreach (var file in Files(folder, [], () => incomplete = true))
            {
                files++;
                bytes += file.Length;
            }
        }
        return new FolderMeasurement(files, bytes, incomplete);
    }

    /// <summary>
    /// Deletes every file under the folder and the subfolders left empty. The folder itself stays,
    /// unless <paramref name="flushDatabases"/> says it is a whole site database, which goes too
    /// once empty.
    /// </summary>
    /// <exception cref="OperationCanceledException">Between two files, when cancelled.</exception>
    public static RemovalOutcome RemoveContents(string folder, bool flushDatabases = false, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(folder))
            return RemovalOutcome.Empty;

        long removed = 0, removedBytes = 0, kept = 0, keptBytes = 0;
        var reasons = new Dictionary<string, int>();
        var directories = new List<string>();
        foreach (var file in Files(folder, directories, () => { }).ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Read before the delete, which drops what the listing cached.
            var length = file.Length;
            string? reason = null;
            try
            {
                file.Delete();
                removed++;
                removedBytes += length;
            }
            catch (DirectoryNotFoundException)
            {
                // Already gone together with its folder: neither removed by us nor kept.
            }
            catch (IOException)
            {
                reason = InUse;
            }
            catch (UnauthorizedAccessException)
            {
                reason = Denied;
            }
            if (reason is null)
                continue;
            kept++;
            keptBytes += length;
            reasons[reason] = reasons.TryGetValue(reason, out var count) ? count + 1 : 1;
        }

        // Deepest first, so a parent is empty by the time it is reached. A folder still holding a
        // kept file simply stays. The folder itself comes first in the list.
        for (var i = directories.Count - 1; i >= (flushDatabases ? 0 : 1); i--)
        {
            try { Directory.Delete(directories[i]); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return new RemovalOutcome(removed, removedBytes, kept, keptBytes, reasons);
    }

    /// <summary>
    /// The files under the folder, without entering links. Each folder walked is added to
    /// <paramref name="directories"/> after its parent; a folder that can't be listed is reported.
    /// </summary>
    private static IEnumerable<FileInfo> Files(string folder, List<string> directories, Action unreadable)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(folder));
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            directories.Add(directory.FullName);
            FileSystemInfo[] entries;
            try
            {
                entries = directory.GetFileSystemInfos();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unreadable();
                continue;
            }
            foreach (var entry in entries)
            {
                if (FileSafety.IsReparsePoint(entry.Attributes))
                    continue;
                if (entry is DirectoryInfo subdirectory)
                    pending.Push(subdirectory);
                else if (entry is FileInfo file)
                    yield return file;
            }
        }
    }
}
