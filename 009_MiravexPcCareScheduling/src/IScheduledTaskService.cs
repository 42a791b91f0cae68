namespace Miravex.PcCare.Scheduling
{
    /// <summary>
    /// The state of the scheduled Windows task.
    /// </summary>
    public enum ScheduledTaskState
    {
        NotRegistered,
        /// <summary>
        /// Unlike NotRegistered, the task may exist but its state could not be mapped.
        /// </summary>
        Unknown,
        Disabled,
        Queued,
        Ready,
        Running
    }

    /// <summary>
    /// The outcome of a scheduled run.
    /// </summary>
    public enum ScheduledRunOutcome
    {
        Completed = 0,
        /// <summary>
        /// Values are explicit from here on: 1 is never assigned, so the Skipped codes run 2 to 7;
        /// stored or cast numbers change if a member is inserted or reordered.
        /// </summary>
        SkippedNotSubscribed = 2,
        SkippedNotEnabled,
        SkippedNothingApproved,
        SkippedAnotherCleanupRunning,
        SkippedNotDue,
        SkippedAlreadyRan
    }

    /// <summary>
    /// What Task Scheduler reports for a task, copied out as plain data (never a live COM object).
    /// LastTaskResult is the last run's exit code, a <see cref="ScheduledRunOutcome"/> for the cleanup task.
    /// </summary>
    public sealed record ScheduledTaskStatus(
        ScheduledTaskState State,
        DateTime? LastRunTime,
        int? LastTaskResult,
        DateTime? NextRunTime)
    {
        public bool Exists => State != ScheduledTaskState.NotRegistered;
    }

    /// <summary>
    /// A service that manages the scheduled Windows task for automatic checkups.
    /// </summary>
    public interface IScheduledTaskService
    {
        string TaskName { get; }
        void Register(string taskXml);
        void Unregister();
        ScheduledTaskStatus GetStatus();
        void RunNow();
        void Validate(string taskXml);
    }
}
