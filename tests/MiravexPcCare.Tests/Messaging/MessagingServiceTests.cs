using Miravex.PcCare.Messaging;
using static Miravex.PcCare.Tests.Messaging.MessagingStandIn;

namespace Miravex.PcCare.Tests.Messaging;

public sealed class MessagingServiceTests
{
    private static readonly DateTimeOffset Changed = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task Sync_registers_and_brings_the_feed_preferences_link_reminders_and_support()
    {
        await using var standIn = await StartAsync();
        standIn.Feed(
            [Card("a"), Card("dialog", MessageChannels.InAppDialog), Card("old", days: -1), Card("gone")],
            [Placement("p")], withdrawn: ["gone"],
            support: new { phone = "+15550100", hours = "9-5", scope = "PC help", free = true, verified = true });
        standIn.Environment.Prefs = new PreferencesSnapshot(true, false, false, null, Changed, null, null);
        standIn.Environment.Session = "session-1";
        standIn.Environment.Reminders.Add(new ReminderEventDto("r1", "cleanup", "in_app", "shown", null, Changed));
        var service = standIn.Service();
        SupportConfigDto? support = null;
        service.SupportConfigReceived += (_, s) => support = s;

        Assert.Null(service.InstallationId);
        Assert.Equal(SyncResult.Synced, await service.SyncAsync(urgent: false));

        var id = Assert.Single(standIn.Server.Installations);
        Assert.Equal(id, service.InstallationId);
        Assert.True(File.Exists(standIn.IdentityFile));
        Assert.Equal(["a"], service.Open(MessageChannels.InAppCard, DateTimeOffset.UtcNow).Select(m => m.Message.CampaignId));
        Assert.Equal(["dialog"], service.Open(MessageChannels.InAppDialog, DateTimeOffset.UtcNow).Select(m => m.Message.CampaignId));
        Assert.Null(service.Find("old"));
        Assert.Null(service.Find("gone"));
        Assert.Equal("p", Assert.Single(service.VisiblePlacements(DateTimeOffset.UtcNow)).Message.CampaignId);
        Assert.Equal(Changed, standIn.Server.Preferences[id]["changedAt"]!.GetValue<DateTimeOffset>());
        Assert.Equal("session-1", standIn.Server.LinkedSessions[id]);
        Assert.Equal("r1", (string)Assert.Single(standIn.Server.ReminderEvents)["eventId"]!);
        Assert.Empty(standIn.Environment.Reminders);
        Assert.Equal("+15550100", support?.Phone);

        // Not due again until pollAfterSeconds has passed; signing out unlinks at the next sync.
        Assert.Equal(SyncResult.NotDue, await service.SyncAsync(urgent: false));
        standIn.Environment.Session = null;
        Assert.Equal(SyncResult.Synced, await service.SyncAsync(urgent: true));
        Assert.False(standIn.Server.LinkedSessions.ContainsKey(id));
    }

    [Fact]
    public async Task Open_keeps_server_order_and_leaves_out_acted_on_expired_and_withdrawn_messages()
    {
        await using var standIn = await StartAsync();
        standIn.Feed([Card("promo", promotional: true), Card("test", promotional: true, test: true), Card("news"), Card("clicked")]);
        var service = standIn.Service();
        var withdrawn = new List<string>();
        service.Withdrawn += (_, list) => withdrawn.AddRange(list.Select(m => m.Message.CampaignId));
        await service.SyncAsync(urgent: true);

        service.MarkClicked(service.Find("clicked")!);
        service.MarkSkipped(service.Find("news")!, SkipReasons.Busy);
        Assert.Equal(["promo", "test", "news"], service.Open(MessageChannels.InAppCard, DateTimeOffset.UtcNow).Select(m => m.Message.CampaignId));
        Assert.Empty(service.Open(MessageChannels.InAppCard, DateTimeOffset.UtcNow.AddDays(8)));

        // Turning promotions off withdraws them on this PC; test messages stay.
        service.WithdrawPromotionsLocally("preference_off");
        Assert.Equal(["promo"], withdrawn);
        Assert.Equal(["test", "news"], service.Open(MessageChannels.InAppCard, DateTimeOffset.UtcNow).Select(m => m.Message.CampaignId));
        await service.SyncAsync(urgent: true);
        Assert.Equal(StoredMessageState.Withdrawn, service.Find("promo")!.State);

        // The server withdraws one.
        standIn.Feed([Card("promo", promotional: true), Card("test", promotional: true, test: true), Card("news")], withdrawn: ["news"]);
        await service.SyncAsync(urgent: true);
        Assert.Equal(["promo", "news"], withdrawn);
        Assert.Equal(["test"], service.Open(MessageChannels.InAppCard, DateTimeOffset.UtcNow).Select(m => m.Message.CampaignId));
    }

