namespace Miravex.PcCare.Security.Mrt;

/// <summary>
/// What was found when looking for the log of a MRT run. <see cref="NoLog"/> is a readable folder holding nothing
/// that is a MRT log. <see cref="Inaccessible"/> is a log that exists but cannot be opened. <see cref="Empty"/> is
/// zero bytes. <see cref="Unrecognized"/> is a log-shaped file carrying neither of MRT's markers, so nothing about
/// the run can be said.
/// </summary>
public enum MrtLogStatus
{
    /// <summary>
    /// Found is the one status not covered above. Every other value means nothing about the run
    /// could be read from a log.
    /// </summary>
    Found,
    NoLog,
    Empty,
    Inaccessible,
    Unrecognized
}
