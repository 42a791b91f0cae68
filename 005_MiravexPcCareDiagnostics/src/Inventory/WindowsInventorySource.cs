/*
 * Builds a PcInventory from WMI queries, the 64-bit registry view, the drive list and the
 * GetFirmwareType call. Read fills local variables through a series of parts, each run by the
 * local function Part. If a part throws one of the listed exception types, its name goes into the
 * unavailable list and a warning is logged while later parts still run. The helper Each runs one
 * WMI query with a timeout and hands every result object to a callback before disposing it. Text,
 * Number and Sum turn raw WMI values into trimmed strings and longs.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Diagnostics.Inventory;

/// <summary>
/// Reads the inventory from WMI, the registry and the drive list. Each part is read on its own:
/// one that fails is named in <see cref="PcInventory.Unavailable"/> and logged, and the rest is
/// still returned.
/// </summary>
public sealed class WindowsInventorySource : IInventorySource
{
    /// <summary>
    /// MSFT_PhysicalDisk lives in this namespace, not in the default root\cimv2 that the null-scope
    /// searcher queries.
    /// </summary>
    private const string StorageScope = @"root\Microsoft\Windows\Storage";
    /// <summary>
    /// Opened through the 64-bit registry view, so a 32-bit process doesn't read the redirected
    /// WOW6432Node copy.
    /// </summary>
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>Each WMI query gets this long, so one stuck provider can't hold up the page.</summary>
    private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// AdapterRAM is a 32-bit field that stops near 4 GB, so a value at that ceiling isn't a size.
    /// </summary>
    private const long AdapterRamCeiling = 0xFFF00000;

    private readonly IAppLog _log;

    public WindowsInventorySource(IAppLog log)
    {
        _log = log;
    }

    /// <summary>
    /// On failure this returns false and records the Win32 error, which the firmware type part
    /// reads and turns into a COMException so that Part catches it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetFirmwareType(out int firmwareType);

    public PcInventory Read(CancellationToken cancellationToken)
    {
        // Each part writes only its own locals, so a part that throws partway keeps what it set
        // before the throw. For example, a failed registry read still leaves edition and build
        // from WMI.
        var unavailable = new List<string>();
        string? manufacturer = null, model = null, computerName = null, processor = null;
        int? cores = null, logical = null;
        long? memory = null;
        string? edition = null, version = null, build = null, architecture = null;
        var disks = new List<StorageDevice>();
        var volumes = new List<StorageVolume>();
        var graphics = new List<GraphicsAdapter>();
        string? firmwareType = null, firmwareVendor = null, firmwareVersion = null;
        DateOnly? firmwareDate = null;

        void Part(string name, Action read)
        {
            // The cancellation check sits outside the try, so cancelling throws
            // OperationCanceledException out of Read instead of marking the part unavailable.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                read();
            }
            catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException
                or IOException or InvalidCastException or FormatException or OverflowException or ArgumentException)
            {
                // Only the listed exception types mark a part unavailable; any other exception
                // leaves Read.
                unavailable.Add(name);
                _log.Warn($"Check My PC couldn't read {name}: {ex.Message}");
            }
        }

        // With several rows the last one's values win; zero rows leave all three null without
        // marking the part unavailable.
        Part("manufacturer and model", () => Each(null, "SELECT Manufacturer, Model, Name FROM Win32_ComputerSystem", item =>
        {
            manufacturer = Text(item["Manufacturer"]);
            model = Text(item["Model"]);
            computerName = Text(item["Name"]);
        }));

        Part("processor", () => Each(null, "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", item =>
        {
            // A PC with several processor sockets lists each; the name is the first one's and the
            // counts are summed.
            processor ??= Text(item["Name"]);
            // Two sockets reporting 8 cores each give 16; a row with no count leaves the running
            // total as it was.
            cores = Sum(cores, item["NumberOfCores"]);
            logical = Sum(logical, item["NumberOfLogicalProcessors"]);
        }));

        // Capacity is summed over every module, e.g. two 8 GiB modules give 17179869184 bytes; a
        // module with no Capacity adds 0, and no rows leave memory null.
        Part("memory", () => Each(null, "SELECT Capacity FROM Win32_PhysicalMemory", item =>
            memory = (memory ?? 0) + (Number(item["Capacity"]) ?? 0)));

        Part("Windows version", () =>
        {
            Each(null, "SELECT Caption, BuildNumber, OSArchitecture FROM Win32_OperatingSystem", item =>
            {
                // "Microsoft Windows 11 Pro" reads as "Windows 11 Pro".
                edition = Text(item["Caption"])?.Replace("Microsoft ", "", StringComparison.Ordinal);
                build = Text(item["BuildNumber"]);
                architecture = Text(item["OSArchitecture"]);
            });

            // The feature update ("23H2") and the update revision live only in the registry.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(CurrentVersionKey);
            // ReleaseId is read only when DisplayVersion is missing or blank.
            version = Text(key?.GetValue("DisplayVersion")) ?? Text(key?.GetValue("ReleaseId"));
            // The revision is appended only when WMI gave a build and UBR is stored as a 32-bit
            // integer, e.g. 22631 and 4037 give 22631.4037.
            if (build is not null && key?.GetValue("UBR") is int revision)
            {
                build = $"{build}.{revision}";
            }
        });

        // Media and bus codes go through the lookups below, so an unknown code shows as null.
        Part("storage devices", () => Each(StorageScope, "SELECT FriendlyName, Size, MediaType, BusType FROM MSFT_PhysicalDisk", item =>
            disks.Add(new StorageDevice(
                Text(item["FriendlyName"]),
                Number(item["Size"]),
                MediaType(Number(item["MediaType"])),
                BusType(Number(item["BusType"]))))));

        Part("drive letters", () =>
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // A drive with no disc or not yet mounted has no size, label or file system to show.
                if (!drive.IsReady)
                {
                    continue;
                }

                // The trailing backslash is dropped, so C:\ becomes C:. Used space is total minus
                // free space, e.g. 500 GB with 120 GB free shows 380 GB used.
                volumes.Add(new StorageVolume(
                    drive.Name.TrimEnd('\\'),
                    Text(drive.VolumeLabel),
                    DriveTypeText(drive.DriveType),
                    Text(drive.DriveFormat),
                    drive.TotalSize,
                    drive.TotalSize - drive.TotalFreeSpace,
                    drive.TotalFreeSpace));
            }
        });

        Part("graphics", () => Each(null, "SELECT Name, DriverVersion, AdapterRAM FROM Win32_VideoController", item =>
        {
            // Zero, missing and ceiling values all give null rather than a wrong size.
            var ram = Number(item["AdapterRAM"]);
            graphics.Add(new GraphicsAdapter(
                Text(item["Name"]) ?? "",
                Text(item["DriverVersion"]) ?? "",
                ram is > 0 and < AdapterRamCeiling ? ram : null));
        }));

        Part("firmware (BIOS/UEFI) details", () => Each(null, "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", item =>
        {
            firmwareVendor = Text(item["Manufacturer"]);
            firmwareVersion = Text(item["SMBIOSBIOSVersion"]);
            if (Text(item["ReleaseDate"]) is { } released)
            {
                // ReleaseDate is a CIM datetime whose first eight characters are the date. A
                // shorter string throws ArgumentOutOfRangeException and a non-date prefix throws
                // FormatException; Part catches both.
                firmwareDate = DateOnly.ParseExact(released[..8], "yyyyMMdd", CultureInfo.InvariantCulture);
            }
        }));

        Part("firmware type", () =>
        {
            if (!GetFirmwareType(out var type))
            {
                throw new COMException("GetFirmwareType failed.", Marshal.GetHRForLastWin32Error());
            }

            // Any other type leaves firmwareType null without marking the part unavailable.
            firmwareType = type switch
            {
                1 => "Legacy BIOS",
                2 => "UEFI",
                _ => null,
            };
        });

        // Uptime and CollectedAt are not read inside a part, so they are set even when every part
        // failed.
        return new PcInventory
        {
            Manufacturer = manufacturer,
            Model = model,
            ComputerName = computerName,
            Processor = processor,
            Cores = cores,
            LogicalProcessors = logical,
            MemoryBytes = memory,
            WindowsEdition = edition,
            WindowsVersion = version,
            WindowsBuild = build,
            Architecture = architecture,
            Disks = disks,
            Volumes = volumes,
            Graphics = graphics,
            FirmwareType = firmwareType,
            FirmwareVendor = firmwareVendor,
            FirmwareVersion = firmwareVersion,
            FirmwareDate = firmwareDate,
            Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
            CollectedAt = DateTimeOffset.Now,
            Unavailable = unavailable,
        };
    }

    /// <summary>Runs one WMI query (CIMv2 unless a scope is given) and hands over each result.</summary>
    private static void Each(string? scope, string query, Action<ManagementBaseObject> read)
    {
        using var searcher = scope is null ? new ManagementObjectSearcher(query) : new ManagementObjectSearcher(scope, query);
        searcher.Options.Timeout = WmiTimeout;
        using var results = searcher.Get();
        foreach (var item in results)
        {
            // Each result is disposed right after its callback, so a callback must copy values out
            // rather than keep the object.
            using (item)
            {
                read(item);
            }
        }
    }

    /// <summary>
    /// Blank or whitespace values become null and others are trimmed, e.g. " Intel " gives "Intel".
    /// </summary>
    private static string? Text(object? value) =>
        value?.ToString() is { } text && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

    /// <summary>
    /// A non-numeric string throws FormatException and a value beyond long's range throws
    /// OverflowException; Part catches both.
    /// </summary>
    private static long? Number(object? value) =>
        value is null ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// A null total counts as 0 when there is a value to add; a null value leaves the total
    /// unchanged, even when it is null.
    /// </summary>
    private static int? Sum(int? total, object? value) =>
        Number(value) is { } add ? (total ?? 0) + (int)add : total;

    /// <summary>MSFT_PhysicalDisk.MediaType in plain words; 0 is "unspecified", so null.</summary>
    private static string? MediaType(long? code) => code switch
    {
        3 => "HDD",
        4 => "SSD",
        5 => "Storage-class memory",
        _ => null,
    };

    /// <summary>MSFT_PhysicalDisk.BusType in plain words; unknown codes are null.</summary>
    private static string? BusType(long? code) => code switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "FireWire",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD card",
        13 => "MMC",
        14 => "Virtual",
        15 => "File-backed virtual",
        16 => "Storage Spaces",
        17 => "NVMe",
        18 => "Storage-class memory",
        19 => "UFS",
        _ => null,
    };

    /// <summary>
    /// NoRootDirectory and any other unlisted drive type show as Unknown.
    /// </summary>
    private static string DriveTypeText(DriveType type) => type switch
    {
        System.IO.DriveType.Fixed => "Local disk",
        System.IO.DriveType.Removable => "Removable",
        System.IO.DriveType.Network => "Network drive",
        System.IO.DriveType.CDRom => "CD/DVD",
        System.IO.DriveType.Ram => "RAM disk",
        _ => "Unknown",
    };
}
