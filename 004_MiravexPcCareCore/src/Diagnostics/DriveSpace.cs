namespace Miravex.PcCare.Core.Diagnostics;

/// <summary>A fixed drive's size. Name is like "C:", Label is the volume label.</summary>
public sealed record DriveSpace(string Name, string Label, string Format, long TotalBytes, long FreeBytes)
{
    public double UsedFraction => TotalBytes <= 0 ? 0 : (double)(TotalBytes - FreeBytes) / TotalBytes;
}
