using Miravex.PcCare.Security.Defender;

namespace Miravex.PcCare.App.Services;

public sealed partial class SecurityScanController
{
    /// <summary>
    /// Asks Microsoft Defender Antivirus to get its latest security intelligence and shows what it
    /// reported, with the versions before and after when Defender gave them.
    /// </summary>
    /// <param name="withApproval">
    /// Whether the update runs with administrator approval, which may make Windows ask for it.
    /// </param>
    public async Task UpdateAsync(bool withApproval = false)
    {
        if (!CanStart)
        {
            _status.Announce(OtherOperationText
                ?? "A Microsoft security tool is already running. Please wait for it to finish.");
            return;
        }

        // Recorded before the run, so the retry with approval repeats the update rather than a scan.
        _lastRequestWasUpdate = true;

        Begin("Microsoft Defender: updating security intelligence", "Result from Microsoft Defender Antivirus");

        try
        {
            var outcome = await _defender.UpdateDefinitionsAsync(
                withApproval,
                CancellationToken.None,
                toolStarted: () => OnUi(MarkRunning));

            var (state, tone) = outcome.Kind switch
            {
                UpdateOutcomeKind.Updated or UpdateOutcomeKind.NoNewerVersion => (ScanOperationState.Completed, OutcomeTone.Good),
                UpdateOutcomeKind.CompletedUnverified => (ScanOperationState.Completed, OutcomeTone.Neutral),
                _ => (ScanOperationState.Failed, OutcomeTone.Problem),
            };

            // Either version may be missing; the note names only what Defender reported.
            var versions = new List<string>();
            if (outcome.VersionBefore is { } before) versions.Add($"version before: {before}");
            if (outcome.VersionAfter is { } after) versions.Add($"version now: {after}");

            Finish(
                state,
                outcome.Headline,
                outcome.Detail ?? "",
                note: versions.Count == 0 ? null : "Security intelligence " + string.Join("; ", versions) + ".",
                tone,
                suggestWindowsSecurity: state == ScanOperationState.Failed,
                canRetry: outcome.AdministratorApprovalMayHelp);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException or System.Management.ManagementException)
        {
            _log.Error("Security intelligence update failed unexpectedly", exception);
            Finish(
                ScanOperationState.OutcomeUnavailable,
                "Update outcome unavailable.",
                "PC Care ran into a problem while waiting for Microsoft Defender. " +
                "Open Windows Security to see whether the update finished.",
                note: null,
                OutcomeTone.Problem,
                suggestWindowsSecurity: true,
                canRetry: false);
        }
    }
}
