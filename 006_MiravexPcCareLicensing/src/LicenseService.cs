using System.Security.Cryptography;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Licensing;

/// <summary>
/// Keeps PC Care's right to be used — a trial, or a paid subscription. When the check-in server can't be reached,
/// the LAST verified answer stays in effect until its signed expiry.
/// <para/>
/// The entitlement check (<see cref="Current"/>, read offline) is the signed access token, treated as spent while a
/// trial's clock looks set back. <see cref="CheckAsync"/> and <see cref="RefreshAsync"/> refresh the answer by
/// checking back in with the server.
/// </summary>
public sealed class LicenseService : IEntitlementService, ISubscriptionStatusChecker
{
    // How often to check back in with the server while running.
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// How long a purchase stays "pending" before the app stops treating it as such on this PC. Generous enough to cover
    /// the buyer closing the browser, signing in later, and coming back.
    /// </summary>
    public static readonly TimeSpan PendingWindow = TimeSpan.FromHours(24);

    // Statuses the server reports for a key that can no longer be used.
    private static readonly string[] _notActiveCodes =
        ["subscription_inactive", "license_not_found", "license_revoked", "no_subscription",
         "trial_ended", "trial_ineligible", "trial_used", "device_registered_elsewhere"];

    // The trial-specific subset of the above: finished trials, plus anyone without a trial to claim.
    private static readonly string[] _endedCodes =
        ["subscription_inactive", "trial_ended", "trial_ineligible", "trial_used"];

    public const string RegisteredElsewhereCode = "device_registered_elsewhere";
    public const string RegisteredElsewhereTitle = "This account is licensed to another PC.";
    public const string RegisteredElsewhereMessage =
        "Each account covers one registered PC. Use a separate account for this computer, or contact support if you are replacing your licensed PC.";

    /// <summary>
    /// What the app reports when this PC's clock looks set back and the server must be reached before the check can carry on.
    /// </summary>
    public const string ClockProblem =
        "Your PC's date or time seems to have been set back, so PC Care can't confirm your trial right now. Check the date and time in Windows Settings, then choose \"Check subscription now\".";

    // A little further back than a PC's clock is ever off by: a clock that drifts backwards never gives trial time back.
    public static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(15);
    // How soon the clock can only move FORWARD again before it's written down afresh; keeps a normal run from
    // rewriting the settings file on every launch.
    private static readonly TimeSpan ClockNoteInterval = TimeSpan.FromMinutes(30);

    private readonly ILicenseApiClient _api;
    private readonly ILicenseStateStore _store;
    private readonly LicenseTokenVerifier _verifier;
    private readonly IDeviceIdentity _device;
    private readonly IAppLog _log;
    private readonly TimeProvider _time;
    private readonly string _appVersion;
    private readonly TimeSpan _pollInterval;
    private readonly IAccountSession? _account;

    private LicenseState _state;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _checksPaused;

