using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Messaging;
using Miravex.PcCare.Stubs;

namespace Miravex.PcCare.Tests.Messaging;

/// <summary>The messaging stand-in (stubs/) on 127.0.0.1 with a free port and a temp feed file, and
/// MessagingService instances wired to it over the real MessagingApiClient.</summary>
internal sealed class MessagingStandIn : IAsyncDisposable
{
    public const string AllowedHost = "miravex.example";

    private readonly WebApplication _app;
    /// <summary>
    /// One client is shared by every Service() instance and disposed with this object.
    /// </summary>
    private readonly HttpClient _http = new();

    private MessagingStandIn(WebApplication app, TempFolder temp)
    {
        _app = app;
        Temp = temp;
        // app.Urls only holds the real bound port after StartAsync, so the constructor must run
        // after the server has started.
        BaseUrl = app.Urls.First() + "/";
    }

    public TempFolder Temp { get; }
    public string BaseUrl { get; }
    public MessagingStore Server => _app.Services.GetRequiredService<MessagingStore>();
    public FakeEnvironment Environment { get; } = new();
    public string IdentityFile => Temp.File("installation.json");

    public static async Task<MessagingStandIn> StartAsync()
    {
        var temp = new TempFolder();
        // The feed file exists with an empty object before the server starts. Tests replace it
        // later through Feed.
        File.WriteAllText(temp.File("feed.json"), "{}");
        // Port 0 lets the OS choose a free port, so parallel test classes never collide on a fixed
        // one.
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--messages", temp.File("feed.json")]);
        await app.StartAsync();
        return new MessagingStandIn(app, temp);
    }

    /// <summary>A new service over the same files, as after a restart of the app.</summary>
    public MessagingService Service() => new(
        new MessagingApiClient(_http, BaseUrl),
        new InstallationIdentityStore(IdentityFile, new QuietLog()),
        new LockedJsonFile<MessagingState>(Temp.File("messages.json")),
        Environment, new QuietLog(), BaseUrl, [AllowedHost]);

    /// <summary>Writes the stand-in's feed file; ids in <paramref name="withdrawn"/> are marked withdrawn.</summary>
    public void Feed(IEnumerable<CampaignMessage> messages, IEnumerable<PlacementMessage>? placements = null,
        string[]? withdrawn = null, object? support = null)
    {
        // Each item keeps its own serialised fields plus a "withdrawn" flag. With no withdrawn
        // list, every item gets false.
        JsonArray Items<T>(IEnumerable<T> items, Func<T, string> id) => new(items.Select(item =>
        {
            var node = JsonSerializer.SerializeToNode(item)!.AsObject();
            node["withdrawn"] = withdrawn?.Contains(id(item)) == true;
            return (JsonNode?)node;
        }).ToArray());

        var feed = new JsonObject
        {
            ["pollAfterSeconds"] = 3600,
            ["messages"] = Items(messages, m => m.CampaignId),
            ["placements"] = Items(placements ?? [], p => p.CampaignId),
            ["support"] = JsonSerializer.SerializeToNode(support),
        };
        // The whole feed is rewritten on each call, so messages from an earlier Feed call are
        // dropped.
        File.WriteAllText(Temp.File("feed.json"), feed.ToJsonString());
    }

    /// <summary>
    /// Expiry is `days` from now: 7 by default, and a negative value gives a card that has already
    /// expired.
    /// </summary>
    public static CampaignMessage Card(string id, string channel = MessageChannels.InAppCard, bool promotional = false,
        bool test = false, MessageImage? image = null, MessageAction? action = null, int days = 7) =>
        new(id, 1, channel, "news", promotional, test, "Title " + id, "Body", image, action, null,
            DateTimeOffset.UtcNow.AddDays(days));

    public static PlacementMessage Placement(string id, string slot = PlacementSlots.UnpaidPrimary) =>
        new(id, 1, "upgrade_offer", true, false, "Title " + id, "Body", null!, new MessageAction("See plans", "app:premium"),
            "Hide", DateTimeOffset.UtcNow.AddDays(7), slot, "Promotional offer");

    /// <summary>The events the stand-in accepted, as (campaignId, kind, reason).</summary>
    public List<(string Campaign, string Kind, string Reason)> ServerEvents() =>
        Server.Events.Select(e => ((string)e["campaignId"]!, (string)e["kind"]!, (string)e["reason"]!)).ToList();

    /// <summary>
    /// The server stops first, then the client, then the temp folder that holds the feed and state
    /// files.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        _http.Dispose();
        Temp.Dispose();
    }
}


/// <summary>The app-side facts, set by each test.</summary>
internal sealed class FakeEnvironment : IMessagingEnvironment
{
    public string AppVersion => "2.0.0";
    public string CurrentPlan { get; set; } = "expired";
    public PreferencesSnapshot? Prefs { get; set; }
    public string? Session { get; set; }
    public List<ReminderEventDto> Reminders { get; } = [];

    public string Plan() => CurrentPlan;
    /// <summary>
    /// Windows notifications always read as off, and no earlier promotion is ever reported.
    /// </summary>
    public bool WindowsNotificationsAllowed() => false;
    public PreferencesSnapshot? Preferences() => Prefs;
    public (DateTimeOffset? InApp, DateTimeOffset? Windows) LastPromotions() => (null, null);
    public string? AccountSession() => Session;
    /// <summary>
    /// This returns a copy, so ReminderEventsSent can remove entries while a caller still holds the
    /// list.
    /// </summary>
    public IReadOnlyList<ReminderEventDto> PendingReminderEvents() => Reminders.ToList();
    public void ReminderEventsSent(IReadOnlyCollection<string> eventIds) => Reminders.RemoveAll(e => eventIds.Contains(e.EventId));
}
