namespace Miravex.PcCare.Security.Mrt;

/// <summary>
/// How a MRT run ended. Kept apart from <see cref="MrtRun"/> on purpose: MRT's own exit
/// code says what the cleanup scan found and fixed, and reporting the launch mechanism's outcome as if it were
/// that result misreports a successful cleanup whenever the two disagree.
/// </summary>
public enum MrtLaunchKind
{
    /// <summary>
    /// Closed only means the process ended. What the cleanup found comes from MRT's exit code and
    /// log, not from this value.
    /// </summary>
    Closed,
    Declined,
    CouldNotStart,
    StoppedWaiting
}
