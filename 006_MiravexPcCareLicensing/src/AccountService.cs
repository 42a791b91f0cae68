using System.Linq;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Licensing;

/// <summary>Result of a successful verify (sign-in / sign-up) — the account the token was minted for, plus whether that email already had one and its trial.</summary>
public sealed record VerifyOutcome(AccountProfile Profile, bool ExistingAccount, TrialInfo? Trial = null);

/// <summary>
/// Who's signed in on this PC, and account operations against the server. IsSignedIn means a
/// session token is on disk — never "verified right now": the app never waits on the server, and a
/// stale token is discovered the next time a fetch uses it (then the account is signed out here too).
/// </summary>
public sealed class AccountService : IAccountSession
{
    private readonly ILicenseApiClient _api;
    private readonly IAccountStateStore _store;
    private readonly IAppLog _log;
    private readonly TimeProvider _time;
    private readonly string _appVersion;
    private AccountState _state;

    public AccountService(ILicenseApiClient api, IAccountStateStore store, IAppLog log, TimeProvider? time = null, string appVersion = "")
    {
        _api = api;
        _store = store;
        _log = log;
        _time = time ?? TimeProvider.System;
        _appVersion = appVersion;
        // Read synchronously once here; afterwards _state is the source of truth and only Save
        // changes it, keeping memory and disk in step.
        _state = store.Load();
    }

    public event EventHandler? Changed;

    public string? SessionToken => _state.SessionToken;
    public bool IsSignedIn => _state.SessionToken is not null;
    public AccountProfile? Profile => _state.Profile;
    public TrialInfo? Trial => _state.Trial;

    /// <summary>Step 1: request a 6-digit code for this email.</summary>
    public async Task<ApiResult<CodeSentResponse>> StartAsync(AccountMode mode, string email, string? name,
        string? phone, CancellationToken cancellationToken, string? ageGroup = null)
    {
        // A null from NormalizeEmail means the address is unusable; the request is refused locally
        // without contacting the server.
        var normalizedEmail = AccountInput.NormalizeEmail(email);
        if (normalizedEmail is null)
            return ApiResult<CodeSentResponse>.Fail(ApiFailureKind.Rejected, "invalid_email",
                "Please enter a complete email address, like name@example.com.");
        string? normalizedName = null;
        string? normalizedPhone = null;
        if (mode == AccountMode.Register)
        {
            normalizedName = AccountInput.NormalizeName(name);
            if (normalizedName is null)
                return ApiResult<CodeSentResponse>.Fail(ApiFailureKind.Rejected, "invalid_name",
                    "Please enter your name (up to 100 characters).");
            normalizedPhone = AccountInput.NormalizePhone(phone);
            if (normalizedPhone is null)
                return ApiResult<CodeSentResponse>.Fail(ApiFailureKind.Rejected, "invalid_phone",
                    "That phone number doesn't look complete. Check the country code and the number, like +1 202 555 0199 or +44 20 7946 0958.");
            // NormalizePhone returns null for a malformed number and an empty string for no
            // number; sign-up needs a number, so the two get different errors.
            if (normalizedPhone.Length == 0)
                return ApiResult<CodeSentResponse>.Fail(ApiFailureKind.Rejected, "phone_required",
                    "Please enter your phone number. So our support team can identify your account when you call and contact you about your account or subscription if needed. We never use it for marketing calls or texts.");
            // Age group is OPTIONAL; "unanswered" leaves it NULL, any other unrecognized value is refused.
            if (!AgeGroups.IsValid(ageGroup))
                return ApiResult<CodeSentResponse>.Fail(ApiFailureKind.Rejected, "invalid_age_group",
                    "Choose one of the age-group options, or leave it unanswered.");
        }
        // An empty phone goes to the server as null, and age group is sent only on sign-up so
        // sign-in never carries profile fields.
        return await _api.StartAccountAsync(mode, normalizedEmail, normalizedName,
            string.IsNullOrEmpty(normalizedPhone) ? null : normalizedPhone,
            mode == AccountMode.Register ? ageGroup : null, cancellationToken);
    }

