namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// Which Windows event log an entry came from, so the log name Windows uses
/// can live in one private mapping rather than leaking into the model.
/// </summary>
public enum EventLogKind
{
    /// <summary>
    /// Application is 0, so it is the default value.
    /// </summary>
    Application = 0,
    System = 1,
}
