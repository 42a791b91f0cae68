namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// The two fixed periods offered to the user — no custom date picker.
/// </summary>
public enum EventPeriod
{
    /// <summary>
    /// Last24Hours is 0, so it is the default value.
    /// </summary>
    Last24Hours = 0,
    Last7Days = 1,
}
