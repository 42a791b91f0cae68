using Miravex.PcCare.Core.Diagnostics;
using Miravex.PcCare.Core.IO;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Tests.Cleanup;

/// <summary>Known folders pointing into a test's own tree.</summary>
internal sealed record FakeKnownFolders(string TempPath, string LocalAppData, string UserProfile,
    IReadOnlyList<string> ProtectedFolders) : IKnownFolders;


internal sealed class FakeMetrics : ISystemMetrics
{
    public IReadOnlyList<DriveSpace> GetFixedDrives() => [];
    public double? SampleCpuPercent() => null;
    public MemorySnapshot? GetMemory() => null;
    public long? GetFreeBytesForPath(string path) => 1000;
}

/// <summary>A clock fixed at one UTC moment, with UTC as the local zone.</summary>
internal sealed class FixedTime(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}

internal static class TestFiles
{
    /// <summary>Writes <paramref name="size"/> bytes and dates both timestamps to <paramref name="stamp"/>.</summary>
    public static string Write(string path, int size, DateTime stamp)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        File.SetCreationTimeUtc(path, stamp);
        File.SetLastWriteTimeUtc(path, stamp);
        return path;
    }
}
