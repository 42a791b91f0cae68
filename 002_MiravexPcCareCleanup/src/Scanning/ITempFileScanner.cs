namespace Miravex.PcCare.Scanning;

/// <summary>
/// Finds old temporary files in the chosen categories. Read-only: a scan never deletes anything.
/// </summary>
public interface ITempFileScanner
{
    /// <summary>
    /// Walks each available category's folder. Cancelling returns the partial result with
    /// Cancelled set rather than throwing.
    /// </summary>
    Task<TempScanResult> ScanAsync(
        IReadOnlyList<ResolvedCategory> categories,
        TempScanOptions options,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken);
}
