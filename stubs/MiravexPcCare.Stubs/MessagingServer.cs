// Stands in for the Miravex messaging server: the app/* calls of 007 MessagingApiClient. It issues
// installation ids and tokens and checks them on every later call (Authorization:
// PcCare-Installation {id}.{token}), serves the messages and placements of the JSON file given with
// --messages (MessagingStore.cs), and keeps the heartbeats, preferences, links and events it receives.
using System.Text.Json.Nodes;

namespace Miravex.PcCare.Stubs;

public static class MessagingServer
{
    public static void MapMessagingServer(this WebApplication app)
    {
        var api = app.MapGroup("/app");

        api.MapPost("/register", (MessagingStore store) =>
        {
            var (id, token) = store.Register();
            return Results.Json(new { installationId = id, installationToken = token });
        });

        api.MapPost("/heartbeat", (HttpRequest request, JsonObject body, MessagingStore store) =>
            Authorized(request, store, id => store.Heartbeats[id] = body));

        api.MapPost("/preferences", (HttpRequest request, JsonObject body, MessagingStore store) =>
            Authorized(request, store, id => store.Preferences[id] = body));

        api.MapPost("/link", (HttpRequest request, MessagingStore store) =>
            Authorized(request, store, id => store.LinkedSessions[id] = request.Headers["X-Account-Session"].ToString()));

        api.MapPost("/unlink", (HttpRequest request, MessagingStore store) =>
            Authorized(request, store, id => store.LinkedSessions.TryRemove(id, out _)));

        api.MapPost("/messages", (HttpRequest request, MessagingStore store) =>
            store.Authenticate(request) is null ? Refused() : Results.Json(store.Feed(DateTimeOffset.UtcNow)));

        api.MapPost("/events", (HttpRequest request, JsonObject body, MessagingStore store) =>
            store.Authenticate(request) is null ? Refused() : Results.Json(store.Keep(store.Events, body)));

        api.MapPost("/reminders", (HttpRequest request, JsonObject body, MessagingStore store) =>
            store.Authenticate(request) is null ? Refused() : Results.Json(store.Keep(store.ReminderEvents, body)));

        api.MapPost("/config", (HttpRequest request, MessagingStore store) =>
            store.Authenticate(request) is null
                ? Refused()
                : Results.Json(new { support = store.Support(), serverTime = DateTimeOffset.UtcNow }));
    }

    /// <summary>Runs <paramref name="keep"/> for a known installation and answers {}; refuses an unknown one.</summary>
    private static IResult Authorized(HttpRequest request, MessagingStore store, Action<string> keep)
    {
        if (store.Authenticate(request) is not { } id) return Refused();
        keep(id);
        return Results.Json(new { });
    }

    private static IResult Refused() =>
        Results.Json(new { error = "unknown_installation", message = "This installation isn't registered." }, statusCode: 401);
}