    /// <summary>Ends one pause of the subscription checks when disposed; disposing twice has no further effect.</summary>
    private sealed class ResumeChecks(LicenseService owner) : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) Interlocked.Decrement(ref owner._checksPaused);
        }
    }

    public LicenseService(ILicenseApiClient api, ILicenseStateStore store, LicenseTokenVerifier verifier,
        IDeviceIdentity device, IAppLog log, string appVersion, TimeProvider? time = null, TimeSpan? purchasePollInterval = null,
        IAccountSession? account = null)
    {
        _api = api;
        _store = store;
        _verifier = verifier;
        _device = device;
        _log = log;
        _appVersion = appVersion;
        _time = time ?? TimeProvider.System;
        _pollInterval = purchasePollInterval ?? TimeSpan.FromSeconds(5);
        _account = account;
        _state = _store.Load();
    }

    // --- Entitlement (offline, at app startup) ---

    public Entitlement Current
    {
        get
        {
            var (verification, clockRolledBack) = Evaluate();
            return verification.Result == TokenCheck.Valid && verification.Payload!.GrantsAccess && !clockRolledBack
                ? new Entitlement(EntitlementLevel.Subscriber, verification.Payload.ExpiresAtTime, verification.Payload.Status)
                : Entitlement.Locked;
        }
    }

    /// <summary>
    /// True while the saved access is still within its time but the PC's clock looks like it has been set back since
    /// the check last recognised a later time — the check then treats it as spent until the server vouches for it again.
    /// </summary>
    public bool ClockRolledBack => Evaluate().ClockRolledBack;

    /// <summary>What the app should show about the trial or subscription right now.</summary>
    public SubscriptionView View
    {
        get
        {
            var (verification, clockRolledBack) = Evaluate();
            var key = _store.UnprotectKey(_state);
            var current = Current;
            // The elsewhere notice is shown only while no access is granted. Once a later answer
            // grants access, the stale ServerStatus stops producing it.
            var registeredElsewhere = _state.ServerStatus == RegisteredElsewhereCode && !current.IsSubscriber;
            // Problems are checked in a fixed order: elsewhere, then rollback, then an unsigned or
            // foreign-device token, then an expired token with a credential. The first match wins.
            string? problem =
                registeredElsewhere ? RegisteredElsewhereTitle + " " + RegisteredElsewhereMessage
                : clockRolledBack ? ClockProblem
                : verification.Result is TokenCheck.BadSignature or TokenCheck.WrongDevice
                    ? "PC Care needs to confirm your trial or subscription on this PC again. Connect to the internet and choose \"Check subscription now\"."
                    : (verification.Result == TokenCheck.Expired && (key != null || Session != null) && !TrialHasEnded
                        ? "PC Care hasn't been able to confirm your subscription recently. Connect to the internet and choose \"Check subscription now\"."
                        : null);
            return new SubscriptionView(
                current.IsSubscriber,
                HasLicenseKey: key != null,
                MaskedKey: key == null ? null : LicenseKey.Mask(key),
                Status: _state.ServerStatus,
                CurrentPeriodEnd: _state.CurrentPeriodEnd,
                CancelAtPeriodEnd: _state.CancelAtPeriodEnd,
                LastVerifiedAt: _state.LastVerifiedAt,
                AccessValidUntil: verification.Result == TokenCheck.Valid ? verification.Payload!.ExpiresAtTime : null,
                DevicesUsed: _state.DevicesUsed,
                MaxDevices: _state.MaxDevices,
                PurchasePending: IsActivationPending,
                Problem: problem,
                SignedInToAccount: Session != null,
                IsTrial: current.IsTrial,
                TrialEndsAt: _state.TrialEndsAt,
                ShowTrialEndedNotice: !current.IsSubscriber && TrialHasEnded && _state.TrialNoticeDismissedFor != _state.TrialEndsAt,
                RegisteredElsewhere: registeredElsewhere,
                AccessEnded: !current.IsSubscriber && (TrialHasEnded || _state.EverHadAccess || _endedCodes.Contains(_state.ServerStatus)),
                // Plan specifics only make sense for a subscription; cleared with everything else when access goes.
                PlanDisplay: current.IsTrial ? null : _state.PlanDisplay,
                PlanInterval: current.IsTrial ? null : _state.PlanInterval);
        }
    }

    /// <summary>True once the saved trial has run out — by its own reckoning or the server's.</summary>
    private bool TrialHasEnded =>
        _state.TrialEndsAt is { } ends && (Now() >= ends || _state.ServerStatus == "trial_ended");

    /// <summary>The current time, never allowed to read earlier than the latest time this PC has noted.</summary>
    private DateTimeOffset Now()
    {
        var utc = _time.GetUtcNow();
        // Reads no earlier than the highest clock already noted, so setting the clock back can't
        // bring an ended trial back. If the high mark is 10:00 and the clock reads 09:00,
        // TrialHasEnded is judged at 10:00.
        return _state.ClockHighWater is { } high && high > utc ? high : utc;
    }

    // One verification pass: the signed token against this PC's identity, then the clock-rollback downgrade. Shared by
    // Current, View and ClockRolledBack so the answers can never disagree within the moment they are read.
    private (TokenVerification Verification, bool ClockRolledBack) Evaluate()
    {
        // Uses the raw clock, not Now(). Clamping here would hide a rollback from the check that
        // follows.
        var now = _time.GetUtcNow();
        var verification = _verifier.Verify(_state.Token, _device.DeviceHash, now);
        // Only a trial token is downgraded. A valid paid token stays in effect while the clock
        // reads earlier than the high-water mark.
        var clockRolledBack = verification.Result == TokenCheck.Valid
                              && verification.Payload!.IsTrial
                              && _state.ClockHighWater is { } high
                              && now < high - ClockRollbackTolerance;
        return (verification, clockRolledBack);
    }

    /// <summary>Stop showing the trial-ended notice.</summary>
    public void DismissTrialNotice()
    {
        if (_state.TrialEndsAt != null) Save(_state with { TrialNoticeDismissedFor = _state.TrialEndsAt });
    }

    /// <summary>Remember the furthest this PC's clock has been seen. Persisted at most every half hour.</summary>
    public void NoteClock()
    {
        var utc = _time.GetUtcNow();
        // A clock that reads earlier than the stored mark gives a negative difference and returns
        // here, so the mark only ever moves forward. A forward move under thirty minutes is also
        // skipped, to spare the settings file.
        if (_state.ClockHighWater is { } high && utc - high < ClockNoteInterval) return;
        Save(_state with { ClockHighWater = utc });
    }

    /// <summary>
    /// True while a purchase started on this PC is still awaiting confirmation.
    /// </summary>
    public bool IsActivationPending =>
        _state.PendingRequestId != null
        && _state.PendingSince is { } since
        && _time.GetUtcNow() - since < PendingWindow;

    private string? Session => _account?.SessionToken;

    public bool HasCredential => _store.UnprotectKey(_state) != null || Session != null;

    public async Task<SubscriptionStatus> CheckAsync(CancellationToken cancellationToken)
    {
        var (verification, clockRolledBack) = Evaluate();
        if (verification.Result == TokenCheck.Valid && verification.Payload!.GrantsAccess && !clockRolledBack)
            return SubscriptionStatus.Subscriber;
        if (IsActivationPending) return SubscriptionStatus.ActivationPending;
        if (!HasCredential) return SubscriptionStatus.Locked;

        // A valid signed answer that doesn't grant access is already the server's verdict; no need to ask again.
        if (verification.Result == TokenCheck.Valid && !clockRolledBack) return SubscriptionStatus.Locked;

        ApiResult<bool> refreshResult;
        try { refreshResult = await RefreshAsync(cancellationToken); }
        catch (OperationCanceledException) { return SubscriptionStatus.Unknown; } // shutdown or sign-out; do not lock the UI
        if (refreshResult.Succeeded)
        {
            // The server has returned a fresh, locally verifiable token for this device, so use it.
            if (Current.IsSubscriber) return SubscriptionStatus.Subscriber;
            // The server answered, but the clock still looks set back.
            return ClockRolledBack ? SubscriptionStatus.Unknown : SubscriptionStatus.Locked;
        }

        // payment_pending is checked before the rejection codes, so a purchase still in progress
        // reports ActivationPending whatever its failure kind.
        if (refreshResult.ErrorCode == "payment_pending") return SubscriptionStatus.ActivationPending;
        // A rejection that means the key or account no longer grants access.
        if (refreshResult.Refused && _notActiveCodes.Contains(refreshResult.ErrorCode))
            return SubscriptionStatus.Locked;
        // A network or server failure, or an unlisted rejection code, leaves the saved state
        // untouched and reports Unknown.
        return SubscriptionStatus.Unknown;
    }

    /// <summary>
    /// Sends a license key (paste, QR scan, or email deep link), saves the signed access on success,
    /// and remembers the key on this PC. Errors come back as a friendly message in the result.
    /// </summary>
    public async Task<ApiResult<bool>> ActivateAsync(string? licenseKeyInput, CancellationToken cancellationToken = default)
    {
        var key = LicenseKey.Normalize(licenseKeyInput);
        if (key == null)
            return ApiResult<bool>.Fail(ApiFailureKind.Rejected, "invalid_key_format",
                "That isn't a complete license key. Please copy it exactly from your purchase confirmation. It starts with OAK- followed by 25 letters and numbers.");

        // Serialised with refresh, restore and deactivate, since all of them rewrite the same
        // saved state. The format check above runs without the gate.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var result = await _api.ActivateAsync(key, Proof(), _appVersion, cancellationToken);
            if (!result.Succeeded)
            {
                NoteRejection(result);
                return ApiResult<bool>.Fail(result.Failure, result.ErrorCode, result.Message);
            }

            var verification = _verifier.Verify(result.Value!.Token, _device.DeviceHash, _time.GetUtcNow());
            // A successful server reply is still refused unless its token verifies for this device
            // at this moment. Nothing is saved in that case.
            if (verification.Result != TokenCheck.Valid)
            {
                _log.Error($"Server token failed local verification: {verification.Result}.");
                return ApiResult<bool>.Fail(ApiFailureKind.Server, "token_invalid",
                    "The licensing server's response couldn't be verified. Please contact support.");
            }

            // Storing the key and clearing any pending purchase happen in the same Save as the new
            // token.
            Apply(_state with { ProtectedKey = _store.ProtectKey(key), PendingRequestId = null, PendingSince = null }, result.Value);
            _log.Info("License activated; status " + result.Value.License.Status + ".");
            return ApiResult<bool>.Ok(true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Pauses subscription checks for as long as the returned token is held — the sign-out process holds it while it
    /// removes access from this PC, so a background check can't put the session back afterwards.
    /// </summary>
    public IDisposable PauseChecks()
    {
        // This is a counter, so overlapping pauses nest. Checks resume only when every returned
        // token has been disposed.
        Interlocked.Increment(ref _checksPaused);
        return new ResumeChecks(this);
    }

    /// <summary>
    /// Refreshes the local access check with the check-in server. Safe to call often; at most one check runs at a time.
    /// On a server rejection that means access is gone, the stored access is cleared (the key stays). On a network
    /// failure, the existing access stays in effect.
    /// </summary>
    public async Task<ApiResult<bool>> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Checked BEFORE the gate, so a paused check returns at once instead of queueing.
        if (Volatile.Read(ref _checksPaused) > 0)
            return ApiResult<bool>.Fail(ApiFailureKind.Rejected, "signing_out", "Signing out on this PC.");

        // The key and session are read before the gate. A sign-out that lands while this call
        // waits for the gate is caught only by the pause check above.
        var key = _store.UnprotectKey(_state);
        var session = Session;
        if (key == null && session == null)
            return ApiResult<bool>.Fail(ApiFailureKind.Rejected, "no_key", "No license key is saved on this PC, and you're not signed in.");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A saved key takes precedence over the signed-in session.
            var result = key != null
                ? await _api.ActivateAsync(key, Proof(), _appVersion, cancellationToken)
                : await _api.ActivateAccountAsync(session!, Proof(), _appVersion, cancellationToken);
            if (result.Succeeded)
            {
                if (_verifier.Verify(result.Value!.Token, _device.DeviceHash, _time.GetUtcNow()).Result != TokenCheck.Valid)
                    return ApiResult<bool>.Fail(ApiFailureKind.Server, "token_invalid",
                        "The licensing server's response couldn't be verified.");
                Apply(_state, result.Value);
                return ApiResult<bool>.Ok(true);
            }

            if (result.Refused && _notActiveCodes.Contains(result.ErrorCode))
            {
                _log.Info("Subscription refresh rejected: " + result.ErrorCode + ".");
                // A trial the server has finished: remember it from now — or from the earlier moment this PC always knew
                // the trial ended — because a later network failure (which keeps the LAST answer) must never quietly
                // restart the notice or the allowance.
                var now = _time.GetUtcNow();
                // An end date still in the future is pulled forward to now when the server says
                // the trial has ended. An earlier known end, or none, is kept as it is.
                var endedAt = result.ErrorCode == "trial_ended" && _state.TrialEndsAt is { } known && known > now
                    ? now
                    : _state.TrialEndsAt;
                // Only the token is dropped. The saved key, the device credential and the pending
                // purchase stay.
                Save(_state with
                {
                    Token = null,
                    ServerStatus = result.ErrorCode ?? "inactive",
                    LastVerifiedAt = now,
                    TrialEndsAt = endedAt,
                });
            }

            return ApiResult<bool>.Fail(result.Failure, result.ErrorCode, result.Message);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Checks in with the server when due: once a day, whenever the saved answer isn't valid or the clock looks set
    /// back, and on every run once the signed access has less than three days left.
    /// </summary>
    public async Task RefreshIfDueAsync(CancellationToken cancellationToken = default)
    {
        if (!HasCredential) return;

        NoteClock();
        var (verification, clockRolledBack) = Evaluate();
        // This is null when LastVerifiedAt is null, through nullable lifting. Both checks below
        // cover the never-verified case.
        var sinceLastVerified = _time.GetUtcNow() - _state.LastVerifiedAt;
        var due = _state.LastVerifiedAt == null
                  || sinceLastVerified is null
                  || sinceLastVerified.Value >= RefreshInterval
                  || verification.Result != TokenCheck.Valid
                  || clockRolledBack;

        // Access about to lapse gets a check on every run, so a renewal shows up before the token runs out.
        if (due || verification.Payload!.ExpiresAtTime - _time.GetUtcNow() < TimeSpan.FromDays(3))
        {
            var result = await RefreshAsync(cancellationToken);
            if (!result.Succeeded)
                _log.Info($"Background subscription check didn't succeed: {result.Failure} {result.ErrorCode}.");
        }
    }

    /// <summary>
    /// Asks the server for a hosted checkout link for the chosen plan and remembers the pending purchase.
    /// Requires a signed-in account. The returned address must be https (or http on this PC for development).
    /// Opening it in the browser is up to the caller.
    /// </summary>
    public Task<ApiResult<Uri>> StartCheckoutAsync(string planId, CancellationToken cancellationToken) =>
        StartCheckoutAsync(planId, null, cancellationToken);

    /// <summary>
    /// Same, with an optional <paramref name="campaignId"/> passed to the server along with the order.
    /// </summary>
    public async Task<ApiResult<Uri>> StartCheckoutAsync(string planId, string? campaignId, CancellationToken cancellationToken = default)
    {
        // Only the signed-in path: a buyer with no account can't start a new purchase.
        var session = Session;
        if (session == null)
            return ApiResult<Uri>.Fail(ApiFailureKind.Rejected, "sign_in_required", "Please create an account or sign in before paying.");

        // 16 random bytes give a 32-character lowercase hex request id. It pairs the checkout with
        // the later claim.
        var requestId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var result = await _api.CreateAccountCheckoutAsync(session, requestId, planId, campaignId, cancellationToken);
        if (!result.Succeeded) return ApiResult<Uri>.Fail(result.Failure, result.ErrorCode, result.Message);
        // The pending purchase is saved only after the link is accepted. A rejected link leaves no
        // pending state behind.
        if (!Uri.TryCreate(result.Value!.Url, UriKind.Absolute, out var uri) || !IsSecure(uri))
            return ApiResult<Uri>.Fail(ApiFailureKind.Server, "bad_url", "The checkout link from the server wasn't a secure web address.");

        Save(_state with { PendingRequestId = requestId, PendingSince = _time.GetUtcNow() });
        return ApiResult<Uri>.Ok(uri);
    }

    /// <summary>
    /// Waits for the server to confirm the pending purchase, then activates this device.
    /// </summary>
    public async Task<ApiResult<bool>> WaitForPurchaseAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var requestId = _state.PendingRequestId;
        if (requestId == null)
            return ApiResult<bool>.Fail(ApiFailureKind.Rejected, "no_pending", "There's no purchase in progress on this PC.");

        // The deadline uses the injected TimeProvider, so tests can advance time. The delay below
        // uses the same provider.
        var deadline = _time.GetUtcNow() + timeout;
        while (_time.GetUtcNow() < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A paid purchase while signed in is confirmed through the account, not by trading the request id for a key.
            // Only a paid answer ends the wait; a trial answer keeps polling.
            if (Session != null)
            {
                var restored = await RestoreAccessAsync(cancellationToken);
                if (restored.Succeeded && !Current.IsTrial) return restored;
                // Losing the session ends the wait at once. Other failures keep polling until the
                // deadline.
                if (restored.ErrorCode == "sign_in_required") return restored;
                await Task.Delay(_pollInterval, _time, cancellationToken);
                continue;
            }

            var claim = await _api.ClaimAsync(requestId, cancellationToken);
            if (claim.Succeeded && claim.Value!.Status == "ready" && claim.Value.LicenseKey is { } licenseKey)
                return await ActivateAsync(licenseKey, cancellationToken);

            // Only a refusal ends the claim loop. Network and server failures retry after the
            // poll interval.
            if (!claim.Succeeded && claim.Refused)
                return ApiResult<bool>.Fail(claim.Failure, claim.ErrorCode, claim.Message);

            await Task.Delay(_pollInterval, _time, cancellationToken);
        }

        // A timeout keeps PendingRequestId, so IsActivationPending stays true until PendingWindow
        // passes.
        return ApiResult<bool>.Fail(ApiFailureKind.Network, "timeout",
            "PC Care didn't receive confirmation of the purchase yet. If you completed payment, enter the license key shown on the confirmation page.");
    }

    /// <summary>Forgets an in-progress purchase (user cancelled).</summary>
    public void CancelPendingPurchase()
    {
        Save(_state with { PendingRequestId = null, PendingSince = null });
    }

    /// <summary>The current public plans from the server.</summary>
    public Task<ApiResult<IReadOnlyList<PlanInfo>>> GetPlansAsync(CancellationToken cancellationToken = default) => _api.GetPlansAsync(cancellationToken);

    /// <summary>
    /// Signed in but with no access here (a fresh PC, or access removed on another): sends the stored session
    /// to the check-in endpoint, which activates this PC under the account and returns access. Serialised
    /// the same way as a key activation, since both write the same saved state.
    /// </summary>
    public async Task<ApiResult<bool>> RestoreAccessAsync(CancellationToken cancellationToken = default)
    {
        var session = Session;
        if (session == null)
            return ApiResult<bool>.Fail(ApiFailureKind.Rejected, "sign_in_required", "Please sign in first.");

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var result = await _api.ActivateAccountAsync(session, Proof(), _appVersion, cancellationToken);
            if (!result.Succeeded)
            {
                NoteRejection(result);
                return ApiResult<bool>.Fail(result.Failure, result.ErrorCode, result.Message);
            }

            var verification = _verifier.Verify(result.Value!.Token, _device.DeviceHash, _time.GetUtcNow());
            if (verification.Result != TokenCheck.Valid)
            {
                _log.Error($"Server token failed local verification: {verification.Result}.");
                return ApiResult<bool>.Fail(ApiFailureKind.Server, "token_invalid",
                    "The licensing server's response couldn't be verified. Please contact support.");
            }

            // The pending purchase is done only once a PAID answer lands. A trial's signed answer must NOT end it, so the
            // wait for the purchase can keep going.
            Apply(verification.Payload!.IsTrial ? _state : _state with { PendingRequestId = null, PendingSince = null }, result.Value);
            // Takes the same gate as activation, so WaitForPurchaseAsync must not call this while
            // holding the gate.
            _log.Info(verification.Payload.IsTrial ? "Trial confirmed for the signed-in account." : "Access confirmed for the signed-in account; status " + result.Value.License.Status + ".");
            return ApiResult<bool>.Ok(true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Hosted Billing Portal link for the saved key or signed-in account (update payment method, view invoices). Returned URLs must be https.
    /// </summary>
    public async Task<ApiResult<Uri>> GetBillingPortalAsync(CancellationToken cancellationToken = default)
    {
        var key = _store.UnprotectKey(_state);
        var session = Session;
        if (key == null && session == null)
            return ApiResult<Uri>.Fail(ApiFailureKind.Rejected, "no_key", "No license key is saved on this PC, and you're not signed in.");
        // A saved key takes precedence; otherwise the signed-in account's portal.
        var result = key != null
            ? await _api.CreatePortalSessionAsync(key, cancellationToken)
            : await _api.CreateAccountPortalAsync(session!, cancellationToken);
        if (!result.Succeeded) return ApiResult<Uri>.Fail(result.Failure, result.ErrorCode, result.Message);
        return Uri.TryCreate(result.Value!.Url, UriKind.Absolute, out var uri) && IsSecure(uri)
            ? ApiResult<Uri>.Ok(uri)
            : ApiResult<Uri>.Fail(ApiFailureKind.Server, "bad_url", "The billing link from the server wasn't a secure web address.");
    }

    public async Task<ApiResult<bool>> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var key = _store.UnprotectKey(_state);
            var session = Session;
            if (key != null || session != null)
            {
                var result = key != null
                    ? await _api.DeactivateAsync(key, _device.DeviceHash, cancellationToken)
                    : await _api.DeactivateAccountAsync(session!, _device.DeviceHash, cancellationToken);
                // A rejection, such as an unknown key, still clears local access. Only network or
                // server failures leave it in place.
                if (!result.Succeeded && !result.Refused) return result;
            }
            ClearAccessHere();
            _log.Info("Trial or subscription details removed from this PC (the PC stays registered to the account).");
            return ApiResult<bool>.Ok(true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Removes trial or subscription access saved on THIS PC when nobody is signed in and no key is saved. Local only:
    /// the PC stays registered to the account. Returns whether anything was removed.
    /// </summary>
    public bool ForgetAccessWithoutSignIn()
    {
        // Does nothing when no account session service was supplied, so a key-only setup never
        // loses its token here.
        if (_account == null || _state.Token == null || _store.UnprotectKey(_state) != null || Session != null) return false;
        ClearAccessHere();
        _log.Info("A trial or subscription was on this PC with nobody signed in; it was removed (signing in restores it).");
        return true;
    }

    /// <summary>
    /// Drops the trial or subscription on this PC, keeping the device credential, the device-identifier migration flag,
    /// the clock high-water mark and the trial history.
    /// </summary>
    private void ClearAccessHere() =>
        Save(LicenseState.Empty with
        {
            ProtectedDeviceCredential = _state.ProtectedDeviceCredential,
            DeviceIdentifierMigrated = _state.DeviceIdentifierMigrated,
            ClockHighWater = _state.ClockHighWater,
            TrialEndsAt = _state.TrialEndsAt,
            TrialNoticeDismissedFor = _state.TrialNoticeDismissedFor,
            EverHadAccess = _state.EverHadAccess,
        });

    /// <summary>
    /// Plain http is accepted only for loopback hosts. Every other address must be https.
    /// </summary>
    private static bool IsSecure(Uri url) => url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback);

    private DeviceProof Proof() => new(
        _device.DeviceHash,
        // Once this PC's identifier has been migrated (or never changed), the previous hash is no longer sent.
        _state.DeviceIdentifierMigrated || _device.PreviousDeviceHash == _device.DeviceHash
            ? null
            : _device.PreviousDeviceHash,
        _store.UnprotectCredential(_state),
        _device.DeviceLabel);

    private void NoteRejection(ApiResult<ActivationResponse> result)
    {
        if (result.Refused && result.ErrorCode == RegisteredElsewhereCode)
            Save(_state with { Token = null, ServerStatus = RegisteredElsewhereCode, LastVerifiedAt = _time.GetUtcNow() });
    }

    private void Apply(LicenseState baseState, ActivationResponse response)
    {
        var now = _time.GetUtcNow();
        // The server sends seconds since the Unix epoch. For example, 1700000000 becomes
        // 2023-11-14 22:13:20 UTC.
        var periodEnd = response.License.CurrentPeriodEnd is { } t ? DateTimeOffset.FromUnixTimeSeconds(t) : (DateTimeOffset?)null;
        var verified = _verifier.Verify(response.Token, _device.DeviceHash, now);

        Save(baseState with
        {
            Token = response.Token,
            LastVerifiedAt = now,
            ServerStatus = response.License.Status,
            CurrentPeriodEnd = periodEnd,
            CancelAtPeriodEnd = response.License.CancelAtPeriodEnd,
            DevicesUsed = response.License.DevicesUsed,
            MaxDevices = response.License.MaxDevices,
            PlanDisplay = response.License.Plan?.Display,
            PlanInterval = response.License.Plan?.Interval,
            TrialEndsAt = response.License.Status == "trial" ? periodEnd : null,
            TrialNoticeDismissedFor = response.License.Status == "trial" ? baseState.TrialNoticeDismissedFor : null,
            ClockHighWater = new[] { baseState.ClockHighWater, now, verified.Payload?.IssuedAtTime }
                .Where(t => t.HasValue).Max(),
            // The server's device credential, protected in the same way as the key. Absent here, the saved one is kept.
            ProtectedDeviceCredential = response.DeviceCredential is { Length: > 0 }
                ? _store.ProtectCredential(response.DeviceCredential)
                : baseState.ProtectedDeviceCredential,
            // Any grant means this PC's identifier is migrated; later requests stop presenting the previous hash.
            DeviceIdentifierMigrated = true,
            // Remembered so that access which later ends gets subscribe options.
            EverHadAccess = true,
        });
    }

    private void Save(LicenseState state)
    {
        // The in-memory state is updated first and then persisted, and listeners are raised after
        // both. A handler reading the state sees the new value.
        _state = state;
        _store.Save(state);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised after the saved state changes, so the interface can refresh.</summary>
    public event EventHandler? Changed;
}
