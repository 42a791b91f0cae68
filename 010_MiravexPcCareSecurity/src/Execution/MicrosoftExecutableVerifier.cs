using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Miravex.PcCare.Updates;

namespace Miravex.PcCare.Security.Execution;

/// <summary>
/// Decides whether a located tool is Microsoft's genuine program: a valid Authenticode signature Windows trusts,
/// a Microsoft signer, and the original file name Microsoft compiled into it.
/// </summary>
/// <remarks>
/// The file is opened for reading, sharing only reads, before anything is checked, and that handle is the hold the
/// returned <see cref="VerifiedExecutable"/> carries: while it is open, nobody can write, replace or delete the file,
/// so what starts is what was checked.
/// </remarks>
public sealed class MicrosoftExecutableVerifier : IExecutableVerifier
{
    // The organization (O=) every Microsoft code-signing certificate names.
    private const string MicrosoftOrganization = "Microsoft Corporation";
    private const string OrganizationOid = "2.5.4.10";

    private readonly ISystemLocations _system;
    private readonly AuthenticodeVerifier _signatures = new();

    public MicrosoftExecutableVerifier(ISystemLocations system) => _system = system;

    public VerifiedExecutable Verify(string path, string? expectedOriginalFileName)
    {
        if (!Path.IsPathFullyQualified(path))
            return Rejected(path, "", "Its location isn't a full path.");

        // A link could point the checked name at a different file from the one that starts.
        if (_system.IsReparsePoint(path))
            return Rejected(path, "", "It isn't a normal file.");

        FileStream hold;
        try
        {
            hold = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Rejected(path, "", "The file couldn't be opened.");
        }

        try
        {
            var signature = _signatures.Verify(path);
            var signer = signature.SignerSubject ?? "";
            if (!signature.IsTrusted)
                return Rejected(path, signer, signature.Detail, hold);

            if (!IsMicrosoft(signature.SignerSubject))
                return Rejected(path, signer, "It isn't signed by Microsoft.", hold);

            // OriginalFilename is fixed when the program is built, so a renamed copy of another signed Microsoft
            // program still names itself.
            var version = FileVersionInfo.GetVersionInfo(path);
            if (expectedOriginalFileName is not null
                && !string.Equals(version.OriginalFilename, expectedOriginalFileName, StringComparison.OrdinalIgnoreCase))
                return Rejected(path, signer, $"It's a different Microsoft program, not {expectedOriginalFileName}.", hold);

            return new VerifiedExecutable(
                new ExecutableIdentity(true, path, signer, version.FileVersion ?? "", ""), hold);
        }
        catch
        {
            hold.Dispose();
            throw;
        }
    }

    /// <summary>Whether the signer's subject names Microsoft as its organization.</summary>
    private static bool IsMicrosoft(string? subject)
    {
        if (string.IsNullOrEmpty(subject))
            return false;

        try
        {
            return new X500DistinguishedName(subject).EnumerateRelativeDistinguishedNames()
                .Any(name => name.GetSingleElementType().Value == OrganizationOid
                             && name.GetSingleElementValue() == MicrosoftOrganization);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// A refusal releases the hold at once; callers dispose the result anyway, and a null hold is allowed.
    /// </summary>
    private static VerifiedExecutable Rejected(string path, string signer, string problem, IDisposable? hold = null)
    {
        hold?.Dispose();
        return new VerifiedExecutable(new ExecutableIdentity(false, path, signer, "", problem), null!);
    }
}
