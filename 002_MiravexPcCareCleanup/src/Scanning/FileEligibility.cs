using System.IO.Enumeration;
using Miravex.PcCare.Core.IO;

namespace Miravex.PcCare.Scanning;

/// <summary>
/// The one rule that decides whether a file may be offered for deletion. The scanner applies it when
/// listing files and CleanupEngine applies it again right before deleting, so both agree.
/// </summary>
public static class FileEligibility
{
    /// <summary>Null means eligible; otherwise the first rule the file fails.</summary>
    public static SkipReason? Evaluate(
        FileAttributes attributes,
        string name,
        DateTime lastWriteTimeUtc,
        DateTime creationTimeUtc,
        CleanupCategoryDefinition definition,
        TimeSpan minimumAge,
        DateTime nowUtc)
    {
        if (FileSafety.IsReparsePoint(attributes))
            return SkipReason.ReparsePoint;
        if (FileSafety.IsCloudPlaceholder(attributes))
            return SkipReason.CloudPlaceholder;
        if ((attributes & FileAttributes.System) != 0)
            return SkipReason.System;
        if ((attributes & FileAttributes.ReadOnly) != 0)
            return SkipReason.ReadOnly;
        if (!definition.FilePatterns.Any(p => FileSystemName.MatchesSimpleExpression(p, name)))
            return SkipReason.Excluded;

        // The newest of the two timestamps counts, so a file copied in recently (new creation time,
        // old write time) is still recent. A timestamp in the future counts as recent too.
        var newest = lastWriteTimeUtc > creationTimeUtc ? lastWriteTimeUtc : creationTimeUtc;
        if (nowUtc - newest < minimumAge)
            return SkipReason.RecentlyModified;

        return null;
    }
}
