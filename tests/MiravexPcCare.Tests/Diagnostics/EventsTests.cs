/*
 * Tests the event-log pipeline. EventCollector reads the Application and System logs through
 * FakeEventLogs for a chosen period. EventViewBuilder turns the resulting collection and a log and
 * severity filter into rows, counts, a view state and notes on its limitations. Cases cover level
 * filtering, a log that can't be opened, a read that breaks part-way, the list and count limits,
 * merging a failed refresh with an earlier read, and refusal under a locked plan.
 */
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Diagnostics.Events;
using static Miravex.PcCare.Tests.Diagnostics.FakeEventLogs;

namespace Miravex.PcCare.Tests.Diagnostics;

public sealed class EventsTests
{
    private static readonly HashSet<EventLogKind> BothLogs = [EventLogKind.Application, EventLogKind.System];
    private static readonly HashSet<EventSeverity> AllLevels = [EventSeverity.Critical, EventSeverity.Error, EventSeverity.Warning];

    private static Task<EventCollection> Collect(FakeEventLogs logs, EventPeriod period = EventPeriod.Last24Hours) =>
        new EventCollector(logs, new QuietLog()).CollectAsync(period, CancellationToken.None);

    [Fact]
    public async Task Collects_both_logs_over_the_period_and_keeps_only_critical_error_and_warning()
    {
        var logs = new FakeEventLogs();
        // Raw takes a level, minutes ago and a record ID; levels 1 to 4 are given newest first,
        // and the level-4 record (ID 4) is dropped, leaving critical 1, error 2 twice and warning
        // 3.
        logs.Logs["Application"] = () => [Raw(2, 1, 5), Raw(4, 2, 4), Raw(1, 3, 3), Raw(3, 4, 2), Raw(2, 5, 1)];

        var day = await Collect(logs);
        await Collect(logs, EventPeriod.Last7Days);

        // Each collection asks both logs, Application then System, passing the period as a span of
        // 24 hours or 7 days.
        Assert.Equal(
            [("Application", TimeSpan.FromHours(24)), ("System", TimeSpan.FromHours(24)),
             ("Application", TimeSpan.FromDays(7)), ("System", TimeSpan.FromDays(7))],
            logs.Asked);
        var app = day.For(EventLogKind.Application);
        Assert.Equal(LogReadStatus.Read, app.Status);
        // Kept entries stay in the newest-first order the source yields.
        Assert.Equal([5L, 3, 2, 1], app.Entries.Select(e => e.RecordId!.Value));
        Assert.Equal((1, 2, 1), (app.CountFor(EventSeverity.Critical), app.CountFor(EventSeverity.Error), app.CountFor(EventSeverity.Warning)));

        // The view shows only the chosen levels, newest first, and counts nothing outside them.
        var errorsOnly = EventViewBuilder.Build(day, new EventFilter(BothLogs, new HashSet<EventSeverity> { EventSeverity.Error }));
        Assert.Equal(EventViewState.Events, errorsOnly.State);
        Assert.Equal([5L, 1], errorsOnly.Rows.Select(r => r.RecordId!.Value));
        // With only Error chosen, the two level-2 records make both the error count and the total
        // 2.
        Assert.Equal((0, 2, 0, 2), (errorsOnly.CriticalCount, errorsOnly.ErrorCount, errorsOnly.WarningCount, errorsOnly.Total));
        Assert.False(errorsOnly.IsPartial);

        var systemOnly = EventViewBuilder.Build(day, new EventFilter(new HashSet<EventLogKind> { EventLogKind.System }, AllLevels));
        // System returned no records but was read without error, so the state is NoMatchingEvents,
        // not Unavailable.
        Assert.Equal(EventViewState.NoMatchingEvents, systemOnly.State);
    }

    [Fact]
    public async Task A_log_that_cannot_be_read_is_reported_as_such_and_the_other_log_still_shows()
    {
        var logs = new FakeEventLogs();
        logs.Logs["Application"] = () => [Raw(2, 1, 1)];
        // UnauthorizedAccessException maps to AccessDenied, while the other exceptions in these
        // tests map to Failed.
        logs.Logs["System"] = () => throw new UnauthorizedAccessException();

        var collection = await Collect(logs);
        var system = collection.For(EventLogKind.System);
        Assert.Equal(LogReadStatus.AccessDenied, system.Status);
        Assert.False(system.HasData);

        var view = EventViewBuilder.Build(collection, new EventFilter(BothLogs, AllLevels));
        Assert.Equal(EventViewState.Events, view.State);
        Assert.True(view.IsPartial);
        // The failed log's Problem text is the view's only limitation.
        Assert.Equal([system.Problem], view.Limitations);

        // Nothing readable at all: counts are unavailable rather than zero.
        logs.Logs["Application"] = () => throw new IOException("gone");
        var none = EventViewBuilder.Build(await Collect(logs), new EventFilter(BothLogs, AllLevels));
        Assert.Equal(EventViewState.Unavailable, none.State);
        Assert.Null(none.Total);
        // CountText writes a null count as the word Unavailable.
        Assert.Equal("Unavailable", none.CountText(none.ErrorCount));
        Assert.Equal(LogReadStatus.Failed, (await Collect(logs)).For(EventLogKind.Application).Status);
    }

