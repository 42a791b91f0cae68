/*
 * Declares the asynchronous calls the licensing code makes to its server; each returns an
 * ApiResult wrapper and accepts a cancellation token. One group works from a license key or an
 * activation request id. The other group takes an account session string, and its two-step sign-up
 * or sign-in runs StartAccountAsync first, then VerifyAccountAsync with the code.
 */
namespace Miravex.PcCare.Licensing;

public interface ILicenseApiClient
{
    Task<ApiResult<UrlResponse>> CreateCheckoutAsync(string activationRequestId, CancellationToken cancellationToken);
    Task<ApiResult<ClaimResponse>> ClaimAsync(string activationRequestId, CancellationToken cancellationToken);
    Task<ApiResult<ActivationResponse>> ActivateAsync(string licenseKey, DeviceProof device, string appVersion, CancellationToken cancellationToken);
    /// <summary>
    /// Takes only the device hash string, while activation takes the full DeviceProof.
    /// </summary>
    Task<ApiResult<bool>> DeactivateAsync(string licenseKey, string deviceHash, CancellationToken cancellationToken);
    Task<ApiResult<UrlResponse>> CreatePortalSessionAsync(string licenseKey, CancellationToken cancellationToken);

    Task<ApiResult<IReadOnlyList<PlanInfo>>> GetPlansAsync(CancellationToken cancellationToken);
    /// <summary>
    /// mode is Register or SignIn for the same flow; name, phone and ageGroup may be null.
    /// </summary>
    Task<ApiResult<CodeSentResponse>> StartAccountAsync(AccountMode mode, string email, string? name, string? phone, string? ageGroup, CancellationToken cancellationToken);
    /// <summary>
    /// Repeats the email given to StartAccountAsync together with the entered code, the same
    /// optional fields and the app version.
    /// </summary>
    Task<ApiResult<VerifyResponse>> VerifyAccountAsync(string email, string code, string? name, string? phone, string? ageGroup, string appVersion, CancellationToken cancellationToken);
    Task<ApiResult<AccountResponse>> GetAccountAsync(string session, CancellationToken cancellationToken);
    Task<ApiResult<AccountProfile>> UpdateAccountAsync(string session, string? name, string? phone, bool? marketingEmailOptIn, AgeGroupUpdate? ageGroup, CancellationToken cancellationToken);
    Task<ApiResult<bool>> SignOutAsync(string session, CancellationToken cancellationToken);
    Task<ApiResult<CheckoutResponse>> CreateAccountCheckoutAsync(string session, string activationRequestId, string? planId, string? campaignId, CancellationToken cancellationToken);
    Task<ApiResult<ActivationResponse>> ActivateAccountAsync(string session, DeviceProof device, string appVersion, CancellationToken cancellationToken);
    Task<ApiResult<bool>> DeactivateAccountAsync(string session, string deviceHash, CancellationToken cancellationToken);
    Task<ApiResult<UrlResponse>> CreateAccountPortalAsync(string session, CancellationToken cancellationToken);
}
