using System.Security.Cryptography;
using System.Text;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Licensing;

namespace Miravex.PcCare.Messaging;

/// <summary>
/// The server's messages on this PC. A sync brings the feed up to date (registration, heartbeat,
/// preferences, account link, messages and placements, events, reminder events, support details);
/// the Mark* calls record what the customer did with a message, to be sent with the next flush.
/// </summary>
public sealed class MessagingService
{
    /// <summary>A sync that failed is tried again after this long.</summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

    /// <summary>How long the plan the server last saw counts as current for promotions.</summary>
    private static readonly TimeSpan EligibilityFreshFor = TimeSpan.FromHours(24);

    /// <summary>How long a clicked promotion is credited with a purchase.</summary>
    private static readonly TimeSpan AttributionWindow = TimeSpan.FromDays(7);

    private readonly IMessagingApiClient _api;
    private readonly IInstallationIdentityStore _identities;
    private readonly LockedJsonFile<MessagingState> _state;
    private readonly IMessagingEnvironment _env;
    private readonly IAppLog _log;
    private readonly Uri _apiBase;
    private readonly IReadOnlyCollection<string> _allowedHosts;
    private readonly SemaphoreSlim _flushing = new(1, 1);
    private InstallationIdentity? _identity;
    private bool _identityLoaded;

    public MessagingService(IMessagingApiClient api, IInstallationIdentityStore identities,
        LockedJsonFile<MessagingState> state, IMessagingEnvironment env, IAppLog log, string apiBaseUrl,
        IReadOnlyCollection<string> allowedHosts)
    {
        _api = api;
        _identities = identities;
        _state = state;
        _env = env;
        _log = log;
        _apiBase = new Uri(apiBaseUrl, UriKind.Absolute);
        _allowedHosts = allowedHosts;
    }

    /// <summary>Raised after anything stored changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Raised with the messages that were withdrawn, by the server or on this PC.</summary>
    public event EventHandler<IReadOnlyList<StoredMessage>>? Withdrawn;

    /// <summary>Raised with the support details of the server's config after each sync that got it.</summary>
    public event EventHandler<SupportConfigDto?>? SupportConfigReceived;

    public MessagingState State => _state.Read();

    /// <summary>Null until the server has registered this installation.</summary>
    public string? InstallationId => Identity?.InstallationId;

    private InstallationIdentity? Identity
    {
        get
        {
            if (!_identityLoaded)
            {
                _identity = _identities.Load();
                _identityLoaded = true;
            }
            return _identity;
        }
    }

    public bool IsSyncDue(DateTimeOffset now) => State.NextSyncAt is not { } at || now >= at;

    public bool IsRefreshDue(DateTimeOffset now)
    {
        var state = State;
        return (state.NextRefreshAt ?? state.NextSyncAt) is not { } at || now >= at;
    }

