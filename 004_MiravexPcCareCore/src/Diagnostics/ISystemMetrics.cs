/*
 * Reads drive space, CPU percent, memory and the free bytes for a path; nullable results allow for
 * no value.
 */
namespace Miravex.PcCare.Core.Diagnostics;

public interface ISystemMetrics
{
    IReadOnlyList<DriveSpace> GetFixedDrives();

    double? SampleCpuPercent();

    MemorySnapshot? GetMemory();

    long? GetFreeBytesForPath(string path);
}
