namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// One entry from a Windows event log.
///
/// Text is pre-defaulted: a missing description is
/// <see cref="NoDescription" />, and the report truncates only the display,
/// never the stored value.
/// </summary>
public sealed record WindowsEventEntry
{
    /// <summary>What the report shows when Windows logged no description
    /// — never an empty quote.</summary>
    public const string NoDescription = "Windows has no description for this event.";

    /// <summary>
    /// Values are stored exactly as passed, without checks, so a null Description stays null rather
    /// than becoming NoDescription.
    /// </summary>
    public WindowsEventEntry(
        EventLogKind Log,
        string Provider,
        int EventId,
        EventSeverity Severity,
        DateTimeOffset? TimeCreated,
        long? RecordId,
        string? Description,
        IReadOnlyList<string> EventData,
        string? TaskCategory,
        string? MachineName,
        int? ProcessId)
    {
        this.Log = Log;
        this.Provider = Provider;
        this.EventId = EventId;
        this.Severity = Severity;
        this.TimeCreated = TimeCreated;
        this.RecordId = RecordId;
        this.Description = Description;
        this.EventData = EventData;
        this.TaskCategory = TaskCategory;
        this.MachineName = MachineName;
        this.ProcessId = ProcessId;
    }

    /// <summary>Application or System — which log the entry was read
    /// from.</summary>
    public EventLogKind Log { get; init; }

    /// <summary>The publishing provider's name.</summary>
    public string Provider { get; init; }

    /// <summary>The numeric event identifier, exactly as stored.</summary>
    public int EventId { get; init; }

    /// <summary>Critical, Error or Warning — the three the app reports.</summary>
    public EventSeverity Severity { get; init; }

    /// <summary>When it was recorded. Null when the log left the
    /// timestamp unreadable.</summary>
    public DateTimeOffset? TimeCreated { get; init; }

    /// <summary>Position of the entry within its own log, stored in
    /// 64 bits. Null when the entry carries none.</summary>
    public long? RecordId { get; init; }

    /// <summary>The event's text, or null when it has none. See
    /// <see cref="HasDescription" />.</summary>
    public string? Description { get; init; }

    /// <summary>The event's field values as text.</summary>
    public IReadOnlyList<string> EventData { get; init; }

    /// <summary>The task category, when Windows names one.</summary>
    public string? TaskCategory { get; init; }

    /// <summary>The machine that logged this event. Null when the log has
    /// none.</summary>
    public string? MachineName { get; init; }

    /// <summary>The process that logged this event. Null when the log
    /// has none. Windows reuses process identifiers, so on an older event
    /// this number may now belong to another process.</summary>
    public int? ProcessId { get; init; }

    /// <summary>
    /// The identity used to document an event: provider and event id.
    /// Record Id is excluded — it is a per-log position, so the same cause
    /// reads differently on two PCs.
    /// </summary>
    public (string Provider, int EventId) Key => (Provider, EventId);

    /// <summary>True when Windows supplied a description.</summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    /// <summary>
    /// The first line of the description, for a compact list row. Display
    /// only — <see cref="Description" /> keeps the whole text.
    /// </summary>
    public string ShortDescription
    {
        get
        {
            // Blank or whitespace-only text counts as missing, so the row shows the fixed sentence
            // and never an empty quote.
            if (!HasDescription)
            {
                return NoDescription;
            }

            // Trimming first keeps leading line breaks from hiding the text. HasDescription
            // guarantees at least one non-empty piece, so index 0 always exists.
            var first = Description!.Trim().Split(['\r', '\n'], 2,
                StringSplitOptions.RemoveEmptyEntries)[0].Trim();

            // Longer lines are cut to 157 characters plus an ellipsis. A 200-character first line
            // becomes 158 characters, and a line of exactly 160 is kept whole.
            return first.Length > 160 ? first[..157] + "…" : first;
        }
    }

    /// <summary>
    /// The out parameters follow the constructor order, so positional patterns line up with
    /// construction.
    /// </summary>
    public void Deconstruct(
        out EventLogKind Log,
        out string Provider,
        out int EventId,
        out EventSeverity Severity,
        out DateTimeOffset? TimeCreated,
        out long? RecordId,
        out string? Description,
        out IReadOnlyList<string> EventData,
        out string? TaskCategory,
        out string? MachineName,
        out int? ProcessId)
    {
        Log = this.Log;
        Provider = this.Provider;
        EventId = this.EventId;
        Severity = this.Severity;
        TimeCreated = this.TimeCreated;
        RecordId = this.RecordId;
        Description = this.Description;
        EventData = this.EventData;
        TaskCategory = this.TaskCategory;
        MachineName = this.MachineName;
        ProcessId = this.ProcessId;
    }
}
