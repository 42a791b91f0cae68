namespace Miravex.PcCare.Security.Operations;

/// <summary>The persisted security operation state.</summary>
/// <remarks>
///     <para>
///         The two throttle timestamps are persisted here, rather than held in memory, so a
///         restart cannot defeat them.
///     </para>
/// </remarks>
public sealed record SecurityState
{
    /// <summary>State format version.</summary>
    public int Version { get; init; } = 1;

    /// <summary>The operation in flight, or <see langword="null"/>.</summary>
    public ActiveSecurityOperation? Active { get; init; }

    /// <summary>The last finished operation, or <see langword="null"/>.</summary>
    public SecurityOperationRecord? LastOperation { get; init; }

    /// <summary>When a threat report was last filed, for the report throttle.</summary>
    public DateTimeOffset? LastThreatReportedAt { get; init; }

    /// <summary>When MRT was last run, for the MRT throttle.</summary>
    public DateTimeOffset? LastMrtLaunchAt { get; init; }
}
