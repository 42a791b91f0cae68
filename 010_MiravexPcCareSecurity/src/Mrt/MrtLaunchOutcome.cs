namespace Miravex.PcCare.Security.Mrt;

/// <summary>
/// How a launch of MRT ended, in words to show, with the run matched in MRT's log when one was read.
/// </summary>
/// <param name="Kind">How the launch itself ended; what MRT found is in <paramref name="Run"/>.</param>
/// <param name="LaunchedAt">When the launch was asked for or made.</param>
/// <param name="Run">The logged run that belongs to this launch, or <see langword="null"/>.</param>
/// <param name="LogStatus">What reading the log found, or <see langword="null"/> when it wasn't read.</param>
public sealed record MrtLaunchOutcome(
    MrtLaunchKind Kind,
    DateTimeOffset LaunchedAt,
    string Headline,
    string Detail,
    MrtRun? Run,
    MrtLogStatus? LogStatus);
