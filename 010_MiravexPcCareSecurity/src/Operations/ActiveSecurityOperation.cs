namespace Miravex.PcCare.Security.Operations;

/// <summary>A live security operation, owned or running externally.</summary>
/// <param name="Kind">What is being done.</param>
/// <param name="StartedAt">UTC wall clock at start.</param>
/// <param name="OwnerProcessId">The PC CARE process that holds the lock.</param>
/// <param name="OwnerStartedAt">
///     The owner's start time, used to detect PID reuse after a crash.
/// </param>
/// <param name="ToolProcessId">The scan process, or <see langword="null"/> locally.</param>
/// <param name="ToolStartedAt">The tool start time, used to confirm external runs.</param>
public sealed record ActiveSecurityOperation(
    SecurityOperationKind Kind,
    DateTimeOffset StartedAt,
    int OwnerProcessId,
    DateTimeOffset? OwnerStartedAt,
    int? ToolProcessId,
    DateTimeOffset? ToolStartedAt);