    [Fact]
    public async Task A_dismissed_card_stays_dismissed_after_a_restart_and_a_new_version_comes_back()
    {
        await using var standIn = await StartAsync();
        standIn.Feed([Card("a"), Card("b")]);
        var first = standIn.Service();
        await first.SyncAsync(urgent: true);
        first.MarkDismissed(first.Find("a")!);

        var restarted = standIn.Service();
        Assert.Equal(SyncResult.Synced, await restarted.SyncAsync(urgent: true));
        Assert.Equal(first.InstallationId, restarted.InstallationId);
        Assert.Single(standIn.Server.Installations);
        Assert.Equal(StoredMessageState.Dismissed, restarted.Find("a")!.State);
        Assert.Equal(["b"], restarted.Open(MessageChannels.InAppCard, DateTimeOffset.UtcNow).Select(m => m.Message.CampaignId));

        standIn.Feed([Card("a") with { Version = 2 }, Card("b")]);
        await restarted.SyncAsync(urgent: true);
        Assert.Equal(["a", "b"], restarted.Open(MessageChannels.InAppCard, DateTimeOffset.UtcNow).Select(m => m.Message.CampaignId));
    }

    [Fact]
    public async Task Events_reach_the_server_once()
    {
        await using var standIn = await StartAsync();
        standIn.Feed([Card("a")]);
        var service = standIn.Service();
        await service.SyncAsync(urgent: true);

        service.MarkShown(service.Find("a")!);
        service.MarkDismissed(service.Find("a")!);
        await Task.WhenAll(service.FlushEventsAsync(), service.FlushEventsAsync());
        await service.SyncAsync(urgent: true);
        await service.FlushEventsAsync();

        Assert.Equal([("a", MessageEvents.Displayed, ""), ("a", MessageEvents.Dismissed, "")], standIn.ServerEvents());
        Assert.Equal(0, standIn.Server.Duplicates);
        Assert.Empty(service.State.PendingEvents);
    }

    [Fact]
    public async Task Content_pointing_outside_the_allowed_hosts_is_left_out_and_reported_once()
    {
        await using var standIn = await StartAsync();
        var allowedImage = new MessageImage($"https://{AllowedHost}/a.png", 300);
        standIn.Feed([
            Card("ok", image: new MessageImage(standIn.BaseUrl + "img/a.png", 300), action: new MessageAction("Go", "app:premium")),
            Card("web", image: allowedImage, action: new MessageAction("Go", $"https://{AllowedHost}/offer")),
            Card("bad-link", action: new MessageAction("Go", "https://elsewhere.example/offer")),
            Card("bad-image", image: new MessageImage($"http://{AllowedHost}/a.png", 300)),
        ]);
        var service = standIn.Service();
        await service.SyncAsync(urgent: true);
        await service.SyncAsync(urgent: true);

        Assert.Equal(["ok", "web"], service.Open(MessageChannels.InAppCard, DateTimeOffset.UtcNow).Select(m => m.Message.CampaignId));
        Assert.Equal([("bad-link", MessageEvents.Skipped, SkipReasons.InvalidContent), ("bad-image", MessageEvents.Skipped, SkipReasons.InvalidContent)],
            standIn.ServerEvents());
    }

