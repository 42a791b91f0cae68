namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// A single event as it comes off a log reader. Its description, event data and task
/// category are produced through callbacks, only when something asks for them.
/// </summary>
public sealed record RawEventRecord(
    string Provider,
    int EventId,
    int Level,
    DateTimeOffset? TimeCreated,
    long? RecordId,
    string MachineName,
    int? ProcessId,
    Func<string> Describe,
    Func<IReadOnlyList<string>> EventData,
    Func<string> TaskCategory);
