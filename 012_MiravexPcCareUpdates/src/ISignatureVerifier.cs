namespace Miravex.PcCare.Updates;

/// <summary>
/// Checks a downloaded file's code signature, so a swapped-out installer is
/// refused even when it arrives over HTTPS from an allowed host.
/// </summary>
public interface ISignatureVerifier
{
    /// <summary>Verify the file at <paramref name="filePath"/>.</summary>
    SignatureCheck Verify(string filePath);
}

/// <summary>The result of checking a file's digital signature.</summary>
public sealed record SignatureCheck(bool IsTrusted, string? SignerSubject, string Detail);
