/*
 * Wraps Windows event log entries as display rows, and pairs labels with period and log filters
 * whose text form is just the label.
 */
using Miravex.PcCare.Diagnostics.Events;
namespace Miravex.PcCare.App.ViewModels;
public sealed record EventRow(WindowsEventEntry Entry)
{
    /// <summary>
    /// Entries with no creation time show "Not recorded"; otherwise the day and short month are
    /// followed by the culture's short time, such as "3 Mar 14:05" in a 24-hour culture.
    /// </summary>
    public string TimeText => Entry.TimeCreated is { } time ? time.LocalDateTime.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture) + " " + time.LocalDateTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern, System.Globalization.CultureInfo.CurrentCulture) : "Not recorded";
    /// <summary>
    /// Missing times become MinValue, so they sort before every recorded time in ascending order.
    /// </summary>
    public DateTimeOffset SortTime => Entry.TimeCreated ?? DateTimeOffset.MinValue;
    public string SeverityText => Entry.Severity.ToString();
    public string LogText => Entry.Log.ToString();
    public string Provider => Entry.Provider;
    public int EventId => Entry.EventId;
    public string ShortDescription => Entry.ShortDescription;
    public string InvestigateLabel => $"Investigate or run a scan: {Entry.Severity} event {Entry.EventId} from {Entry.Provider}";
    public override string ToString() => $"{SeverityText}, {TimeText}, {Provider}, event ID {EventId}: {ShortDescription}";
}
/// <summary>
/// The ToString override makes lists of these choices show only Label.
/// </summary>
public sealed record PeriodChoice(string Label, EventPeriod Period) { public override string ToString() => Label; }
public sealed record LogChoice(string Label, IReadOnlySet<EventLogKind> Logs) { public override string ToString() => Label; }
