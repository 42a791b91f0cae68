/*
 * Turns each licensing-service endpoint into a typed call that returns a result value instead of
 * throwing. Every public method funnels through SendAsync and differs only in HTTP method,
 * relative path, JSON body and whether an account session is passed. SendAsync builds the request
 * against the base address and adds a bearer header when it has a session. It turns transport
 * errors, client timeouts, unreadable bodies and non-success statuses into failed results. The
 * only state is the injected HttpClient and the parsed base address, both read-only after
 * construction, so calls need no particular order.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Miravex.PcCare.Licensing;

/// <summary>
/// Talks to the Miravex licensing service and turns its replies into
/// <see cref="ApiResult{T}"/> values. It does not apply grace or caching
/// policy for active PC Care licences — callers decide that.
///
/// Error replies are read for an optional JSON <c>error</c>/<c>message</c> envelope;
/// 5xx and 429 statuses count as server failures, 401 as unauthorized, a refused account session
/// (<c>sign_in_required</c>, <c>session_expired</c>) as an expired session, other statuses as rejections.
/// </summary>
public sealed class LicenseApiClient : ILicenseApiClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here; its timeout is what produces the "took too
    /// long" failure in SendAsync.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public LicenseApiClient(HttpClient http, string apiBaseUrl)
    {
        _http = http;
        _baseUri = new Uri(apiBaseUrl, UriKind.Absolute);
    }

    /// <summary>
    /// Anonymous checkout by activation request; CreateAccountCheckoutAsync posts to the same path
    /// but adds a session, plan and campaign.
    /// </summary>
    public Task<ApiResult<UrlResponse>> CreateCheckoutAsync(string activationRequestId, CancellationToken cancellationToken) =>
        SendAsync<UrlResponse>(HttpMethod.Post, "checkout", new { activationRequestId }, session: null, cancellationToken);

    public Task<ApiResult<ClaimResponse>> ClaimAsync(string activationRequestId, CancellationToken cancellationToken) =>
        SendAsync<ClaimResponse>(HttpMethod.Post, "claim", new { activationRequestId }, session: null, cancellationToken);

    public Task<ApiResult<ActivationResponse>> ActivateAsync(
        string licenseKey, DeviceProof device, string appVersion, CancellationToken cancellationToken) =>
        SendAsync<ActivationResponse>(
            HttpMethod.Post, "activate",
            new
            {
                licenseKey,
                deviceHash = device.DeviceHash,
                previousDeviceHash = device.PreviousDeviceHash,
                credential = device.Credential,
                label = device.Label,
                appVersion
            },
            session: null, cancellationToken);

    /// <summary>
    /// The reply body is discarded; AsBool keeps only whether the call succeeded.
    /// </summary>
    public async Task<ApiResult<bool>> DeactivateAsync(string licenseKey, string deviceHash, CancellationToken cancellationToken) =>
        AsBool(await SendAsync<JsonElement>(
            HttpMethod.Post, "deactivate", new { licenseKey, deviceHash }, session: null, cancellationToken));

    public Task<ApiResult<UrlResponse>> CreatePortalSessionAsync(string licenseKey, CancellationToken cancellationToken) =>
        SendAsync<UrlResponse>(HttpMethod.Post, "portal", new { licenseKey }, session: null, cancellationToken);

    /// <summary>
    /// Accepts either a single-plan envelope or an envelope with a list of plans.
    /// Every plan must carry both a PlanId and a Display value.
    /// </summary>
    public async Task<ApiResult<IReadOnlyList<PlanInfo>>> GetPlansAsync(CancellationToken cancellationToken)
    {
        // Read as a raw JsonElement so both envelope shapes can be tried against the same payload
        // without a second request.
        var result = await SendAsync<JsonElement>(
            HttpMethod.Get, "plan", body: null, session: null, cancellationToken);
        if (!result.Succeeded)
        {
            return ApiResult<IReadOnlyList<PlanInfo>>.Fail(result.Failure, result.ErrorCode, result.Message);
        }

        try
        {
            // A reply with no plans list, or an empty one, falls through to the single-plan
            // reading below.
            var parsed = JsonSerializer.Deserialize<PlansResponse>(result.Value)?.Plans;
            if (parsed is not { Count: > 0 })
            {
                var single = JsonSerializer.Deserialize<PlanInfo>(result.Value);
                // If the whole object cannot be read as one plan either, the empty list makes the
                // check below fail.
                parsed = single is null ? [] : new List<PlanInfo>(1) { single };
            }

            // One incomplete plan fails the whole list. For example, two plans where the second
            // has a blank Display give a Server failure, not a one-item list.
            return parsed.Count > 0 && parsed.All(p => !string.IsNullOrWhiteSpace(p.PlanId) && !string.IsNullOrWhiteSpace(p.Display))
                ? ApiResult<IReadOnlyList<PlanInfo>>.Ok(parsed)
                : ApiResult<IReadOnlyList<PlanInfo>>.Fail(
                    ApiFailureKind.Server, null, "The Miravex server didn't send the plan prices.");
        }
        catch (JsonException)
        {
            // Reached when the JSON shape does not fit either type, for example a plans value that
            // is a string.
            return ApiResult<IReadOnlyList<PlanInfo>>.Fail(
                ApiFailureKind.Server, null, "The Miravex server sent plan prices PC Care couldn't read.");
        }
    }

    /// <summary>
    /// The (string?) cast is needed because both branches of the ternary must be the same anonymous
    /// type, which requires identical property names and types. Sign-in still forwards name and
    /// phone.
    /// </summary>
    public Task<ApiResult<CodeSentResponse>> StartAccountAsync(
        AccountMode mode, string email, string? name, string? phone, string? ageGroup, CancellationToken cancellationToken) =>
        SendAsync<CodeSentResponse>(
            HttpMethod.Post, "account/start",
            mode == AccountMode.Register
                ? new { mode = "register", email, name, phone, ageGroup }
                : new { mode = "signin", email, name, phone, ageGroup = (string?)null },
            session: null, cancellationToken);

    public Task<ApiResult<VerifyResponse>> VerifyAccountAsync(
        string email, string code, string? name, string? phone, string? ageGroup, string appVersion, CancellationToken cancellationToken) =>
        SendAsync<VerifyResponse>(
            HttpMethod.Post, "account/verify", new { email, code, name, phone, ageGroup, appVersion }, session: null, cancellationToken);

    /// <summary>
    /// Posts an empty JSON object; the only input that matters is the bearer session.
    /// </summary>
    public Task<ApiResult<AccountResponse>> GetAccountAsync(string session, CancellationToken cancellationToken) =>
        SendAsync<AccountResponse>(HttpMethod.Post, "account/me", new { }, session, cancellationToken);

    public async Task<ApiResult<AccountProfile>> UpdateAccountAsync(
        string session, string? name, string? phone, bool? marketingEmailOptIn, AgeGroupUpdate? ageGroup,
        CancellationToken cancellationToken)
    {
        // Omit (rather than null) any field the user didn't touch, so a rename doesn't
        // wipe their age group (and vice versa). ageGroup alone is a nullable value:
        // omitted → leave it; present-but-null → clear it.
        var body = new Dictionary<string, object?>();
        // The dictionary serialises to a JSON object holding only the keys added here, so with
        // nothing to change the body is {}.
        if (name is not null) body["name"] = name;
        if (phone is not null) body["phone"] = phone;
        // The pattern unwraps bool?, so an explicit false, meaning opt out, is still sent; only
        // null is left out.
        if (marketingEmailOptIn is { } optIn) body["marketingEmailOptIn"] = optIn;
        if (ageGroup is not null) body["ageGroup"] = ageGroup.Value;

        var result = await SendAsync<UpdateResponse>(HttpMethod.Post, "account/update", body, session, cancellationToken);
        // On success SendAsync has already rejected a null value, so the null-forgiving access
        // holds.
        return result.Succeeded
            ? ApiResult<AccountProfile>.Ok(result.Value!.Account)
            : ApiResult<AccountProfile>.Fail(result.Failure, result.ErrorCode, result.Message);
    }

    public async Task<ApiResult<bool>> SignOutAsync(string session, CancellationToken cancellationToken) =>
        AsBool(await SendAsync<JsonElement>(HttpMethod.Post, "account/signout", new { }, session, cancellationToken));

    public Task<ApiResult<CheckoutResponse>> CreateAccountCheckoutAsync(
        string session, string? activationRequestId, string? planId, string? campaignId,
        CancellationToken cancellationToken) =>
        SendAsync<CheckoutResponse>(
            HttpMethod.Post, "checkout", new { activationRequestId, planId, campaignId }, session, cancellationToken);

    public Task<ApiResult<ActivationResponse>> ActivateAccountAsync(
        string session, DeviceProof device, string appVersion, CancellationToken cancellationToken) =>
        SendAsync<ActivationResponse>(
            HttpMethod.Post, "account/activate",
            new
            {
                deviceHash = device.DeviceHash,
                previousDeviceHash = device.PreviousDeviceHash,
                credential = device.Credential,
                label = device.Label,
                appVersion
            },
            session, cancellationToken);

    public async Task<ApiResult<bool>> DeactivateAccountAsync(
        string session, string deviceHash, CancellationToken cancellationToken) =>
        AsBool(await SendAsync<JsonElement>(
            HttpMethod.Post, "account/deactivate", new { deviceHash }, session, cancellationToken));

    public Task<ApiResult<UrlResponse>> CreateAccountPortalAsync(string session, CancellationToken cancellationToken) =>
        SendAsync<UrlResponse>(HttpMethod.Post, "account/portal", new { }, session, cancellationToken);

    /// <summary>
    /// Any successful reply counts as true whatever its JSON, but a reply must still parse. A body
    /// of {} or null passes, while an empty body fails as unreadable in SendAsync.
    /// </summary>
    private static ApiResult<bool> AsBool(ApiResult<JsonElement> result) =>
        result.Succeeded ? ApiResult<bool>.Ok(true) : ApiResult<bool>.Fail(result.Failure, result.ErrorCode, result.Message);

    private async Task<ApiResult<T>> SendAsync<T>(
        HttpMethod method, string path, object? body, string? session, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // The request, and its content, are disposed when the try block ends, after the send
            // has completed.
            using var request = new HttpRequestMessage(method, new Uri(_baseUri, path));
            if (body is not null)
            {
                // Passing the runtime type serialises every member of the anonymous object or
                // dictionary, rather than treating the body as a plain object.
                request.Content = JsonContent.Create(body, body.GetType());
            }

            if (session is not null)
            {
                // Sent as "Authorization: Bearer <session>"; calls without a session carry no
                // Authorization header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
            }

            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            // Covers failures before any HTTP status exists, such as DNS lookup, refused
            // connections or TLS errors.
            return ApiResult<T>.Fail(
                ApiFailureKind.Network, null,
                "PC Care couldn't reach the Miravex server. Check your internet connection and try again.");
        }
        // A cancellation the caller didn't request is the HTTP client's timeout firing.
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // When the caller's own token was cancelled, the filter does not match and the
            // cancellation propagates instead of becoming a result.
            return ApiResult<T>.Fail(
                ApiFailureKind.Network, null,
                "The Miravex server took too long to respond. Please try again.");
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var value = await response.Content.ReadFromJsonAsync<T>(cancellationToken);
                    // A JSON null gives null only for reference types; for JsonElement callers a
                    // literal null body succeeds.
                    return value is null
                        ? ApiResult<T>.Fail(ApiFailureKind.Server, null, "The Miravex server sent an empty response.")
                        : ApiResult<T>.Ok(value);
                }
                catch (JsonException)
                {
                    return ApiResult<T>.Fail(
                        ApiFailureKind.Server, null,
                        "The Miravex server sent a response PC Care couldn't read.");
                }
            }

            // Both stay null when the error body is missing, is not JSON or is not an object.
            string? code = null;
            string? message = null;
            try
            {
                var envelope = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
                // Arrays, strings and other non-object error bodies are ignored, leaving the
                // status-based defaults below to apply.
                if (envelope.ValueKind == JsonValueKind.Object)
                {
                    code = envelope.TryGetProperty("error", out var e) ? e.GetString() : null;
                    // Because the status tests run first, a 401 or 5xx carrying session_expired
                    // stays Unauthorized or Server; the error code only decides between
                    // SessionExpired and Rejected for the remaining statuses.
                    message = envelope.TryGetProperty("message", out var m) ? m.GetString() : null;
                }
            }
            catch (JsonException)
            {
                // A proxy or an unreadable page can answer an error without JSON; fall through.
            }

            // For example, 503 and 429 become Server failures, 401 Unauthorized, while 400 and 404
            // become Rejected unless they refuse the account session.
            var failure = (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests
                ? ApiFailureKind.Server
                : response.StatusCode == HttpStatusCode.Unauthorized ? ApiFailureKind.Unauthorized
                : code is "sign_in_required" or "session_expired" ? ApiFailureKind.SessionExpired
                : ApiFailureKind.Rejected;
            // A server-supplied message always wins. Without one, 429 gets the wait-and-retry text
            // and, for example, 404 gets "The Miravex server returned an error (404)."
            message ??= response.StatusCode == HttpStatusCode.TooManyRequests
                ? "Too many attempts. Please wait a minute and try again."
                : $"The Miravex server returned an error ({(int)response.StatusCode}).";
            // The raw error code is passed through so callers can tell refusals apart beyond the
            // failure kind.
            return ApiResult<T>.Fail(failure, code, message);
        }
    }

    /// <summary>
    /// Used only by UpdateAccountAsync to unwrap the profile held under the reply's "account" key.
    /// </summary>
    private sealed record UpdateResponse([property: JsonPropertyName("account")] AccountProfile Account);
}
