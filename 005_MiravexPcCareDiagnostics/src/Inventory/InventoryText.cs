/*
 * Turns a PcInventory snapshot into readable English, writing "Unavailable" wherever Windows gave
 * no usable value. Small helpers format single values (Value, Bytes, Uptime) or merge several
 * fields into one line (Processor, Windows, Firmware). Summary calls them in a fixed order to
 * build the full multi-line report. Dates and times follow the current culture, so the same
 * snapshot reads differently on differently configured machines.
 */
using System.Globalization;
using System.Text;
using Miravex.PcCare.Core.Formatting;

namespace Miravex.PcCare.Diagnostics.Inventory;

/// <summary>
/// Turns raw inventory values into the user's language. Anything Windows didn't report becomes
/// "Unavailable" rather than being silently omitted, so reports never quietly lose a fact.
/// </summary>
public static class InventoryText
{
    public const string Unavailable = "Unavailable";

    /// <summary>
    /// Whitespace-only text counts as missing; other text is trimmed before display.
    /// </summary>
    public static string Value(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Unavailable : value.Trim();

    /// <summary>
    /// The pattern rejects null, zero and negative counts alike, so a reported size of 0 shows as
    /// "Unavailable" rather than as zero bytes.
    /// </summary>
    public static string Bytes(long? bytes) =>
        bytes is > 0 ? Format.Bytes(bytes.Value) : Unavailable;

    /// <summary>"3 days, 4 hours, 22 minutes" — larger units first, minutes always shown.</summary>
    public static string Uptime(TimeSpan? uptime)
    {
        // A negative span is treated like a missing one.
        if (uptime is not { } value || value < TimeSpan.Zero)
        {
            return Unavailable;
        }

        var parts = new List<string>();
        // Days, Hours and Minutes are the TimeSpan's components, not totals, and seconds are
        // dropped. For example, 26 hours 5 minutes gives "1 day, 2 hours, 5 minutes", and 30
        // seconds gives "0 minutes".
        if (value.Days > 0)
        {
            parts.Add($"{value.Days} {(value.Days == 1 ? "day" : "days")}");
        }

        // Hours appear whenever days do, even at zero, so 2 days 5 minutes reads "2 days, 0 hours,
        // 5 minutes".
        if (value.Hours > 0 || value.Days > 0)
        {
            parts.Add($"{value.Hours} {(value.Hours == 1 ? "hour" : "hours")}");
        }

        parts.Add($"{value.Minutes} {(value.Minutes == 1 ? "minute" : "minutes")}");
        return string.Join(", ", parts);
    }

    public static string Processor(PcInventory pc)
    {
        var processor = Value(pc.Processor);
        var threads = new List<string>();
        if (pc.Cores is { } cores)
        {
            threads.Add($"{cores} {(cores == 1 ? "core" : "cores")}");
        }

        if (pc.LogicalProcessors is { } logical)
        {
            threads.Add($"{logical} logical {(logical == 1 ? "processor" : "processors")}");
        }

        // With 4 cores and 8 logical processors this gives "Name (4 cores, 8 logical processors)".
        // If the name is missing but counts exist, it gives "Unavailable (4 cores)".
        return threads.Count == 0 ? processor : $"{processor} ({string.Join(", ", threads)})";
    }

    public static string Windows(PcInventory pc)
    {
        var parts = new[]
            {
                pc.WindowsEdition,
                pc.WindowsVersion is null ? null : "version " + pc.WindowsVersion,
                pc.WindowsBuild is null ? null : "build " + pc.WindowsBuild,
                pc.Architecture,
            }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToList();

        return parts.Count == 0 ? Unavailable : string.Join(", ", parts);
    }

    public static string Firmware(PcInventory pc)
    {
        // The firmware type always comes first, so the result is never empty even when every
        // firmware field is missing.
        var parts = new List<string> { Value(pc.FirmwareType) };
        if (!string.IsNullOrWhiteSpace(pc.FirmwareVendor) || !string.IsNullOrWhiteSpace(pc.FirmwareVersion))
        {
            // Only the non-blank values among vendor and version are joined, with a space between
            // them.
            parts.Add(string.Join(
                " ",
                new[] { pc.FirmwareVendor, pc.FirmwareVersion }.Where(part => !string.IsNullOrWhiteSpace(part))));
        }

        if (pc.FirmwareDate is { } date)
        {
            // "d" is the culture's short date pattern.
            parts.Add(date.ToString("d", CultureInfo.CurrentCulture));
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// The technician-portable summary. The computer name can be left out.
    /// </summary>
    public static string Summary(PcInventory pc, bool includeComputerName = true)
    {
        var text = new StringBuilder();
        text.AppendLine("Miravex PC Care — Check My PC");
        // The timestamp is converted to this machine's time zone and printed with the culture's
        // full date and short time pattern.
        text.AppendLine($"Collected {pc.CollectedAt.ToLocalTime().ToString("f", CultureInfo.CurrentCulture)} on this PC. Nothing was sent anywhere.");
        text.AppendLine();
        text.AppendLine($"Manufacturer: {Value(pc.Manufacturer)}");
        text.AppendLine($"Model: {Value(pc.Model)}");
        text.AppendLine($"Computer name: {(includeComputerName ? Value(pc.ComputerName) : "(left out)")}");
        text.AppendLine($"Processor: {Processor(pc)}");
        text.AppendLine($"Memory (RAM): {Bytes(pc.MemoryBytes)}");
        text.AppendLine($"Windows: {Windows(pc)}");
        text.AppendLine($"Firmware: {Firmware(pc)}");
        text.AppendLine($"Time since restart: {Uptime(pc.Uptime)}");

        text.AppendLine();
        text.AppendLine("Storage devices (disks):");
        if (pc.Disks.Count == 0)
        {
            text.AppendLine("  Unavailable");
        }
        else
        {
            foreach (var disk in pc.Disks)
            {
                text.AppendLine($"  {Value(disk.Model)}: {Bytes(disk.SizeBytes)}, type {Value(disk.MediaType)}, connection {Value(disk.BusType)}");
            }
        }

        text.AppendLine("Volumes (drive letters):");
        if (pc.Volumes.Count == 0)
        {
            text.AppendLine("  Unavailable");
        }
        else
        {
            foreach (var volume in pc.Volumes)
            {
                // The label is quoted only when present. Name and drive type are printed as they
                // are, without Value.
                var label = string.IsNullOrWhiteSpace(volume.Label) ? "" : $" \"{volume.Label}\"";
                text.AppendLine($"  {volume.Name}{label} ({volume.DriveType}, {Value(volume.FileSystem)}): {Bytes(volume.TotalBytes)} total, {Bytes(volume.UsedBytes)} used, {Bytes(volume.FreeBytes)} free");
            }
        }

        text.AppendLine("Graphics:");
        if (pc.Graphics.Count == 0)
        {
            text.AppendLine("  Unavailable");
        }
        else
        {
            foreach (var adapter in pc.Graphics)
            {
                // When dedicated memory is null or not positive, the memory segment is left out
                // entirely instead of showing "Unavailable".
                var memory = adapter.DedicatedMemoryBytes is { } vram and > 0
                    ? $", {Format.Bytes(vram)} dedicated memory"
                    : "";
                text.AppendLine($"  {Value(adapter.Name)}, driver {Value(adapter.DriverVersion)}{memory}");
            }
        }

        // This section only appears when at least one area is listed. Entries are joined with
        // semicolons.
        if (pc.Unavailable.Count > 0)
        {
            text.AppendLine();
            text.AppendLine($"Windows didn't provide: {string.Join("; ", pc.Unavailable)}.");
        }

        text.AppendLine();
        text.AppendLine("These details describe the hardware and Windows as reported by Windows. They aren't a test of whether anything works correctly.");
        return text.ToString();
    }
}
