namespace Miravex.PcCare.Security.Mrt;

public sealed partial record MrtRun
{
    /// <summary>
    /// The run's block in the log reached its end: both its finish time and its return code were written.
    /// </summary>
    public bool IsComplete => FinishedAt is not null && ReturnCode is not null;
}
