/*
 * Checks a manifest URL for a newer release, then downloads, hash-checks and optionally
 * signature-checks its installer before handing back a path to launch. CheckAsync fetches and
 * validates the manifest and compares normalized versions. DownloadAndVerifyAsync validates again,
 * streams the installer into a .partial file while hashing it, re-checks the host the bytes came
 * from, renames the file on a hash match and then asks ISignatureVerifier about it.
 * ProductConfiguration supplies the URL, allowed hosts and signing rules. LaunchInstaller checks
 * nothing itself and relies on receiving the path DownloadAndVerifyAsync returned.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Updates;

/// <summary>
/// Checks the Miravex update manifest, downloads the newer installer, and
/// refuses to run anything that doesn't match its published SHA-256 hash and
/// come from an allowed host.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>A generous upper bound so a hostile manifest can't fill the disk.</summary>
    private const long MaxInstallerBytes = 1024L * 1024 * 1024; // 1 GiB

    private readonly HttpClient _http;
    private readonly ProductConfiguration _product;
    private readonly ISignatureVerifier _signatures;
    private readonly IAppLog _log;
    private readonly string _downloadDirectory;

    public UpdateService(
        HttpClient http,
        ProductConfiguration product,
        ISignatureVerifier signatures,
        IAppLog log,
        Version currentVersion,
        string downloadDirectory)
    {
        _http = http;
        _product = product;
        _signatures = signatures;
        _log = log;
        CurrentVersion = currentVersion;
        _downloadDirectory = downloadDirectory;
    }

    public Version CurrentVersion { get; }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        UpdateManifest? manifest;
        try
        {
            // Returns null when the body is the JSON literal null, which the check below treats as
            // a rejected manifest.
            manifest = await _http.GetFromJsonAsync<UpdateManifest>(
                _product.UpdateManifestUrl, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or System.Text.Json.JsonException
            or NotSupportedException
            or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Customer-facing wording, deliberately without status codes or
            // server names.
            _log.Warn("Update check failed: " + ex.Message);
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null,
                "PC Care couldn't check for updates right now. Check your internet connection and try again later.");
        }

        // Any validation problem yields Failed with no manifest, so nothing downstream can
        // download from it.
        if (manifest is null || ValidateManifest(manifest) is not null)
        {
            _log.Warn("Update manifest rejected: " + (manifest is null ? "empty" : ValidateManifest(manifest)));
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null,
                "The update information from Miravex wasn't valid, so it was ignored.");
        }

        var newest = Version.Parse(manifest.Version);
        // Example: a minimum of 22000 on a PC reporting build 19045 returns UpToDate without a
        // manifest, so no download is offered.
        if (manifest.MinimumWindowsBuild is { } minimum
            && Environment.OSVersion.Version.Build < minimum)
        {
            // Not an application failure: this PC is out of support for that
            // version, and the customer is told exactly why it isn't offered.
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate, null,
                "Version " + manifest.Version + " needs a newer version of Windows, so it isn't offered on this PC.");
        }

        // Both sides are normalized because Version stores a missing component as -1; without
        // that, 2.1 would compare lower than 2.1.0.0. Only a strictly greater version offers the
        // manifest.
        return Normalize(newest) > Normalize(CurrentVersion)
            ? new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, manifest,
                $"Version {manifest.Version} is available. You have {Display(CurrentVersion)}.")
            : new UpdateCheckResult(UpdateCheckStatus.UpToDate, null,
                "You have the latest version (" + Display(CurrentVersion) + ").");
    }

    /// <summary>Returns a problem description, or <c>null</c> when the manifest is acceptable.</summary>
    public string? ValidateManifest(UpdateManifest manifest)
    {
        // Checks run in order and the first failure is returned.
        if (!Version.TryParse(manifest.Version, out _))
        {
            return "version is not a valid version number";
        }

        if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return "installer URL must be HTTPS";
        }

        // Uri.Host carries no port or path, and the match ignores case, so DL.example.com:8443
        // matches an allowed dl.example.com.
        if (!_product.AllowedUpdateHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
        {
            return "installer host " + uri.Host + " is not in AllowedUpdateHosts";
        }

        // AbsolutePath excludes the query string, so /setup.exe?v=2 passes while /setup.exe.zip
        // fails.
        if (!uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return "installer must be an .exe";
        }

        // 64 hex characters is a SHA-256 digest written in hex; letter case is left unchecked
        // because the later comparison ignores it.
        if (manifest.Sha256 is null || manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
        {
            return "sha256 must be 64 hex characters";
        }

        // The size is optional; when present it must be positive and at most MaxInstallerBytes.
        if (manifest.SizeBytes is { } size && (size <= 0 || size > MaxInstallerBytes))
        {
            return "sizeBytes is out of range";
        }

        return null;
    }

    public async Task<string> DownloadAndVerifyAsync(
        UpdateManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        // Validation is repeated because a caller can pass a manifest that never went through
        // CheckAsync.
        var problem = ValidateManifest(manifest);
        if (problem is not null)
        {
            throw new UpdateVerificationException("The update information isn't valid: " + problem + ".");
        }

        Directory.CreateDirectory(_downloadDirectory);
        var fileName = $"MiravexPcCare-Setup-{Version.Parse(manifest.Version)}.exe";
        var target = Path.Combine(_downloadDirectory, fileName);
        // Bytes are written under the .partial name and only get the final name after the hash
        // matches.
        var partial = target + ".partial";

        // ResponseHeadersRead returns once headers arrive, so the body is streamed through the
        // loop below rather than buffered in memory.
        using (var response = await _http.GetAsync(
            manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            // A non-success status throws HttpRequestException, which reaches the caller
            // unwrapped.
            response.EnsureSuccessStatusCode();

            // The request follows redirects, and the handler doesn't know
            // AllowedUpdateHosts, so a URL that passed validation can resolve to
            // bytes on another host. Re-check where the bytes actually came from
            // before anyone can run them.
            var resolvedUri = response.RequestMessage?.RequestUri;
            if (resolvedUri is null
                || resolvedUri.Scheme != Uri.UriSchemeHttps
                || !_product.AllowedUpdateHosts.Contains(resolvedUri.Host, StringComparer.OrdinalIgnoreCase))
            {
                throw new UpdateVerificationException(
                    "The download was redirected to a location PC Care doesn't trust, so it was stopped.");
            }

            // The server's Content-Length takes precedence over the manifest size; only progress
            // reporting uses either.
            var expectedLength = response.Content.Headers.ContentLength ?? manifest.SizeBytes;

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using (var destination = new FileStream(partial, FileMode.Create, FileAccess.Write,
                             FileShare.None, bufferSize: 81920, useAsync: true))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                {
                    total += read;
                    // The cap is checked before hashing and writing, so the chunk that crosses 1
                    // GiB is never written.
                    if (total > MaxInstallerBytes)
                    {
                        throw new UpdateVerificationException(
                            "The download was larger than expected, so it was stopped.");
                    }

                    hash.AppendData(buffer, 0, read);
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);

                    // Reporting is skipped when no positive length is known, avoiding a division
                    // by zero; with 81920 of 163840 bytes read it reports 0.5.
                    if (expectedLength is > 0 && progress is not null)
                    {
                        progress.Report((double)total / expectedLength.Value);
                    }
                }

                // The digest is lowercase hex and the comparison ignores case, so an uppercase
                // hash in the manifest still matches.
                var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
                if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The stream is closed first because it was opened with FileShare.None, and
                    // deleting the file while it is open would fail.
                    await destination.DisposeAsync();
                    File.Delete(partial);
                    throw new UpdateVerificationException(
                        "The downloaded file doesn't match the expected fingerprint (SHA-256), so it was deleted and won't be run.");
                }
            }
        }

        // Runs after both using blocks end, so the file handle is closed; overwrite replaces an
        // earlier download of the same version.
        File.Move(partial, target, overwrite: true);

        // The signature is checked at the final .exe path, and the file is deleted before throwing
        // if either check fails.
        if (_product.RequireSignedUpdates)
        {
            var signature = _signatures.Verify(target);
            if (!signature.IsTrusted)
            {
                File.Delete(target);
                throw new UpdateVerificationException(
                    "The update's digital signature couldn't be verified, so it was deleted and won't be run. "
                    + signature.Detail);
            }

            // An empty expected subject skips this match; otherwise the signer's subject must
            // contain it, ignoring case, and a null subject fails.
            if (!string.IsNullOrEmpty(_product.ExpectedUpdateSignerSubject)
                && (signature.SignerSubject is null
                    || !signature.SignerSubject.Contains(
                        _product.ExpectedUpdateSignerSubject, StringComparison.OrdinalIgnoreCase)))
            {
                File.Delete(target);
                throw new UpdateVerificationException(
                    "The update is signed by someone other than " + _product.PublisherName
                    + ", so it was deleted and won't be run.");
            }
        }

        _log.Info($"Update {manifest.Version} downloaded and verified: {target}");
        return target;
    }

    public void LaunchInstaller(string installerPath)
    {
        _log.Info("Starting installer " + installerPath);
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
    }

    /// <summary>
    /// A missing build or revision (-1) becomes 0, so 2.1 becomes 2.1.0.0.
    /// </summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static string Display(Version v) => v.Revision <= 0 ? v.ToString(3) : v.ToString(4);
}
