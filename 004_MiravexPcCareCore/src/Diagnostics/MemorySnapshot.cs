namespace Miravex.PcCare.Core.Diagnostics;

/// <summary>Physical memory, total and available.</summary>
public sealed record MemorySnapshot(ulong TotalBytes, ulong AvailableBytes)
{
    public double UsedFraction => TotalBytes == 0 ? 0 : (double)(TotalBytes - AvailableBytes) / TotalBytes;
}
