/*
 * Reports fixed-drive space, system-wide CPU load and physical memory through DriveInfo and Win32
 * calls. CPU load is the difference between two GetSystemTimes samples, so the instance keeps the
 * previous idle and total ticks and returns null on its first call; callers must sample repeatedly
 * on one instance. Drive and memory queries keep no state.
 */
using System.Runtime.InteropServices;

namespace Miravex.PcCare.Core.Diagnostics;

/// <summary>Delta-sampled CPU percent (first call returns null — no prior sample).</summary>
public sealed class SystemMetrics : ISystemMetrics
{
    private ulong _lastIdle;
    private ulong _lastTotal;
    private bool _primed;

    public IReadOnlyList<DriveSpace> GetFixedDrives()
    {
        var list = new List<DriveSpace>();
        foreach (var d in System.IO.DriveInfo.GetDrives())
        {
            try
            {
                // A drive that throws while its properties are read is left out instead of failing
                // the whole list.
                if (d.DriveType != System.IO.DriveType.Fixed || !d.IsReady) continue;
                list.Add(new DriveSpace(
                    Name: d.Name.TrimEnd('\\'),
                    Label: d.VolumeLabel,
                    Format: d.DriveFormat,
                    TotalBytes: d.TotalSize,
                    FreeBytes: d.AvailableFreeSpace));
            }
            catch (System.IO.IOException) { /* skip */ }
            catch (UnauthorizedAccessException) { /* skip */ }
        }
        return list;
    }

    public double? SampleCpuPercent()
    {
        if (!NativeMethods.GetSystemTimes(out var idle, out var kernel, out var user))
            return null;

        // Kernel time already includes idle time, so busy time is total minus idle.
        var total = kernel.Value + user.Value;
        var idleTicks = idle.Value;

        if (!_primed)
        {
            _primed = true;
            _lastIdle = idleTicks;
            _lastTotal = total;
            return null;
        }

        var deltaTotal = total - _lastTotal;
        var deltaIdle = idleTicks - _lastIdle;
        _lastIdle = idleTicks;
        _lastTotal = total;

        // Zero elapsed ticks would divide by zero; the stored sample is already updated. Example:
        // deltaTotal 1000, deltaIdle 750 gives 25%.
        if (deltaTotal == 0) return null;
        return Math.Clamp(100.0 * (deltaTotal - deltaIdle) / deltaTotal, 0, 100);
    }

    public MemorySnapshot? GetMemory()
    {
        // GlobalMemoryStatusEx requires Length set to the struct size before the call.
        var status = new NativeMethods.MemoryStatusEx
        {
            Length = (uint)Marshal.SizeOf<NativeMethods.MemoryStatusEx>()
        };
        if (!NativeMethods.GlobalMemoryStatusEx(ref status)) return null;
        return new MemorySnapshot(status.TotalPhys, status.AvailPhys);
    }

    public long? GetFreeBytesForPath(string path)
    {
        try
        {
            // GetFullPath resolves relative paths against the current directory so a root can be
            // found.
            var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new System.IO.DriveInfo(root);
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
