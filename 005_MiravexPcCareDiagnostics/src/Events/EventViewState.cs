namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// What the events page shows.
/// </summary>
public enum EventViewState
{
    /// <summary>There are events to show.</summary>
    Events,

    /// <summary>The walk finished and nothing in either log matched.</summary>
    NoMatchingEvents,

    /// <summary>Nothing matched in the logs that could be read — a
    /// different sentence from "nothing happened".</summary>
    NoMatchingEventsInReadableLogs,

    /// <summary>The reading machinery itself failed; the logs said nothing.</summary>
    Unavailable,
}