    /// <summary>
    /// Step 2: trade email + code (+ profile, on sign-up — name and phone required, age group optional) for a session token.
    /// Signs this PC in as that account (replacing any previous session on this PC).
    /// </summary>
    public async Task<ApiResult<VerifyOutcome>> VerifyAsync(string email, string code, string? name, string? phone,
        CancellationToken cancellationToken, string? ageGroup = null)
    {
        var normalizedEmail = AccountInput.NormalizeEmail(email);
        // Keeps only ASCII digits, so pasted forms like "123 456" or "123-456" become "123456";
        // anything other than six digits left over is refused.
        var normalizedCode = new string((code ?? "").Where(char.IsAsciiDigit).ToArray());
        if (normalizedEmail is null || normalizedCode.Length != 6)
            return ApiResult<VerifyOutcome>.Fail(ApiFailureKind.Rejected, "invalid_code",
                "Please enter the six-digit code from the email.");
        // Age group is OPTIONAL; "unanswered" leaves it NULL, any other unrecognized value is refused.
        if (!AgeGroups.IsValid(ageGroup))
            return ApiResult<VerifyOutcome>.Fail(ApiFailureKind.Rejected, "invalid_age_group",
                "Choose one of the age-group options, or leave it unanswered.");
        // Same boundary on sign-up: a phone number that isn't a complete number is refused up front.
        var normalizedPhone = AccountInput.NormalizePhone(phone);
        // A non-null name marks this as sign-up; only then are phone rules enforced, and the null
        // check above makes the later null-forgiving access sound.
        if (name is not null && normalizedPhone is null)
            return ApiResult<VerifyOutcome>.Fail(ApiFailureKind.Rejected, "invalid_phone",
                "That phone number doesn't look complete. Check the country code and the number, like +1 202 555 0199 or +44 20 7946 0958.");
        // Sign-up: a phone number is required.
        if (name is not null && normalizedPhone!.Length == 0)
            return ApiResult<VerifyOutcome>.Fail(ApiFailureKind.Rejected, "phone_required",
                "Please enter your phone number. So our support team can identify your account when you call and contact you about your account or subscription if needed. We never use it for marketing calls or texts.");
        // Name is normalized only here; on sign-in name is null and stays null.
        var result = await _api.VerifyAccountAsync(normalizedEmail, normalizedCode,
            AccountInput.NormalizeName(name), string.IsNullOrEmpty(normalizedPhone) ? null : normalizedPhone, ageGroup, _appVersion, cancellationToken);
        if (!result.Succeeded)
            return ApiResult<VerifyOutcome>.Fail(result.Failure, result.ErrorCode, result.Message);
        // Replaces the whole state, dropping any previous session's profile and trial instead of
        // merging with them.
        Save(new AccountState
        {
            SessionToken = result.Value!.SessionToken,
            Profile = result.Value.Account,
            SignedInAt = _time.GetUtcNow(),
            Trial = result.Value.Trial
        });
        _log.Info(result.Value.Existing ? "Signed in to an existing account." : "Account created and signed in.");
        if (result.Value.Trial is { } trial)
            _log.Info($"Trial for this account: {trial.Status}" +
                (trial.Reason is { } reason ? $" ({reason})" : "") + ".");
        return ApiResult<VerifyOutcome>.Ok(new VerifyOutcome(result.Value.Account, result.Value.Existing, result.Value.Trial));
    }

