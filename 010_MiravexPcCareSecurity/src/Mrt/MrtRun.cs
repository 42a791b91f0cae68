namespace Miravex.PcCare.Security.Mrt;

/// <summary>
/// One MRT scan's outcome, as pulled from a log.
///
/// <para><c>StartedAt</c>/<c>FinishedAt</c>, <c>RunMode</c> and <c>ReturnCode</c> are nullable
/// because a log entry may not include them.</para>
/// </summary>
public sealed partial record MrtRun(
    string ToolVersion,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string? RunMode,
    IReadOnlyList<string> SummaryLines,
    int? ReturnCode)
{
    /// <summary>
    /// The run's return code reports at least one detected infection (return code 6-13).
    /// </summary>
    public bool ReportsInfection => ReturnCode is >= 6 and <= 13;
}

/// <summary>How the last run's return code should be read.</summary>
public static class MrtReturnCodes
{
    /// <summary>
    /// Describes an MRT return code. Returns <c>null</c> when no code is known; use
    /// <see cref="MrtRun.ReportsInfection"/>/<see cref="MrtRun.IsComplete"/> on the run itself
    /// for its state.
    /// </summary>
    public static string? Describe(int? code) => code switch
    {
        null => null,
        0 => "No infection found.",
        1 => "OS environment error.",
        2 => "Not running as an administrator.",
        3 => "Not a supported version of Windows.",
        4 => "Error initializing the scanner (Microsoft advises downloading a new copy of the tool).",
        6 => "At least one infection detected. No errors.",
        7 => "At least one infection was detected, but errors were encountered.",
        8 => "At least one infection was detected and removed, but manual steps are required for a complete removal.",
        9 => "At least one infection was detected and removed, but manual steps are required for complete removal and errors were encountered.",
        10 => "At least one infection was detected and removed, but a restart is required for complete removal.",
        11 => "At least one infection was detected and removed, but a restart is required for complete removal and errors were encountered.",
        12 => "At least one infection was detected and removed, but both manual steps and a restart are required for complete removal.",
        13 => "At least one infection was detected and removed, but a restart is required. No errors were encountered.",
        _ => "A return code Microsoft doesn't document."
    };
}
