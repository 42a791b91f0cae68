namespace Miravex.PcCare.Cleanup;

/// <summary>
/// Backend for deleting the files a scan (and therefore the preview) found.
/// </summary>
public interface ICleanupEngine
{
    /// <summary>
    /// Deletes the eligible files in the request, reporting progress as it goes.
    ///
    /// Cancelling stops part-way; whatever already happened stays happened, with no undo.
    /// </summary>
    Task<CleanupResult> ExecuteAsync(CleanupRequest request, IProgress<CleanupProgress>? progress, CancellationToken cancellationToken);
}