    /// <summary>Refresh the locally shown account (and the trial riding along with it) from
    /// the server — signing out locally when the server says the session is gone.</summary>
    public async Task<ApiResult<AccountResponse>> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var token = _state.SessionToken;
        if (token is null) return ApiResult<AccountResponse>.Fail(ApiFailureKind.Rejected, "sign_in_required", "You're not signed in.");
        var result = await _api.GetAccountAsync(token, cancellationToken);
        if (result.Succeeded)
        {
            // The account response carries the trial's current display state; keep the last known one when
            // the server reports none.
            Save(_state with { Profile = result.Value!.Account, Trial = result.Value.Subscription?.Trial ?? _state.Trial });
            return result;
        }
        // Only this error code clears the session; network failures and other rejections keep the
        // token so an offline PC stays signed in.
        if (result.ErrorCode == "sign_in_required")
        {
            _log.Info("The account session expired; signed out on this PC.");
            Save(AccountState.Empty);
        }
        return result;
    }

    /// <summary>Edit the name, phone, marketing-email preference and age group. The email
    /// address is not editable here, and a stored phone number may not be cleared
    /// (<c>phone_required</c> below).</summary>
    public async Task<ApiResult<AccountProfile>> UpdateAsync(string? name = null, string? phone = null,
        bool? marketingEmailOptIn = null, AgeGroupUpdate? ageGroupUpdate = null, CancellationToken cancellationToken = default)
    {
        // Age group is OPTIONAL; validated before the sign-in check like any other input error.
        if (ageGroupUpdate is not null && !AgeGroups.IsValid(ageGroupUpdate.Value))
            return ApiResult<AccountProfile>.Fail(ApiFailureKind.Rejected, "invalid_age_group",
                "Choose one of the age-group options, or leave it unanswered.");
        // Input checks run before the sign-in check, so a bad value is reported even while signed
        // out.
        var token = _state.SessionToken;
        if (token is null) return ApiResult<AccountProfile>.Fail(ApiFailureKind.Rejected, "sign_in_required", "Please sign in first.");
        string? normalizedName = null;
        if (name is not null)
        {
            normalizedName = AccountInput.NormalizeName(name);
            if (normalizedName is null)
                return ApiResult<AccountProfile>.Fail(ApiFailureKind.Rejected, "invalid_name", "Please enter your name (up to 100 characters).");
        }
        // Phone: "unanswered" -> null (leave the stored value alone); answered -> one normalized
        // number or a Rejected result naming the problem; empty means the phone is being cleared, which
        // is refused once one is stored (phone_required).
        string? normalizedPhone = null;
        if (phone is not null)
        {
            normalizedPhone = AccountInput.NormalizePhone(phone);
            if (normalizedPhone is null)
                return ApiResult<AccountProfile>.Fail(ApiFailureKind.Rejected, "invalid_phone",
                    "That phone number doesn't look complete. Check the country code and the number, like +1 202 555 0199 or +44 20 7946 0958.");
            // Clearing is allowed only when no phone is stored yet; in that case the empty answer
            // is sent as null, meaning "leave unchanged".
            if (normalizedPhone.Length == 0 && !string.IsNullOrEmpty(_state.Profile?.Phone))
                return ApiResult<AccountProfile>.Fail(ApiFailureKind.Rejected, "phone_required",
                    "Please enter your phone number. So our support team can identify your account when you call and contact you about your account or subscription if needed. We never use it for marketing calls or texts.");
            if (normalizedPhone.Length == 0) normalizedPhone = null;
        }
        var result = await _api.UpdateAccountAsync(token, normalizedName, normalizedPhone, marketingEmailOptIn,
            ageGroupUpdate, cancellationToken);
        // The server's returned profile replaces the local one, so stored fields match what the
        // server accepted, not what was typed.
        if (result.Succeeded) Save(_state with { Profile = result.Value });
        return result;
    }

    /// <summary>Sign out on this PC: best-effort revoke on the server, then forget the token locally even when the server couldn't be reached.</summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var token = _state.SessionToken;
        if (token is not null)
        {
            var revoke = await _api.SignOutAsync(token, cancellationToken);
            if (!revoke.Succeeded)
                _log.Info($"Sign-out couldn't reach the server ({revoke.Failure}); the session is removed from this PC anyway.");
        }
        // Runs whether or not the revoke succeeded, so sign-out on this PC can't be blocked by the
        // server.
        Save(AccountState.Empty);
        _log.Info("Signed out on this PC.");
    }

    /// <summary>
    /// Every state change goes through here: memory first, then disk, then the Changed event, so
    /// listeners see the saved state. A store exception propagates after _state is already updated.
    /// </summary>
    private void Save(AccountState state)
    {
        _state = state;
        _store.Save(state);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
