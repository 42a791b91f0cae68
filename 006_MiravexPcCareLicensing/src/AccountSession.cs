using Miravex.PcCare.Core;

namespace Miravex.PcCare.Licensing;

/// <summary>Which action the shared two-step flow is starting - account wording ("Create your account")
/// for sign-up, the lighter email wording for purchase-email sign-in.</summary>
public enum AccountMode { Register, SignIn }

/// <summary>The session token shape the sign-in flows persist as.</summary>
public interface IAccountSession
{
    /// <summary>
    /// Only the token is exposed through this interface.
    /// </summary>
    string? SessionToken { get; }
}
