namespace Miravex.PcCare.Security.Execution;

/// <summary>
/// The started tool's process ID and start time, so the gate can tell it apart from a later process with the
/// same ID. StartedAt is null when Windows wouldn't say.
/// </summary>
public sealed record ToolProcessInfo(int ProcessId, DateTimeOffset? StartedAt);
