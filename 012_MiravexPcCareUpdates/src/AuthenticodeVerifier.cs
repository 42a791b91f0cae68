/*
 * Asks the Windows WinTrust engine whether a file's Authenticode signature verifies, with no UI
 * and with revocation checked along the chain, then reads the signer certificate's subject back
 * out of the file. Verify copies the path and a file-info struct into unmanaged memory, runs a
 * verify call and then a close call on the same data, and frees both buffers in a finally block. A
 * nonzero result becomes a customer-readable message through Describe.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Miravex.PcCare.Updates;

/// <summary>
/// Verifies that a downloaded file carries a valid Authenticode signature from
/// a publisher Windows trusts. Uses the built-in WinTrust engine through the
/// trust-verification (<c>WinVerifyTrust</c>) entry point.
/// </summary>
public sealed partial class AuthenticodeVerifier : ISignatureVerifier
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Returns 0 only when the file is trusted; any other value is an HRESULT saying why not.
    /// </summary>
    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint hwnd, ref Guid actionId, ref WinTrustData data);

    /// <summary>
    /// Field order and types mirror the native structure, so Sequential layout is required;
    /// reordering fields would make WinTrust read the wrong values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    private const uint UiNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;

    // Check revocation for every certificate in the chain except the root.
    private const uint RevocationCheckChainExcludeRoot = 0x00000080;

    public SignatureCheck Verify(string filePath)
    {
        // The native API needs a UTF-16 string in unmanaged memory; this copy is freed in the
        // finally block.
        var pathPtr = Marshal.StringToCoTaskMemUni(filePath);
        var fileInfo = new WinTrustFileInfo
        {
            Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = pathPtr
        };

        // The struct is copied into unmanaged memory because WinTrustData refers to it by pointer
        // rather than embedding it.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = UiNone,
                RevocationChecks = RevokeWholeChain,
                UnionChoice = ChoiceFile,
                File = fileInfoPtr,
                StateAction = StateActionVerify,
                ProvFlags = RevocationCheckChainExcludeRoot
            };

            var actionId = GenericVerifyV2;
            var result = WinVerifyTrust(nint.Zero, ref actionId, ref data);

            // Release the verification state.
            data.StateAction = StateActionClose;
            // The verify call leaves state data in the struct; this second call with the close
            // action releases it, and its return value is ignored.
            WinVerifyTrust(nint.Zero, ref actionId, ref data);

            if (result != 0)
            {
                return new SignatureCheck(false, null, Describe(result));
            }

            // It verified as signed; read the signer for the record.
            string? subject = null;
            try
            {
                // The signer is read only after WinTrust succeeded, so the subject belongs to a
                // signature already judged valid; it is a distinguished name that UpdateService
                // matches against its expected signer.
                using var cert = X509Certificate.CreateFromSignedFile(filePath);
                subject = cert.Subject;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Signature verified via WinTrust but the certificate couldn't
                // be read back out; still treat as valid.
            }

            return new SignatureCheck(true, subject, "Signature is valid.");
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }

    private static string Describe(int hresult)
    {
        // The cast to uint lets the hex literals match; unknown codes fall through to a message
        // that shows the code as eight hex digits.
        return (uint)hresult switch
        {
            0x800B0100 => "The file isn't digitally signed.",
            0x800B0109 => "The file is signed by a certificate that isn't trusted.",
            0x80096010 => "The file's signature doesn't match its contents.",
            0x800B010C => "The signing certificate has been revoked.",
            0x800B0101 => "The signing certificate has expired.",
            _ => $"The signature couldn't be verified (0x{hresult:X8})."
        };
    }
}
