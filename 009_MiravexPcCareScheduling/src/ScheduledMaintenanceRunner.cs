using Miravex.PcCare.Cleanup;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.History;
using Miravex.PcCare.Core.IO;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Scanning;

namespace Miravex.PcCare.Scheduling;

/// <summary>
/// The overnight run: re-checks what is due <em>now</em>, then scans and cleans — the same two-step
/// path the manual Clean runs, minus the confirmation page.
///
/// Nothing here is trusted from an earlier look: settings, entitlement, and folders are read
/// afresh, and the allowlist is re-checked before anything is deleted.
/// </summary>
public sealed class ScheduledMaintenanceRunner(
    ISettingsStore settings,
    IEntitlementService entitlement,
    ITempFileScanner scanner,
    ICleanupEngine cleanup,
    IHistoryStore history,
    IKnownFolders folders,
    IAppLog log,
    TimeProvider? time = null,
    // Optional only for tests: null falls back to an in-memory ledger.
    LockedJsonFile<ScheduleRunLedger>? ledger = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    // In production the ledger is the locked file shared with the interactive app. Tests have no
    // reason to build the whole serialization stack just to test the logic, so a null file falls
    // back to an in-memory ledger that has the same read-then-write-if-changed shape.
    private readonly LockedJsonFile<ScheduleRunLedger>? _ledger = ledger;
    /// <summary>
    /// Only used when no ledger file is given; its contents last only as long as this runner
    /// instance.
    /// </summary>
    private ScheduleRunLedger _memoryLedger = new();

    public async Task<ScheduledRunOutcome> RunAsync(CancellationToken cancellationToken)
    {
        // Local time, because occurrences are built from the local calendar and clock time. The
        // same value becomes the StartedAt of any history entry.
        var started = _time.GetLocalNow();
        var schedule = settings.Current.Schedule;

        if (!schedule.Enabled || schedule.ApprovedAt is null)
        {
            RecordSkip(started, "Scheduled cleanup is turned off in PC Care, so nothing ran.");
            return ScheduledRunOutcome.SkippedNotEnabled;
        }

        // Deliberately no record and no history line: a task running before anything is due is
        // normal, and would otherwise fill the history with lines that look like something went wrong.
        if (ScheduleOccurrence.Latest(schedule, started.DateTime) is not { } occurrence)
        {
            log.Info("Scheduled maintenance: no cleanup is due yet.");
            return ScheduledRunOutcome.SkippedNotDue;
        }

        // The entitlement gate. Without an active subscription nothing runs, and the skip is
        // recorded only once per occurrence.
        var entitlementState = entitlement.Current;
        if (!entitlementState.IsSubscriber)
        {
            // Returning (null, false) leaves the ledger unwritten and skips the history line. A
            // second run for the same occurrence therefore stays silent.
            if (Ledger(ledger => ledger.LastSkippedOccurrence is { } seen && seen >= occurrence
                ? (null, false)
                : (ledger with { LastSkippedOccurrence = occurrence }, true)))
            {
                // This is also what an approved schedule looks like on a PC with no PC Care access
                // at all. Worth one line the first time, so it doesn't look like the app is broken
                // later on.
                RecordSkip(started,
                    "There's no active trial or subscription on this PC, so the scheduled cleanup didn't run. No files were touched. Your schedule is kept.");
            }

            return ScheduledRunOutcome.SkippedNotSubscribed;
        }

        // Claim this occurrence before doing anything else. A Stop/Start, a manual run arriving
        // just as the trigger fires, or a retried invocation must not produce a second scan.
        DateTime? previous = null;
        // The check and the write happen inside one call, under the file's lock when there is a
        // file, so two runs cannot both see the occurrence as unclaimed.
        var claimed = Ledger(ledger =>
        {
            if (ledger.LastOccurrence is { } done && done >= occurrence)
                return (null, false);

            // Kept so the claim can be undone later if the cleanup is refused; null means no
            // occurrence had been claimed before.
            previous = ledger.LastOccurrence;
            return (ledger with { LastOccurrence = occurrence, LastRunAt = started }, true);
        });

        if (!claimed)
        {
            log.Info("Scheduled maintenance: this occurrence already ran.");
            return ScheduledRunOutcome.SkippedAlreadyRan;
        }

        // The allowlist is re-read here, not trusted from the settings file: a hand-edited file, or
        // a definition that no longer exists, must not reach the overnight run.
        var approved = schedule.Categories
            .Intersect(schedule.ApprovedCategories, StringComparer.Ordinal)
            .Where(id => CleanupAllowlist.Definitions.Any(d => d.Id == id))
            .ToHashSet(StringComparer.Ordinal);

        // This can happen even while the schedule is enabled: the user's picks and the approved
        // list may not overlap, or the ids may no longer match any allowlist definition.
        if (approved.Count == 0)
        {
            RecordSkip(started, "No cleanup categories were approved for scheduled runs, so nothing ran.");
            return ScheduledRunOutcome.SkippedNothingApproved;
        }

        // Resolve is given the folders read now, so a category whose folder has moved points at
        // where it is today.
        var categories = CleanupAllowlist.Resolve(folders)
            .Where(c => approved.Contains(c.Id)).ToList();

        // Clamp again at run time: the file may have been edited outside the dialog, so the
        // minimum age is kept within 2–90 days.
        var minimumAge = TimeSpan.FromDays(Math.Clamp(schedule.MinimumFileAgeDays, 2, 90));

        log.Info("Scheduled maintenance starting for categories: "
                 + string.Join(", ", approved) + ".");

        // File age is measured against UTC now. The occurrence, by contrast, uses local time, so
        // age checks do not shift across a DST change.
        var scan = await scanner.ScanAsync(categories,
            new TempScanOptions(minimumAge, _time.GetUtcNow().UtcDateTime), progress: null,
            cancellationToken);

        var result = await cleanup.ExecuteAsync(
            new CleanupRequest(scan.EligibleFiles, categories, minimumAge), progress: null,
            cancellationToken);

        // A refused cleanup touched nothing, and the occurrence is handed back so the day's real
        // cleanup isn't skipped because another task was busy.
        if (result.BlockedByAnotherCleanup)
        {
            // Puts back the earlier LastOccurrence, so the next run finds this occurrence
            // unclaimed and tries it again. LastRunAt keeps this attempt's time.
            Ledger(ledger => (ledger with { LastOccurrence = previous }, true));
            RecordSkip(started,
                "Another PC Care task (a cleanup or a security scan) was running, so the scheduled" +
                " cleanup didn't run this time. No files were touched.");
            return ScheduledRunOutcome.SkippedAnotherCleanupRunning;
        }

        // Only a cleanup that really ran gets a Scheduled history entry. Each skip path writes its
        // own Skipped entry instead.
        history.Append(HistoryMapping.FromCleanup(result, HistoryEntryKind.ScheduledCleanup, scan));
        return ScheduledRunOutcome.Completed;
    }

    // Runs the closure under the shared file's lock, or against the in-memory ledger when no file
    // was given. Returns whether the closure asked for a write.
    private bool Ledger(Func<ScheduleRunLedger, (ScheduleRunLedger? changed, bool write)> action)
    {
        // Whatever WithLock returns is passed back unchanged. The in-memory path below returns the
        // closure's write flag the same way.
        if (_ledger is not null)
            return _ledger.WithLock(action);

        var (changed, write) = action(_memoryLedger);
        // A null result keeps the current ledger. So does a closure that asks for no write.
        if (changed is not null) _memoryLedger = changed;
        return write;
    }

    /// <summary>
    /// Writes a non-cleanup outcome to the log and the history, so a run that did nothing still
    /// says what happened.
    /// </summary>
    private void RecordSkip(DateTimeOffset started, string summary)
    {
        log.Info("Scheduled maintenance skipped: " + summary);

        history.Append(new HistoryEntry
        {
            Kind = HistoryEntryKind.ScheduledRunSkipped,
            StartedAt = started,
            FinishedAt = _time.GetLocalNow(),
            Summary = summary,
        });
    }
}
