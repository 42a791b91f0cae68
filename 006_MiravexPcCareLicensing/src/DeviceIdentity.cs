using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Miravex.PcCare.Core.Security;
using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Licensing;

/// <summary>Derives the device hash from the machine GUID.</summary>
/// <remarks>
/// The machine GUID is machine-wide, so the same hash appears whichever account uses the
/// service. The hashed string is versioned and never changes once fielded, because the server
/// stores these hashes as the identity of already-activated devices.
/// </remarks>
public sealed partial class DeviceIdentity : IDeviceIdentity
{
    private readonly System.Lazy<string> _hash;
    private readonly System.Lazy<string> _previous;
    private readonly System.Lazy<string?> _label;

    /// <summary>
    /// Each value is computed once on first use; both hashes share one machine reading, so the
    /// fallback file is read or created at most once per instance.
    /// </summary>
    public DeviceIdentity(AppPaths paths)
    {
        // Where the machine GUID cannot be read, a GUID stored in the data folder stands in for it.
        var machine = new System.Lazy<string>(() => ReadMachineGuid() ?? ReadOrCreateFallback(paths));
        _hash = new System.Lazy<string>(() => HashV2(machine.Value));
        // The SID is preferred because it stays the same when the account is renamed.
        _previous = new System.Lazy<string>(() => HashV1(machine.Value, CurrentUser()));
        _label = new System.Lazy<string?>(ReadLabel);
    }

    public string DeviceHash => _hash.Value;

    public string PreviousDeviceHash => _previous.Value;

    public string? DeviceLabel => _label.Value;

    /// <summary>The current hash, computed from the machine GUID alone.</summary>
    public static string HashV2(string machineId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"miravex-pccare-device-v2|{machineId}")));

    /// <summary>
    /// The hash earlier builds produced, which also included the account.
    /// </summary>
    /// <remarks>
    /// Kept so that devices activated under the earlier hash carry across without a new seat.
    /// </remarks>
    public static string HashV1(string machineId, string user) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"miravex-pccare-device-v1|{machineId}|{user}")));

    /// <summary>
    /// Turns the manufacturer and model registry values into one tidy label.
    /// </summary>
    /// <remarks>
    /// Many OEMs put the brand in both fields, so "HP" and "HP EliteBook 840 G5" read as
    /// "HP HP EliteBook 840 G5" until the repeat is dropped, as is the boilerplate many
    /// firmware vendors leave in place instead of a real value.
    /// </remarks>
    public static string? CleanLabel(string? manufacturer, string? model)
    {
        // Blank values and firmware placeholder text are dropped before the label is built, so a
        // board reporting only boilerplate yields no label at all.
        var parts = new[] { manufacturer, model }
            .Where(value => !string.IsNullOrWhiteSpace(value)
                && !value!.Contains("To Be Filled", StringComparison.OrdinalIgnoreCase)
                && !value.Contains("System Product Name", StringComparison.OrdinalIgnoreCase)
                && !value.Contains("System manufacturer", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("Default string", StringComparison.OrdinalIgnoreCase))
            .Select(value => value!.Trim())
            .ToList();

        // Only when both fields survive and the model already begins with the manufacturer is the
        // manufacturer dropped, so "HP" with "HP EliteBook 840 G5" becomes "HP EliteBook 840 G5".
        if (parts is [var vendor, var name] && name.StartsWith(vendor, StringComparison.OrdinalIgnoreCase))
        {
            parts.RemoveAt(0);
        }

        // Characters outside letters, digits, space and ". _ ( ) - /" become spaces first, and the
        // second pass then collapses the resulting runs.
        var label = Unsafe().Replace(string.Join(' ', parts), " ");
        label = Spaces().Replace(label, " ").Trim();

        // An empty label becomes null rather than an empty string; longer labels are cut to 80
        // characters and any trailing space left by the cut is trimmed.
        return label.Length == 0 ? null : label.Length > 80 ? label[..80].TrimEnd() : label;
    }

    // The account's SID, falling back to the user name where it cannot be read.
    private static string CurrentUser()
    {
        try
        {
            return ProcessElevation.CurrentUserSid();
        }
        catch (InvalidOperationException)
        {
            return Environment.UserName;
        }
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process reads the same key as
            // a 64-bit one instead of the redirected one.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static string? ReadLabel()
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");

            static string? Value(RegistryKey? key, string name) => key?.GetValue(name) as string;

            return CleanLabel(Value(key, "SystemManufacturer"), Value(key, "SystemProductName"));
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static string ReadOrCreateFallback(AppPaths paths)
    {
        try
        {
            if (File.Exists(paths.DeviceIdFile))
            {
                var existing = File.ReadAllText(paths.DeviceIdFile).Trim();
                // Content that does not parse as a GUID is replaced with a fresh one rather than
                // hashed as it stands.
                if (Guid.TryParse(existing, out _))
                {
                    return existing;
                }
            }

            var created = Guid.NewGuid().ToString();
            // The file is written atomically so that an interrupted write cannot leave a partial
            // GUID behind.
            AtomicFile.WriteAllText(paths.DeviceIdFile, created);
            return created;
        }
        catch (IOException)
        {
            // When the file cannot be read or written, this fixed text is hashed instead, so every
            // such machine yields the same hash.
            return "unavailable";
        }
    }

    [GeneratedRegex(@"[^\p{L}\p{N} ._()\-/]")]
    private static partial Regex Unsafe();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
