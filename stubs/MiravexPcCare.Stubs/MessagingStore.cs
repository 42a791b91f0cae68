// The messaging stand-in's state: the installations it issued, what they sent, and the feed file.
//
// Feed file (--messages): { "pollAfterSeconds": 3600, "refreshWhileOpenSeconds": 600,
//   "messages": [ CampaignMessage... ], "placements": [ PlacementMessage... ], "support": { ... } }
// A message or placement with "withdrawn": true is announced in "withdrawn" instead of being served;
// one whose expiresAt has passed is left out. The file is read again on every request, so editing it
// while the stand-in runs changes what the next sync receives.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Miravex.PcCare.Stubs;

public sealed class MessagingStore(string? feedPath)
{
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly HashSet<string> _eventIds = [];

    public ConcurrentDictionary<string, JsonObject> Heartbeats { get; } = new();
    public ConcurrentDictionary<string, JsonObject> Preferences { get; } = new();
    public ConcurrentDictionary<string, string> LinkedSessions { get; } = new();
    public List<JsonObject> Events { get; } = [];
    public List<JsonObject> ReminderEvents { get; } = [];
    public int Duplicates { get; private set; }

    public IReadOnlyCollection<string> Installations => (IReadOnlyCollection<string>)_tokens.Keys;

    public (string Id, string Token) Register()
    {
        var id = Guid.NewGuid().ToString("N");
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _tokens[id] = token;
        return (id, token);
    }

    /// <summary>The installation id when the request carries a token this stand-in issued; else null.</summary>
    public string? Authenticate(HttpRequest request)
    {
        const string Scheme = "PcCare-Installation ";
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith(Scheme, StringComparison.Ordinal)) return null;
        var value = header[Scheme.Length..];
        var dot = value.IndexOf('.');
        if (dot <= 0) return null;
        var id = value[..dot];
        return _tokens.TryGetValue(id, out var token)
               && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(token), HexOrEmpty(value[(dot + 1)..]))
            ? id
            : null;
    }

    /// <summary>Keeps each event whose eventId is new; answers the counts the client reads.</summary>
    public object Keep(List<JsonObject> into, JsonObject body)
    {
        int accepted = 0, duplicates = 0, rejected = 0;
        lock (_eventIds)
        {
            foreach (var node in body["events"]?.AsArray() ?? [])
            {
                if (node is not JsonObject e || e["eventId"]?.GetValue<string>() is not { Length: > 0 } eventId) rejected++;
                else if (_eventIds.Add(eventId)) { into.Add((JsonObject)e.DeepClone()); accepted++; }
                else duplicates++;
            }
            Duplicates += duplicates;
        }
        return new { accepted, duplicates, rejected };
    }

    /// <summary>The messages answer: current messages and placements, and the ids withdrawn.</summary>
    public JsonObject Feed(DateTimeOffset now)
    {
        var file = ReadFeed();
        var withdrawn = new JsonArray();
        JsonArray Current(string name)
        {
            var served = new JsonArray();
            foreach (var node in file[name]?.AsArray() ?? [])
            {
                if (node is not JsonObject item) continue;
                if (item["withdrawn"]?.GetValue<bool>() == true)
                    withdrawn.Add(item["campaignId"]?.DeepClone());
                else if (item["expiresAt"]?.GetValue<DateTimeOffset>() > now)
                    served.Add(item.DeepClone());
            }
            return served;
        }

        return new JsonObject
        {
            ["messages"] = Current("messages"),
            ["placements"] = Current("placements"),
            ["withdrawn"] = withdrawn,
            ["pollAfterSeconds"] = file["pollAfterSeconds"]?.GetValue<int>() ?? 3600,
            ["refreshWhileOpenSeconds"] = file["refreshWhileOpenSeconds"]?.DeepClone(),
        };
    }

    public JsonNode? Support() => ReadFeed()["support"]?.DeepClone();

    private JsonObject ReadFeed() =>
        feedPath is not null && File.Exists(feedPath)
            ? JsonNode.Parse(File.ReadAllText(feedPath))!.AsObject()
            : new JsonObject();

    private static byte[] HexOrEmpty(string text)
    {
        try { return Convert.FromHexString(text); }
        catch (FormatException) { return []; }
    }
}