    /// <summary>
    /// One full exchange with the server. A call that fails stops the sync and it is tried again
    /// after <see cref="RetryAfter"/>; events, reminder events and config that fail wait for the next sync.
    /// </summary>
    public async Task<SyncResult> SyncAsync(bool urgent, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        if (!urgent && !IsSyncDue(now)) return SyncResult.NotDue;
        var plan = _env.Plan();

        var identity = Identity;
        if (identity is null)
        {
            var registered = await _api.RegisterAsync(_env.AppVersion, plan, cancellationToken);
            if (!registered.Succeeded) return Failed("register", registered, now);
            identity = new InstallationIdentity(registered.Value!.InstallationId, registered.Value.InstallationToken);
            _identities.Save(identity);
            _identity = identity;
        }

        var heartbeat = await _api.HeartbeatAsync(identity, _env.AppVersion, plan, Guid.NewGuid().ToString("N"), cancellationToken);
        if (!heartbeat.Succeeded)
        {
            // Refused means the server doesn't know this installation; the next sync registers again.
            if (heartbeat.Failure == ApiFailureKind.Rejected)
            {
                _identities.Delete();
                _identity = null;
            }
            return Failed("heartbeat", heartbeat, now);
        }

        if (_env.Preferences() is { } preferences && preferences.ChangedAt != State.PreferencesSentAt)
        {
            var saved = await _api.SavePreferencesAsync(identity, preferences, cancellationToken);
            if (!saved.Succeeded) return Failed("preferences", saved, now);
            _state.Update(s => s with { PreferencesSentAt = preferences.ChangedAt });
        }

        var session = _env.AccountSession();
        var sessionHash = session is null ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(session)));
        if (sessionHash != State.LinkedSessionHash)
        {
            var linked = session is null
                ? await _api.UnlinkAsync(identity, cancellationToken)
                : await _api.LinkAsync(identity, session, cancellationToken);
            if (!linked.Succeeded) return Failed(session is null ? "unlink" : "link", linked, now);
            _state.Update(s => s with { LinkedSessionHash = sessionHash });
        }

        var last = _env.LastPromotions();
        var fetched = await _api.GetMessagesAsync(identity,
            new MessagesRequest(_env.AppVersion, plan, _env.WindowsNotificationsAllowed(), last.InApp, last.Windows),
            cancellationToken);
        if (!fetched.Succeeded) return Failed("messages", fetched, now);
        var withdrawn = Store(fetched.Value!, plan, now);
        if (withdrawn.Count > 0) Withdrawn?.Invoke(this, withdrawn);
        Changed?.Invoke(this, EventArgs.Empty);

        await FlushEventsAsync(cancellationToken);

        var reminders = _env.PendingReminderEvents();
        if (reminders.Count > 0)
        {
            var sent = await _api.SendReminderEventsAsync(identity, reminders, cancellationToken);
            if (sent.Succeeded) _env.ReminderEventsSent(reminders.Select(e => e.EventId).ToList());
            else _log.Info($"Reminder events not sent yet ({sent.Failure}).");
        }

        var config = await _api.GetConfigAsync(identity, cancellationToken);
        if (config.Succeeded) SupportConfigReceived?.Invoke(this, config.Value!.Support);
        else _log.Info($"Support details not fetched ({config.Failure}).");
        return SyncResult.Synced;
    }

    /// <summary>Sends the pending events in one batch; those the server answered for are removed.</summary>
    public async Task FlushEventsAsync(CancellationToken cancellationToken = default)
    {
        // One flush at a time, so an event is never sent twice by two overlapping flushes.
        await _flushing.WaitAsync(cancellationToken);
        try
        {
            var pending = State.PendingEvents;
            if (pending.Count == 0 || Identity is not { } identity) return;
            var sent = await _api.SendEventsAsync(identity, pending, cancellationToken);
            if (!sent.Succeeded)
            {
                _log.Info($"Message events not sent yet ({sent.Failure}).");
                return;
            }
            var ids = pending.Select(e => e.EventId).ToHashSet();
            _state.Update(s => s with { PendingEvents = s.PendingEvents.Where(e => !ids.Contains(e.EventId)).ToList() });
        }
        finally
        {
            _flushing.Release();
        }
    }

    /// <summary>The open messages of a channel, in the order the server sent them.</summary>
    public IEnumerable<StoredMessage> Open(string channel, DateTimeOffset now) =>
        State.Messages.Where(m => m.Message.Channel == channel && m.IsOpen(now)).ToList();

    public StoredMessage? Find(string campaignId) =>
        State.Messages.FirstOrDefault(m => m.Message.CampaignId == campaignId);

    public void MarkShown(StoredMessage message) =>
        Mark(message, StoredMessageState.Shown, MessageEvents.Displayed, "");

    public void MarkClicked(StoredMessage message) =>
        Mark(message, StoredMessageState.Clicked, MessageEvents.Clicked, "");

    public void MarkDismissed(StoredMessage message) =>
        Mark(message, StoredMessageState.Dismissed, MessageEvents.Dismissed, "");

    /// <summary>Records why a message wasn't shown this time; it stays open.</summary>
    public void MarkSkipped(StoredMessage message, string reason) =>
        Mark(message, null, MessageEvents.Skipped, reason);

    /// <summary>Withdraws every open promotion on this PC (test messages stay) and records why.</summary>
    public void WithdrawPromotionsLocally(string reason)
    {
        var now = DateTimeOffset.UtcNow;
        var withdrawn = _state.WithLock(s =>
        {
            var open = s.Messages.Where(m => m.Message.Promotional && !m.Message.Test && m.IsOpen(now)).ToList();
            if (open.Count == 0) return ((MessagingState?)null, (IReadOnlyList<StoredMessage>)[]);
            var gone = open.Select(m => m with { State = StoredMessageState.Withdrawn }).ToList();
            return (s with
            {
                Messages = s.Messages.Select(m => gone.FirstOrDefault(g => Same(g.Message, m.Message)) ?? m).ToList(),
                PendingEvents = [.. s.PendingEvents, .. gone.Select(m => NewEvent(m.Message, MessageEvents.Withdrawn, reason, now))],
            }, gone);
        });
        if (withdrawn.Count == 0) return;
        Withdrawn?.Invoke(this, withdrawn);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The plan the server last saw is the current one, and it saw it recently.</summary>
    public bool EligibilityIsFresh(DateTimeOffset now)
    {
        var state = State;
        return state.PlanAtLastSync == _env.Plan()
               && state.LastSuccessfulSyncAt is { } at && now - at <= EligibilityFreshFor;
    }

    public IReadOnlyList<StoredPlacement> VisiblePlacements(DateTimeOffset now) =>
        State.Placements.Where(p => !p.Hidden && now < p.Message.ExpiresAt).ToList();

    /// <summary>Records the first time a placement is seen; later calls change nothing.</summary>
    public void MarkPlacementShown(StoredPlacement placement) =>
        MarkPlacement(placement, p => p.Shown ? null : p with { Shown = true }, MessageEvents.Displayed);

    public void MarkPlacementClicked(StoredPlacement placement) =>
        MarkPlacement(placement, p => p, MessageEvents.Clicked);

    public void HidePlacement(StoredPlacement placement) =>
        MarkPlacement(placement, p => p.Hidden ? null : p with { Hidden = true }, MessageEvents.Dismissed);

    /// <summary>The last promotional campaign clicked, while it is still credited with a purchase.</summary>
    public string? AttributedCampaign()
    {
        var state = State;
        return state.AttributedCampaignId is { } id && state.AttributedAt is { } at
                                                  && DateTimeOffset.UtcNow - at <= AttributionWindow
            ? id
            : null;
    }

    private void Mark(StoredMessage message, StoredMessageState? to, string kind, string reason)
    {
        var now = DateTimeOffset.UtcNow;
        var m = message.Message;
        _state.Update(s => Record(s, m, kind, reason, now) with
        {
            Messages = to is { } state
                ? s.Messages.Select(x => Same(x.Message, m) ? x with { State = state } : x).ToList()
                : s.Messages,
        });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary><paramref name="change"/> gives the placement's new value, or null when there is nothing to record.</summary>
    private void MarkPlacement(StoredPlacement placement, Func<StoredPlacement, StoredPlacement?> change, string kind)
    {
        var now = DateTimeOffset.UtcNow;
        var changed = _state.WithLock(s =>
        {
            var stored = s.Placements.FirstOrDefault(p => SamePlacement(p, placement)) ?? placement;
            if (change(stored) is not { } updated) return ((MessagingState?)null, false);
            return (Record(s, placement.Message, kind, "", now) with
            {
                Placements = s.Placements.Select(p => SamePlacement(p, placement) ? updated : p).ToList(),
            }, true);
        });
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Queues the event; a click on a promotion also makes it the campaign credited with a purchase.</summary>
    private static MessagingState Record(MessagingState s, CampaignMessage m, string kind, string reason, DateTimeOffset now)
    {
        var attribute = kind == MessageEvents.Clicked && m.Promotional;
        return s with
        {
            PendingEvents = [.. s.PendingEvents, NewEvent(m, kind, reason, now)],
            AttributedCampaignId = attribute ? m.CampaignId : s.AttributedCampaignId,
            AttributedAt = attribute ? now : s.AttributedAt,
        };
    }

    /// <summary>
    /// Merges a messages answer into the stored state and returns the messages the server withdrew.
    /// A message or placement whose image or button points where it may not is left out and
    /// reported once as skipped with <see cref="SkipReasons.InvalidContent"/>.
    /// </summary>
    private IReadOnlyList<StoredMessage> Store(MessagesResponse response, string plan, DateTimeOffset now) =>
        _state.WithLock(s =>
        {
            var events = s.PendingEvents.ToList();
            var invalid = new List<string>();
            bool Accept(CampaignMessage message)
            {
                if (IsValidContent(message)) return true;
                var key = message.CampaignId + "@" + message.Version;
                invalid.Add(key);
                if (!s.InvalidContent.Contains(key))
                    events.Add(NewEvent(message, MessageEvents.Skipped, SkipReasons.InvalidContent, now));
                return false;
            }

            // The server's order first; a version already stored keeps what the customer did with it.
            var messages = new List<StoredMessage>();
            foreach (var message in response.Messages.Where(Accept))
            {
                var stored = s.Messages.FirstOrDefault(m => m.Message.CampaignId == message.CampaignId);
                messages.Add(stored is not null && stored.Message.Version >= message.Version
                    ? stored
                    : new StoredMessage(message, StoredMessageState.New));
            }
            // Messages the server no longer sends stay until they expire.
            messages.AddRange(s.Messages.Where(m => now < m.Message.ExpiresAt
                                                    && messages.All(x => x.Message.CampaignId != m.Message.CampaignId)));
            var withdrawn = messages.Where(m => response.Withdrawn.Contains(m.Message.CampaignId)).ToList();

            var placements = new List<StoredPlacement>();
            foreach (var p in response.Placements ?? [])
            {
                var message = p.AsMessage();
                if (!Accept(message)) continue;
                var fresh = new StoredPlacement(message, p.Slot, p.Label);
                placements.Add(s.Placements.FirstOrDefault(x => SamePlacement(x, fresh)) ?? fresh);
            }

            return ((MessagingState?)(s with
            {
                Messages = messages.Except(withdrawn).ToList(),
                Placements = placements,
                PendingEvents = events,
                InvalidContent = invalid,
                NextSyncAt = now + TimeSpan.FromSeconds(response.PollAfterSeconds),
                NextRefreshAt = response.RefreshWhileOpenSeconds is { } refresh ? now + TimeSpan.FromSeconds(refresh) : null,
                LastSuccessfulSyncAt = now,
                PlanAtLastSync = plan,
            }), (IReadOnlyList<StoredMessage>)withdrawn);
        });

    /// <summary>
    /// An image must be an allowed https address or come from the API server; a button must open
    /// an <c>app:</c> page or an allowed https address.
    /// </summary>
    private bool IsValidContent(CampaignMessage message) =>
        (message.Image is null
         || MessageRules.IsAllowedDestination(message.Image.Url, _allowedHosts)
         || Uri.TryCreate(message.Image.Url, UriKind.Absolute, out var image) && _apiBase.IsBaseOf(image))
        && (message.PrimaryAction is null
            || message.PrimaryAction.Destination.StartsWith("app:", StringComparison.Ordinal)
            || MessageRules.IsAllowedDestination(message.PrimaryAction.Destination, _allowedHosts));

    private SyncResult Failed<T>(string call, ApiResult<T> result, DateTimeOffset now)
    {
        _log.Info($"Message sync stopped at {call} ({result.Failure}{(result.ErrorCode is { } code ? ", " + code : "")}).");
        _state.Update(s => s with { NextSyncAt = now + RetryAfter, NextRefreshAt = now + RetryAfter });
        return SyncResult.RetryLater;
    }

    private static PendingEvent NewEvent(CampaignMessage message, string kind, string reason, DateTimeOffset now) =>
        new(Guid.NewGuid().ToString("N"), message.CampaignId, message.Version, kind, reason, now);

    private static bool Same(CampaignMessage a, CampaignMessage b) =>
        a.CampaignId == b.CampaignId && a.Version == b.Version;

    private static bool SamePlacement(StoredPlacement a, StoredPlacement b) =>
        Same(a.Message, b.Message) && a.Slot == b.Slot;
}
