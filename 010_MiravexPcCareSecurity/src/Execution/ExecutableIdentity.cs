/*
 * Records whether an executable was trusted, with its path, signer, version and any problem text.
 */
namespace Miravex.PcCare.Security.Execution;

public sealed record ExecutableIdentity(bool IsTrusted, string Path, string Signer, string FileVersion, string Problem);