    [Fact]
    public async Task A_walk_that_breaks_part_way_keeps_what_it_read_as_incomplete()
    {
        var logs = new FakeEventLogs();
        // ThenThrow yields two warnings and then throws, like a log that breaks mid-read.
        logs.Logs["System"] = () => ThenThrow(new InvalidOperationException("broken"), Raw(3, 1, 2), Raw(3, 2, 1));

        var collection = await Collect(logs);
        var system = collection.For(EventLogKind.System);
        // The two records read before the error are kept, and the log is marked both Failed and
        // StoppedEarly.
        Assert.Equal((LogReadStatus.Failed, true, 2), (system.Status, system.StoppedEarly, system.Entries.Count));

        var view = EventViewBuilder.Build(collection, new EventFilter(BothLogs, AllLevels));
        Assert.True(view.IsPartial);
        Assert.True(view.CountsAreMinimums);
        // Counts from a log that stopped early are lower bounds, so a warning count of 2 prints as
        // 2+.
        Assert.Equal("2+", view.CountText(view.WarningCount));

        // No warnings selected: nothing matched, but only in what could be read.
        var errors = EventViewBuilder.Build(collection, new EventFilter(BothLogs, new HashSet<EventSeverity> { EventSeverity.Error }));
        Assert.Equal(EventViewState.NoMatchingEventsInReadableLogs, errors.State);
    }

    [Fact]
    public async Task The_list_and_the_counts_stop_at_their_limits_and_say_so()
    {
        var logs = new FakeEventLogs();
        // One record more than CountLimit, with IDs counting down so they arrive newest first.
        var many = EventCollector.CountLimit + 1;
        logs.Logs["Application"] = () => Enumerable.Range(0, many).Select(i => Raw(2, i, many - i));

        var collection = await Collect(logs);
        var app = collection.For(EventLogKind.Application);
        // The list stops at ListLimit while counting goes on up to CountLimit, and both limit
        // flags are set.
        Assert.Equal(EventCollector.ListLimit, app.Entries.Count);
        Assert.Equal(EventCollector.CountLimit, app.CountFor(EventSeverity.Error));
        Assert.True(app.ListLimitReached && app.CountLimitReached);

        var view = EventViewBuilder.Build(collection, new EventFilter(BothLogs, AllLevels));
        Assert.True(view.CountsAreMinimums);
        Assert.Contains(view.Limitations, l => l.Contains($"newest {EventCollector.ListLimit}"));
    }

    [Fact]
    public async Task A_log_that_fails_on_refresh_keeps_the_earlier_read_of_the_same_period()
    {
        var logs = new FakeEventLogs();
        logs.Logs["System"] = () => [Raw(1, 1, 1)];
        var earlier = await Collect(logs);
        logs.Logs["System"] = () => throw new InvalidOperationException("busy");

        // MergeWithPrevious keeps the earlier System read when the new one failed, marks it
        // IsRetained, and keeps its critical count of 1.
        var merged = (await Collect(logs)).MergeWithPrevious(earlier);
        var system = merged.For(EventLogKind.System);
        Assert.True(system.IsRetained);
        Assert.Equal(1, system.CountFor(EventSeverity.Critical));
        var view = EventViewBuilder.Build(merged, new EventFilter(BothLogs, AllLevels));
        Assert.Contains(view.Limitations, l => l.Contains("couldn't be refreshed"));

        // Another period's counts would misstate this one, so they are not carried over.
        var week = (await Collect(logs, EventPeriod.Last7Days)).MergeWithPrevious(earlier);
        Assert.False(week.For(EventLogKind.System).HasData);
    }

    [Fact]
    public void A_locked_plan_is_refused_before_any_log_is_read()
    {
        var logs = new FakeEventLogs();
        var collector = new EventCollector(logs, new QuietLog(), toolAccess: LockedPlan.Access);

        // The task is discarded unawaited, so the refusal has to throw from the call itself; Asked
        // stays empty, proving no log was opened.
        var refused = Assert.Throws<ToolsLockedException>(() => { _ = collector.CollectAsync(EventPeriod.Last24Hours, CancellationToken.None); });
        Assert.Equal(ToolArea.Diagnostics, refused.Area);
        Assert.Empty(logs.Asked);
    }
}