    [Fact]
    public async Task A_refused_installation_retries_later_and_then_registers_again()
    {
        await using var standIn = await StartAsync();
        standIn.Feed([Card("a")]);
        File.WriteAllText(standIn.IdentityFile, """{"InstallationId":"unknown","Token":"00"}""");
        var service = standIn.Service();
        Assert.Equal("unknown", service.InstallationId);

        Assert.Equal(SyncResult.RetryLater, await service.SyncAsync(urgent: true));
        Assert.False(File.Exists(standIn.IdentityFile));
        Assert.False(service.IsSyncDue(DateTimeOffset.UtcNow));
        Assert.True(service.IsSyncDue(DateTimeOffset.UtcNow.AddMinutes(6)));
        Assert.Empty(service.Open(MessageChannels.InAppCard, DateTimeOffset.UtcNow));

        Assert.Equal(SyncResult.Synced, await service.SyncAsync(urgent: true));
        Assert.Equal(Assert.Single(standIn.Server.Installations), service.InstallationId);

        File.WriteAllText(standIn.IdentityFile, "{ not json");
        Assert.Null(new InstallationIdentityStore(standIn.IdentityFile, new QuietLog()).Load());
    }

    [Fact]
    public async Task Eligibility_placements_and_attribution_follow_the_last_sync_and_clicks()
    {
        await using var standIn = await StartAsync();
        standIn.Feed([Card("card", promotional: true)], [Placement("p1"), Placement("p2", PlacementSlots.UnpaidSecondary)]);
        var service = standIn.Service();
        Assert.False(service.EligibilityIsFresh(DateTimeOffset.UtcNow));
        await service.SyncAsync(urgent: true);

        Assert.True(service.EligibilityIsFresh(DateTimeOffset.UtcNow));
        Assert.False(service.EligibilityIsFresh(DateTimeOffset.UtcNow.AddDays(2)));
        standIn.Environment.CurrentPlan = "paid";
        Assert.False(service.EligibilityIsFresh(DateTimeOffset.UtcNow));

        var placements = service.VisiblePlacements(DateTimeOffset.UtcNow);
        service.MarkPlacementShown(placements[0]);
        service.MarkPlacementShown(placements[0]);
        Assert.Null(service.AttributedCampaign());
        service.MarkPlacementClicked(placements[0]);
        Assert.Equal("p1", service.AttributedCampaign());
        service.MarkClicked(service.Find("card")!);
        Assert.Equal("card", service.AttributedCampaign());
        service.HidePlacement(placements[1]);

        await service.SyncAsync(urgent: true);
        Assert.Equal("p1", Assert.Single(service.VisiblePlacements(DateTimeOffset.UtcNow)).Message.CampaignId);
        Assert.Equal(
            [("p1", MessageEvents.Displayed), ("p1", MessageEvents.Clicked), ("card", MessageEvents.Clicked), ("p2", MessageEvents.Dismissed)],
            standIn.ServerEvents().Select(e => (e.Campaign, e.Kind)));
    }

    [Fact]
    public void Only_https_addresses_on_an_allowed_host_are_allowed_destinations()
    {
        string[] hosts = ["miravex.example"];
        Assert.True(MessageRules.IsAllowedDestination("https://MIRAVEX.example/offer", hosts));
        Assert.False(MessageRules.IsAllowedDestination("http://miravex.example/offer", hosts));
        Assert.False(MessageRules.IsAllowedDestination("https://miravex.example.evil.test/", hosts));
        Assert.False(MessageRules.IsAllowedDestination("app:premium", hosts));
        Assert.False(MessageRules.IsAllowedDestination("/relative", hosts));
    }
}
