namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// The three levels the app reports, in display priority order. There is
/// deliberately no Information bucket.
/// </summary>
public enum EventSeverity
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 is not a named severity.
    /// </summary>
    Critical = 1,
    Error = 2,
    Warning = 3,
}
