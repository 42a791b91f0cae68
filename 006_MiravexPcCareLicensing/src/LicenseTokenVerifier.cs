/*
 * Checks a license token made of a payload segment and a signature segment joined by one dot, both
 * base64url. The signature must be a 64-byte ECDSA P-256 signature with SHA-256 over the payload
 * segment's ASCII text. Only then is the payload parsed as JSON and checked for version, device
 * hash and expiry, in that order. The first failing check decides the TokenCheck, and the parsed
 * payload comes back with it once parsing succeeded. The verifier owns its imported public key and
 * frees it on Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Miravex.PcCare.Licensing;

public sealed class LicenseTokenVerifier : IDisposable
{
    /// <summary>
    /// Grace after expiry: with ExpiresAtTime at 12:00, a check at 12:04 passes and one at 12:06 is
    /// Expired.
    /// </summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    private readonly ECDsa _publicKey;

    public LicenseTokenVerifier(string publicKeyPem)
    {
        _publicKey = ECDsa.Create();
        _publicKey.ImportFromPem(publicKeyPem);
        if (_publicKey.KeySize != 256)
        {
            throw new ArgumentException("License public key must be ECDSA P-256.", nameof(publicKeyPem));
        }
    }

    public TokenVerification Verify(string? token, string expectedDeviceHash, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return new TokenVerification(TokenCheck.Malformed, null);
        }

        var parts = token.Split('.');
        if (parts.Length != 2)
        {
            return new TokenVerification(TokenCheck.Malformed, null);
        }

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            signature = Base64Url.Decode(parts[1]);
            payloadBytes = Base64Url.Decode(parts[0]);
        }
        catch (FormatException)
        {
            return new TokenVerification(TokenCheck.Malformed, null);
        }

        // 64 bytes is the fixed r||s form of a P-256 signature; the signed data is the encoded
        // payload text as received, not its decoded bytes.
        if (signature.Length != 64 ||
            !_publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256))
        {
            return new TokenVerification(TokenCheck.BadSignature, null);
        }

        LicenseTokenPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicenseTokenPayload>(payloadBytes);
        }
        catch (JsonException)
        {
            return new TokenVerification(TokenCheck.Malformed, null);
        }

        if (payload == null)
        {
            return new TokenVerification(TokenCheck.Malformed, null);
        }

        if (payload.Version != 1)
        {
            return new TokenVerification(TokenCheck.UnsupportedVersion, payload);
        }

        var actualHash = Encoding.ASCII.GetBytes(payload.DeviceHash);
        var expectedHash = Encoding.ASCII.GetBytes(expectedDeviceHash);
        // Unequal lengths fail; for equal lengths the comparison time does not depend on where the
        // bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
        {
            return new TokenVerification(TokenCheck.WrongDevice, payload);
        }

        if (now - ClockSkew > payload.ExpiresAtTime)
        {
            return new TokenVerification(TokenCheck.Expired, payload);
        }

        return new TokenVerification(TokenCheck.Valid, payload);
    }

    public void Dispose()
    {
        _publicKey.Dispose();
    }
}

internal static class Base64Url
{
    public static byte[] Decode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding; a length of 1 mod 4 cannot encode whole bytes, so it is
        // rejected.
        padded = (padded.Length % 4) switch
        {
            2 => padded + "==",
            3 => padded + "=",
            0 => padded,
            _ => throw new FormatException("Invalid base64url length."),
        };
        return Convert.FromBase64String(padded);
    }
}
