/*
 * Verification outcomes; only Valid means every token check passed.
 */
namespace Miravex.PcCare.Licensing;

public enum TokenCheck
{
    Valid,
    Malformed,
    BadSignature,
    WrongDevice,
    Expired,
    UnsupportedVersion,
}
