/*
 * Wraps a JSON-over-HTTP API for an installation: every public call posts a JSON body to a path
 * under the configured base address and returns an ApiResult instead of throwing for network or
 * HTTP errors. All calls funnel through SendAsync, which adds installation and account-session
 * headers, sends the request, and sorts the outcome into success, network, server or rejected
 * failures. Calls whose reply content does not matter are turned into plain success flags.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Miravex.PcCare.Licensing;

namespace Miravex.PcCare.Messaging;

/// <summary>
/// Carries the client's plan, notification permission and last promotion times for the messages
/// request.
/// </summary>
public sealed record MessagesRequest(string AppVersion, string Plan, bool WindowsNotificationsAllowed,
    DateTimeOffset? LastInAppPromotionAt, DateTimeOffset? LastWindowsPromotionAt);

public sealed class MessagingApiClient : IMessagingApiClient
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public MessagingApiClient(HttpClient http, string apiBaseUrl)
    {
        _http = http;
        // Relative resolution keeps the base path only if it ends in a slash: a base path of /v1
        // yields /app/, while /v1/ yields /v1/app/.
        _baseUri = new Uri(new Uri(apiBaseUrl, UriKind.Absolute), "app/");
    }

    /// <summary>
    /// Registration sends no identity, so the request carries no Authorization header.
    /// </summary>
    public Task<ApiResult<RegisterResponse>> RegisterAsync(string appVersion, string plan, CancellationToken cancellationToken)
        => SendAsync<RegisterResponse>("register", new { appVersion, plan }, null, null, cancellationToken);

    public async Task<ApiResult<bool>> HeartbeatAsync(InstallationIdentity identity, string appVersion, string plan, string eventId, CancellationToken cancellationToken)
        => AsBool(await SendAsync<JsonElement>("heartbeat", new { appVersion, plan, eventId }, identity, null, cancellationToken));

    public async Task<ApiResult<bool>> SavePreferencesAsync(InstallationIdentity identity, PreferencesSnapshot p, CancellationToken cancellationToken)
        => AsBool(await SendAsync<JsonElement>("preferences", new
        {
            p.InAppPromotions, p.WindowsPromotions, p.AllPromotionsOff, p.WindowsConsentAt, p.ChangedAt,
            p.Agreement,
            p.OffersChoice,
            p.PromoPreference,
            p.Startup,
            p.Reminders
        }, identity, null, cancellationToken));

    public async Task<ApiResult<bool>> LinkAsync(InstallationIdentity identity, string accountSession, CancellationToken cancellationToken)
        => AsBool(await SendAsync<JsonElement>("link", new { }, identity, accountSession, cancellationToken));

    public async Task<ApiResult<bool>> UnlinkAsync(InstallationIdentity identity, CancellationToken cancellationToken)
        => AsBool(await SendAsync<JsonElement>("unlink", new { }, identity, null, cancellationToken));

    public Task<ApiResult<MessagesResponse>> GetMessagesAsync(InstallationIdentity identity, MessagesRequest r, CancellationToken cancellationToken)
        => SendAsync<MessagesResponse>("messages", new
        {
            r.AppVersion, r.Plan, r.WindowsNotificationsAllowed, r.LastInAppPromotionAt, r.LastWindowsPromotionAt
        }, identity, null, cancellationToken);

    public Task<ApiResult<EventsResponse>> SendEventsAsync(InstallationIdentity identity, IReadOnlyList<PendingEvent> events, CancellationToken cancellationToken)
        => SendAsync<EventsResponse>("events", new { events }, identity, null, cancellationToken);

    public Task<ApiResult<AppConfigResponse>> GetConfigAsync(InstallationIdentity identity, CancellationToken cancellationToken)
        => SendAsync<AppConfigResponse>("config", new { }, identity, null, cancellationToken);

    public Task<ApiResult<EventsResponse>> SendReminderEventsAsync(InstallationIdentity identity, IReadOnlyList<ReminderEventDto> events, CancellationToken cancellationToken)
        => SendAsync<EventsResponse>("reminders", new { events }, identity, null, cancellationToken);

    /// <summary>
    /// Keeps the failure kind, error code and message, and drops any success payload.
    /// </summary>
    private static ApiResult<bool> AsBool(ApiResult<JsonElement> result)
        => result.Succeeded ? ApiResult<bool>.Ok(true) : ApiResult<bool>.Fail(result.Failure, result.ErrorCode, result.Message);

    private async Task<ApiResult<T>> SendAsync<T>(string path, object body, InstallationIdentity? identity,
        string? accountSession, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path))
            {
                Content = JsonContent.Create(body, body.GetType())
            };
            if (identity is not null)
            {
                // The credential is the installation id and token joined by a dot after the
                // PcCare-Installation scheme.
                request.Headers.TryAddWithoutValidation("Authorization",
                    "PcCare-Installation " + identity.InstallationId + "." + identity.Token);
            }
            if (accountSession is not null)
                request.Headers.TryAddWithoutValidation("X-Account-Session", accountSession);
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            return ApiResult<T>.Fail(ApiFailureKind.Network, null, "Couldn't reach the Miravex server.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ApiResult<T>.Fail(ApiFailureKind.Network, null, "The Miravex server took too long to respond.");
        }

        // Disposes the response on every return path below, including failed parsing.
        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var data = await response.Content.ReadFromJsonAsync<T>(cancellationToken);
                    // A success body that deserializes to null, such as a literal null, counts as
                    // a server failure.
                    return data is null
                        ? ApiResult<T>.Fail(ApiFailureKind.Server, null, "Empty response.")
                        : ApiResult<T>.Ok(data);
                }
                catch (JsonException)
                {
                    return ApiResult<T>.Fail(ApiFailureKind.Server, null, "Unreadable response.");
                }
            }

            // Error bodies are read on a best-effort basis: a body that is not JSON, or is not an
            // object, leaves code and message null.
            string? code = null, message = null;
            try
            {
                var err = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
                if (err.ValueKind == JsonValueKind.Object)
                {
                    code = err.TryGetProperty("error", out var e) ? e.GetString() : null;
                    message = err.TryGetProperty("message", out var m) ? m.GetString() : null;
                }
            }
            catch (JsonException)
            {
            }

            // Status 500 and above, and 429, are classed as server failures; any other non-success
            // status, such as 400 or 401, is classed as rejected.
            var kind = (int)response.StatusCode >= 500
                       || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                ? ApiFailureKind.Server
                : ApiFailureKind.Rejected;
            // Without a server message the text falls back to the status code, so a 503 gives
            // "HTTP 503".
            return ApiResult<T>.Fail(kind, code, message ?? $"HTTP {(int)response.StatusCode}");
        }
    }
}
