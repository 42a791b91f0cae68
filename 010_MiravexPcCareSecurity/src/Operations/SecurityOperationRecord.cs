namespace Miravex.PcCare.Security.Operations;

/// <summary>The most recent finished security operation, for the popup line.</summary>
/// <param name="Kind">What was done.</param>
/// <param name="StartedAt">UTC wall clock at start.</param>
/// <param name="FinishedAt">UTC wall clock at finish, or <see langword="null"/>.</param>
/// <param name="Headline">The verdict headline.</param>
/// <param name="Detail">The supporting detail.</param>
public sealed record SecurityOperationRecord(
    SecurityOperationKind Kind,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Headline,
    string Detail);
