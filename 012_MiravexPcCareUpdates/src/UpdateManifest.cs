using System.Text.Json.Serialization;

namespace Miravex.PcCare.Updates;

/// <summary>
/// The file published to the update server describing the newest release.
/// </summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("installerUrl")] string InstallerUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("sizeBytes")] long? SizeBytes = null,
    [property: JsonPropertyName("publishedAt")] DateTimeOffset? PublishedAt = null,
    [property: JsonPropertyName("releaseNotes")] string? ReleaseNotes = null,
    [property: JsonPropertyName("releaseNotesUrl")] string? ReleaseNotesUrl = null,
    [property: JsonPropertyName("minimumWindowsBuild")] int? MinimumWindowsBuild = null);

/// <summary>The outcome of an update check.</summary>
public enum UpdateCheckStatus
{
    /// <summary>
    /// CheckAsync also returns UpToDate when the newer release needs a later Windows build than
    /// this PC has, with a message saying so.
    /// </summary>
    UpToDate,
    UpdateAvailable,
    Failed
}

/// <summary>What the rest of the app needs to know about an update check.</summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    UpdateManifest? Manifest,
    string Message);

/// <summary>
/// An installer download or signature check failed.
/// </summary>
public sealed class UpdateVerificationException : Exception
{
    /// <summary>
    /// Messages passed here are shown to the customer, so they stay in plain wording.
    /// </summary>
    public UpdateVerificationException(string message) : base(message)
    {
    }
}
