/*
 * Checks ScheduledMaintenanceRunner on a daily 10:00 cleanup schedule seen at 12:00, so one
 * occurrence, 10:00 today, is due. Each Runner call builds a new runner over the same settings,
 * history, engine and ledger file, so only the ledger carries which occurrence was claimed,
 * skipped or run between calls. The runner is expected to check schedule and approval, then the
 * plan, then the approved categories before it scans with the real temp-file scanner and hands
 * files to the engine. Each outcome writes a history entry, and a blocked engine must give the
 * occurrence back.
 */
using Miravex.PcCare.Cleanup;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.History;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Scanning;
using Miravex.PcCare.Scheduling;
using Miravex.PcCare.Tests.Cleanup;

namespace Miravex.PcCare.Tests.Scheduling;

public sealed class RunnerTests : IDisposable
{
    // Wednesday 5 March 2025, 12:00 UTC; a daily 10:00 run is due at 10:00 today.
    private static readonly DateTimeOffset Now = new(2025, 3, 5, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The due occurrence as the ledger stores it: a plain DateTime for 10:00 on 5 March.
    /// </summary>
    private static readonly DateTime Due = new(2025, 3, 5, 10, 0, 0);

    private readonly TempFolder _temp = new();
    private readonly Settings _settings = new();
    private readonly History _history = new();
    private readonly Engine _engine = new();
    private readonly LockedJsonFile<ScheduleRunLedger> _ledger;

    public RunnerTests()
    {
        _ledger = new LockedJsonFile<ScheduleRunLedger>(_temp.File("runs.json"));
        // The schedule is enabled, approved a day before, runs daily at 10:00, and has only
        // user-temp both chosen and approved.
        var s = _settings.Current.Schedule;
        s.Enabled = true;
        s.ApprovedAt = Now.AddDays(-1);
        s.Frequency = ScheduleFrequency.Daily;
        s.TimeOfDay = new TimeOnly(10, 0);
        s.Categories = ["user-temp"];
        s.ApprovedCategories = ["user-temp"];
    }

    public void Dispose() => _temp.Dispose();

    private sealed class Settings : ISettingsStore
    {
        public AppSettings Current { get; } = new();
        public event EventHandler? Saved;
        public void Save() => Saved?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Entries are appended in order and each append raises Changed. GetLatest returns the last
    /// matching entry.
    /// </summary>
    private sealed class History : IHistoryStore
    {
        public List<HistoryEntry> Entries { get; } = [];
        public event EventHandler? Changed;
        public void Append(HistoryEntry entry) { Entries.Add(entry); Changed?.Invoke(this, EventArgs.Empty); }
        public IReadOnlyList<HistoryEntry> LoadAll() => Entries;
        public HistoryEntry? GetLatest(Func<HistoryEntry, bool> predicate) => Entries.LastOrDefault(predicate);
        public void Clear() => Entries.Clear();
    }

    private sealed class Plan(bool subscriber) : IEntitlementService
    {
        public Entitlement Current => subscriber ? new Entitlement(EntitlementLevel.Subscriber, null, null) : Entitlement.Locked;
        public event EventHandler? Changed { add { } remove { } }
    }

    /// <summary>Stands in for the Windows-only delete path: refuses while Blocked, else deletes nothing.</summary>
    private sealed class Engine : ICleanupEngine
    {
        public bool Blocked { get; set; }
        public List<CleanupRequest> Requests { get; } = [];

        public Task<CleanupResult> ExecuteAsync(CleanupRequest request, IProgress<CleanupProgress>? progress,
            CancellationToken cancellationToken)
        {
            // Every request is kept, blocked or not, so tests can index requests in call order.
            Requests.Add(request);
            return Task.FromResult(new CleanupResult
            {
                StartedAt = Now, FinishedAt = Now, Cancelled = false, BlockedByAnotherCleanup = Blocked,
                Deleted = Blocked ? [] : request.ApprovedFiles.Select(f => new CleanupOutcome(f.CategoryId, f.FullPath, f.Length, null)).ToList(),
                Skipped = [], NotAttempted = 0, FoldersRemoved = 0, DriveChanges = [],
            });
        }
    }

    private ScheduledMaintenanceRunner Runner(bool subscriber = true)
    {
        // Known folders are rooted in the temp folder, so the scanner finds only the files the
        // tests write, such as those under Local\Temp.
        var local = Path.Combine(_temp.Path, "Local");
        return new ScheduledMaintenanceRunner(_settings, new Plan(subscriber), new TempFileScanner(new QuietLog()), _engine,
            _history, new FakeKnownFolders(Path.Combine(local, "Temp"), local, _temp.Path, [_temp.Path, local]),
            new QuietLog(), new FixedTime(Now), _ledger);
    }

    [Fact]
    public async Task A_schedule_that_is_off_or_unapproved_is_skipped_and_recorded_without_a_claim()
    {
        // Off and unapproved schedules both stop before any claim.
        _settings.Current.Schedule.Enabled = false;
        Assert.Equal(ScheduledRunOutcome.SkippedNotEnabled, await Runner().RunAsync(default));
        _settings.Current.Schedule.Enabled = true;
        _settings.Current.Schedule.ApprovedAt = null;
        Assert.Equal(ScheduledRunOutcome.SkippedNotEnabled, await Runner().RunAsync(default));

        // Each skip still reaches history, while the ledger stays at its defaults and the engine
        // is never called.
        Assert.Equal(2, _history.Entries.Count(e => e.Kind == HistoryEntryKind.ScheduledRunSkipped));
        Assert.Equal(new ScheduleRunLedger(), _ledger.Read());
        Assert.Empty(_engine.Requests);
    }

    [Fact]
    public async Task Without_a_subscription_nothing_runs_and_each_occurrence_is_recorded_once()
    {
        Assert.Equal(ScheduledRunOutcome.SkippedNotSubscribed, await Runner(subscriber: false).RunAsync(default));
        // The second run finds the same 10:00 occurrence already recorded as skipped and adds no
        // history entry.
        Assert.Equal(ScheduledRunOutcome.SkippedNotSubscribed, await Runner(subscriber: false).RunAsync(default));

        Assert.Equal(HistoryEntryKind.ScheduledRunSkipped, Assert.Single(_history.Entries).Kind);
        Assert.Equal(new ScheduleRunLedger { LastSkippedOccurrence = Due }, _ledger.Read());
        Assert.Empty(_engine.Requests);
    }

    [Fact]
    public async Task Categories_not_approved_or_no_longer_defined_are_not_cleaned()
    {
        // Chosen {user-temp, gone} and approved {gone, crash-dumps} share only gone, which names
        // no defined category, so nothing is left to clean.
        _settings.Current.Schedule.Categories = ["user-temp", "gone"];
        _settings.Current.Schedule.ApprovedCategories = ["gone", "crash-dumps"];

        Assert.Equal(ScheduledRunOutcome.SkippedNothingApproved, await Runner().RunAsync(default));

        Assert.Equal(HistoryEntryKind.ScheduledRunSkipped, Assert.Single(_history.Entries).Kind);
        // Unlike the plan skip, this one claims the occurrence as LastOccurrence.
        Assert.Equal(Due, _ledger.Read().LastOccurrence);
        Assert.Empty(_engine.Requests);
    }

    [Fact]
    public async Task A_due_run_scans_and_cleans_once_and_hands_the_occurrence_back_when_blocked()
    {
        // Two 40-byte files dated 30 days back: one under Local\Temp for user-temp, and one in
        // CrashDumps, a category that is not approved.
        var old = TestFiles.Write(Path.Combine(_temp.Path, "Local", "Temp", "old.tmp"), 40, Now.UtcDateTime.AddDays(-30));
        TestFiles.Write(Path.Combine(_temp.Path, "Local", "CrashDumps", "x.dmp"), 40, Now.UtcDateTime.AddDays(-30));

        _engine.Blocked = true;
        // A blocked engine leaves LastOccurrence empty, so the same occurrence stays open for the
        // next call.
        Assert.Equal(ScheduledRunOutcome.SkippedAnotherCleanupRunning, await Runner().RunAsync(default));
        Assert.Null(_ledger.Read().LastOccurrence);

        _engine.Blocked = false;
        Assert.Equal(ScheduledRunOutcome.Completed, await Runner().RunAsync(default));
        // After the run completes, a third call at the same instant finds the occurrence already
        // run.
        Assert.Equal(ScheduledRunOutcome.SkippedAlreadyRan, await Runner().RunAsync(default));

        // Only the approved category was scanned and handed over.
        Assert.Equal([old], _engine.Requests[1].ApprovedFiles.Select(f => f.FullPath));
        // Index 1 is the completed run's request, since the blocked run made request 0.
        Assert.Equal(["user-temp"], _engine.Requests[1].Categories.Select(c => c.Id));
        // The request asks for files at least seven days old, which the 30-day-old file passes.
        Assert.Equal(TimeSpan.FromDays(7), _engine.Requests[1].MinimumAge);
        // History holds the blocked run's skip and then the cleanup, which reports one file and 40
        // bytes.
        Assert.Equal([HistoryEntryKind.ScheduledRunSkipped, HistoryEntryKind.ScheduledCleanup], _history.Entries.Select(e => e.Kind));
        Assert.Equal((1, 40L), (_history.Entries[1].FilesDeleted, _history.Entries[1].BytesFreed));
        // The ledger ends with the occurrence and run time set and no skipped occurrence, because
        // the blocked skip was not kept there.
        Assert.Equal(new ScheduleRunLedger { LastOccurrence = Due, LastRunAt = Now }, _ledger.Read());
    }
}
