namespace Miravex.PcCare.Licensing;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Everything the license layer persists between runs, kept flat rather than versioned. Secret
/// values (the license key and the device credential) are stored encrypted as Base64-wrapped DPAPI
/// blobs, produced and unwrapped by <see cref="ILicenseStateStore"/>. Everything else is cached
/// verification state.
/// </summary>
public sealed record LicenseState
{
    /// <summary>The license key at rest (DPAPI-CurrentUser + fixed entropy). The plaintext key is
    /// never written.</summary>
    public string? ProtectedKey { get; init; }

    /// <summary>The raw signed token from the last activation or verification.</summary>
    public string? Token { get; init; }

    /// <summary>When the last verification succeeded.</summary>
    public DateTimeOffset? LastVerifiedAt { get; init; }

    /// <summary>The server's status string; null if never verified.</summary>
    public string? ServerStatus { get; init; }

    /// <summary>Mirror of the token's "pe".</summary>
    public DateTimeOffset? CurrentPeriodEnd { get; init; }

    /// <summary>Mirror of the token's "cape".</summary>
    public bool CancelAtPeriodEnd { get; init; }

    /// <summary>
    /// Device counts as last reported by the server; both stay null until a verification reports
    /// them.
    /// </summary>
    public int? DevicesUsed { get; init; }
    public int? MaxDevices { get; init; }

    /// <summary>Humanised plan for display.</summary>
    public string? PlanDisplay { get; init; }

    /// <summary>Plan interval; null when unknown.</summary>
    public string? PlanInterval { get; init; }

    /// <summary>Non-null while a new-device request is unresolved.</summary>
    public string? PendingRequestId { get; init; }

    /// <summary>
    /// When the pending new-device request was made; set together with PendingRequestId.
    /// </summary>
    public DateTimeOffset? PendingSince { get; init; }

    /// <summary>When the trial ends; null if not recorded.</summary>
    public DateTimeOffset? TrialEndsAt { get; init; }

    /// <summary>Which day's trial notice the user dismissed.</summary>
    public DateTimeOffset? TrialNoticeDismissedFor { get; init; }

    /// <summary>The largest wall-clock time seen.</summary>
    public DateTimeOffset? ClockHighWater { get; init; }

    /// <summary>The device credential at rest, wrapped the same way as the license key.</summary>
    public string? ProtectedDeviceCredential { get; init; }

    /// <summary>
    /// Records that the stored device identifier has already been moved to its current form, so the
    /// move runs only once.
    /// </summary>
    public bool DeviceIdentifierMigrated { get; init; }

    /// <summary>Set the first time the license ever grants access.</summary>
    public bool EverHadAccess { get; init; }

    /// <summary>
    /// Shared default returned whenever there is no usable file; records are immutable, so sharing
    /// one instance is harmless.
    /// </summary>
    public static readonly LicenseState Empty = new LicenseState();
}

/// <summary>Reading/writing the license state and wrapping/unwrapping its secrets.</summary>
public interface ILicenseStateStore
{
    /// <summary>Returns the saved state, or <see cref="LicenseState.Empty"/> if there is none/it's unreadable.</summary>
    LicenseState Load();

    /// <summary>
    /// Writes through AtomicFile so a crash mid-write can't leave a half-written file that Load
    /// would then discard.
    /// </summary>
    void Save(LicenseState state);

    /// <summary>Unwraps the stored, DPAPI-protected license key, returning plaintext, or null when
    /// there is none/it can't be unwrapped.</summary>
    string? UnprotectKey(LicenseState state);

    /// <summary>Wraps a secret in the DPAPI + Base64 scheme.</summary>
    string ProtectKey(string licenseKey);

    /// <summary>Wraps the device credential in the same scheme as the license key.</summary>
    public string ProtectCredential(string credential)
    {
        // Same DPAPI scope and entropy as the license key, so either secret can be unwrapped by
        // UnprotectKey.
        return ProtectKey(credential);
    }

    /// <summary>Unwraps the stored device credential; null if none / unreadable.</summary>
    public string? UnprotectCredential(LicenseState state)
    {
        // Reuses UnprotectKey by swapping the credential into ProtectedKey on a copy; the caller's
        // state is left unchanged.
        return UnprotectKey(state with { ProtectedKey = state.ProtectedDeviceCredential });
    }
}

/// <summary>Stores and reads <see cref="LicenseState"/> as JSON at the app's license file path;
/// tolerant of a missing or unreadable file (an empty state). Secrets are protected by the Windows
/// account's DPAPI key; a file copied in from another account won't unwrap.</summary>
public sealed class LicenseStateStore : ILicenseStateStore
{
    public LicenseStateStore(Core.Storage.AppPaths paths, Core.Logging.IAppLog log)
    {
        _path = paths.LicenseFile;
        _log = log;
    }

    public LicenseState Load()
    {
        // A missing file means the app has never been licensed; a JSON "null" body also falls back
        // to Empty. Only parse, IO and access errors are caught, anything else propagates.
        try { if (!File.Exists(_path)) return LicenseState.Empty; return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(_path), Options)
                                            ?? LicenseState.Empty; }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        { _log.Warn($"License file unreadable; treating as free. {ex.Message}"); return LicenseState.Empty; }
    }

    public void Save(LicenseState state)
    { Core.Storage.AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(state, Options)); }

    /// <summary>Wraps the license key in DPAPI — returns a Base64 string safe for the JSON file.</summary>
    public string ProtectKey(string licenseKey)
    {
        // The output must be Base64 because the JSON file holds strings, not raw bytes.
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(licenseKey), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>Unwraps the stored license key; null if none / unreadable / from another account.</summary>
    public string? UnprotectKey(LicenseState state)
    {
        // Null or empty means no key was ever saved; this returns before DPAPI or Base64 decoding
        // is attempted.
        if (string.IsNullOrEmpty(state.ProtectedKey)) return null;
        // FormatException covers a hand-edited non-Base64 value; CryptographicException covers a
        // blob from another account or with different entropy.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(state.ProtectedKey), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        { _log.Warn("Stored license key couldn't be decrypted (it may have been copied from another account)."); return null; }
    }

    private readonly string _path;
    private readonly Core.Logging.IAppLog _log;
    // Fixed DPAPI entropy: obfuscation, NOT a secret — the protected data is tied to the Windows
    // user account, not to this string.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Miravex.PcCare.License.v1");
    /// <summary>
    /// Indented output keeps the file readable; the same options are used for reading and writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
