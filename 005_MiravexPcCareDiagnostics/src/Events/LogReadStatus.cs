namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// Why a log did or did not yield entries. The failure reasons stay
/// distinct, never one "could not read".
/// </summary>
public enum LogReadStatus
{
    /// <summary>
    /// Read is 0, so an unset status reads as Read.
    /// </summary>
    Read = 0,
    AccessDenied = 1,
    NotFound = 2,
    Failed = 3,
    Cancelled = 4,
}
