namespace Miravex.PcCare.Updates;

/// <summary>
/// Checks for, downloads, verifies, and launches product updates.
/// </summary>
public interface IUpdateService
{
    /// <summary>The currently running version.</summary>
    Version CurrentVersion { get; }

    /// <summary>Ask the update server what the newest version is.</summary>
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Download the installer and verify it matches the manifest's SHA-256
    /// hash exactly before anything can run it.
    /// </summary>
    /// <returns>The full path of the verified installer.</returns>
    /// <exception cref="UpdateVerificationException">The file doesn't match the expected hash.</exception>
    Task<string> DownloadAndVerifyAsync(
        UpdateManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken = default);

    /// <summary>Start the verified installer for the customer to run.</summary>
    void LaunchInstaller(string installerPath);
}
