using Miravex.PcCare.Core.Formatting;

namespace Miravex.PcCare.Diagnostics.Inventory;

/// <summary>
/// One graphics adapter as Windows reports it. Dedicated memory is optional.
/// </summary>
public sealed record GraphicsAdapter(string Name, string DriverVersion, long? DedicatedMemoryBytes);

/// <summary>
/// A snapshot of the PC's essential hardware and Windows details.
/// Every field is optional: a record records what Windows reported, and anything
/// Windows withheld is rendered as "Unavailable".
/// </summary>
public sealed record PcInventory
{
    /// <summary>
    /// Empty inventory whose lists start out empty.
    /// </summary>
    public PcInventory()
    {
        // Summary tests Count on these lists without a null check, so they must start empty rather
        // than null; an init that sets one to null breaks rendering.
        Disks = [];
        Volumes = [];
        Graphics = [];
        Unavailable = [];
    }

    public string? Manufacturer { get; init; }

    public string? Model { get; init; }

    public string? ComputerName { get; init; }

    public string? Processor { get; init; }

    /// <summary>
    /// Cores and LogicalProcessors are independent; either may be set without the other, and
    /// Processor shows only the ones present.
    /// </summary>
    public int? Cores { get; init; }

    public int? LogicalProcessors { get; init; }

    /// <summary>Total installed physical memory (RAM), in bytes.</summary>
    public long? MemoryBytes { get; init; }

    public string? WindowsEdition { get; init; }

    /// <summary>
    /// Version and build are prefixed with "version " and "build " when rendered, so store only the
    /// bare value here.
    /// </summary>
    public string? WindowsVersion { get; init; }

    public string? WindowsBuild { get; init; }

    public string? Architecture { get; init; }

    public IReadOnlyList<StorageDevice> Disks { get; init; }

    public IReadOnlyList<StorageVolume> Volumes { get; init; }

    public IReadOnlyList<GraphicsAdapter> Graphics { get; init; }

    public string? FirmwareType { get; init; }

    public string? FirmwareVendor { get; init; }

    public string? FirmwareVersion { get; init; }

    /// <summary>
    /// Rendered as a short date in the current culture, so the text summary varies with the user's
    /// locale.
    /// </summary>
    public DateOnly? FirmwareDate { get; init; }

    /// <summary>Time since the last restart.</summary>
    public TimeSpan? Uptime { get; init; }

    /// <summary>When this snapshot was taken.</summary>
    public DateTimeOffset CollectedAt { get; init; }

    /// <summary>Areas Windows didn't provide.</summary>
    public IReadOnlyList<string> Unavailable { get; init; }
}

/// <summary>
/// One physical disk. MediaType and BusType are plain words ("SSD", "NVMe"); anything Windows
/// didn't say is null.
/// </summary>
public sealed record StorageDevice(string? Model, long? SizeBytes, string? MediaType, string? BusType);

/// <summary>
/// One drive letter. DriveType is plain words ("Local disk", "Removable"); UsedBytes is total less
/// free.
/// </summary>
public sealed record StorageVolume(
    string Name,
    string? Label,
    string DriveType,
    string? FileSystem,
    long? TotalBytes,
    long? UsedBytes,
    long? FreeBytes);
