/*
 * Declares the client contract for the messaging server. Each call takes a cancellation token and
 * returns its outcome wrapped in an ApiResult. Apart from registration, every call is made on
 * behalf of an InstallationIdentity, covering heartbeats, preferences, account linking, message
 * fetching, event upload, configuration and reminder events.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Miravex.PcCare.Licensing;

namespace Miravex.PcCare.Messaging;

public interface IMessagingApiClient
{
    /// <summary>
    /// This is the only call that takes no InstallationIdentity, so it can run before one has been
    /// stored.
    /// </summary>
    Task<ApiResult<RegisterResponse>> RegisterAsync(string appVersion, string plan, CancellationToken cancellationToken);

    Task<ApiResult<bool>> HeartbeatAsync(InstallationIdentity identity, string appVersion, string plan,
        string eventId, CancellationToken cancellationToken);

    Task<ApiResult<bool>> SavePreferencesAsync(InstallationIdentity identity, PreferencesSnapshot preferences,
        CancellationToken cancellationToken);

    Task<ApiResult<bool>> LinkAsync(InstallationIdentity identity, string accountSession,
        CancellationToken cancellationToken);

    Task<ApiResult<bool>> UnlinkAsync(InstallationIdentity identity, CancellationToken cancellationToken);

    Task<ApiResult<MessagesResponse>> GetMessagesAsync(InstallationIdentity identity, MessagesRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Both event uploads return an EventsResponse, so callers handle pending events and reminder
    /// events alike.
    /// </summary>
    Task<ApiResult<EventsResponse>> SendEventsAsync(InstallationIdentity identity, IReadOnlyList<PendingEvent> events,
        CancellationToken cancellationToken);

    Task<ApiResult<AppConfigResponse>> GetConfigAsync(InstallationIdentity identity, CancellationToken cancellationToken);

    Task<ApiResult<EventsResponse>> SendReminderEventsAsync(InstallationIdentity identity,
        IReadOnlyList<ReminderEventDto> events, CancellationToken cancellationToken);
}
