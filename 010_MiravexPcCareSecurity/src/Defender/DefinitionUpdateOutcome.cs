namespace Miravex.PcCare.Security.Defender;

/// <summary>
/// The final result of trying to update a Microsoft Defender definition engine.
/// </summary>
public sealed record DefinitionUpdateOutcome(
    UpdateOutcomeKind Kind,
    string Headline,
    string? Detail,
    string? VersionBefore,
    string? VersionAfter,
    string? ErrorCode,
    bool AdministratorApprovalMayHelp);
