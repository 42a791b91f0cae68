namespace Miravex.PcCare.Licensing;

/// <summary>Why a call to the licensing service failed.</summary>
public enum ApiFailureKind
{
    /// <summary>The call succeeded.</summary>
    None,

    /// <summary>
    /// The service could not be contacted, so no answer was received.
    /// </summary>
    Network,

    /// <summary>
    /// The service answered but refused the request; ErrorCode carries its reason when one is
    /// present.
    /// </summary>
    Rejected,

    /// <summary>
    /// The service failed while handling the request.
    /// </summary>
    Server,

    /// <summary>
    /// The service refused the request's credentials (HTTP 401).
    /// </summary>
    Unauthorized,

    /// <summary>
    /// The service no longer accepts the account session (<c>sign_in_required</c> or
    /// <c>session_expired</c>); the customer has to sign in again.
    /// </summary>
    SessionExpired,
}

/// <summary>The outcome of a licensing-service call.</summary>
/// <param name="Value">The result body when <see cref="Succeeded"/>; otherwise the default value.</param>
/// <param name="Failure">Where the call failed; <see cref="ApiFailureKind.None"/> on success.</param>
/// <param name="ErrorCode">The server's error code when present.</param>
/// <param name="Message">A human-readable description for the owner.</param>
public sealed record ApiResult<T>(T? Value, ApiFailureKind Failure, string? ErrorCode, string? Message)
{
    public bool Succeeded => Failure == ApiFailureKind.None;

    /// <summary>
    /// The service answered and refused: a rejection, refused credentials or an expired session.
    /// Network and server failures are not refusals.
    /// </summary>
    public bool Refused => Failure is ApiFailureKind.Rejected or ApiFailureKind.Unauthorized or ApiFailureKind.SessionExpired;

    public static ApiResult<T> Ok(T value) => new(value, ApiFailureKind.None, null, null);

    /// <summary>
    /// Value is left at its default, so callers should check Succeeded before reading it.
    /// </summary>
    public static ApiResult<T> Fail(ApiFailureKind kind, string? code, string? message) =>
        new(default, kind, code, message);
}
