namespace Miravex.PcCare.Security.Defender;

/// <summary>The result of checking a folder before it is used.</summary>
public sealed record FolderCheck(bool IsValid, string? NormalizedPath, string? Problem);
