namespace Miravex.PcCare.Licensing;

// Plain read model the UI binds to. Deliberately framework-free: no MAUI, no HttpClient, no
// Win32 — just the shapes the page renders. Keeping the view model free of those dependencies is
// what lets this class live here (net10.0, cross-platform) and have its behaviour proven by the fast
// net10.0 tests instead of being stranded behind the MAUI target the tests cannot build against.

/// <summary>
/// What the Subscription page shows. Built once by <see cref="SubscriptionPageViewBuilder"/> from
/// the two read inputs the page already has on hand (<see cref="Subscription.SubscriptionSnapshot"/>
/// and <see cref="MiravexBackendClient.SubscriptionStatusResult"/>); the page just binds it.
/// </summary>
public sealed record SubscriptionView(
    bool IsSubscriber,
    bool HasLicenseKey,
    string? MaskedKey,
    string? Status,
    DateTimeOffset? CurrentPeriodEnd,
    bool CancelAtPeriodEnd,
    DateTimeOffset? LastVerifiedAt,
    DateTimeOffset? AccessValidUntil,
    int? DevicesUsed,
    int? MaxDevices,
    bool PurchasePending,
    string? Problem,
    bool SignedInToAccount = false,
    bool IsTrial = false,
    DateTimeOffset? TrialEndsAt = null,
    bool ShowTrialEndedNotice = false,
    bool RegisteredElsewhere = false,
    bool AccessEnded = false,
    string? PlanDisplay = null,
    string? PlanInterval = null)
{
    // Informational flags carried across from the snapshot — these drive which messages the page
    // shows, while the button LABELS are all resolved by the builder.

    /// <summary>True only when the snapshot proves a verified subscription (a kept earlier verification
    /// counts — the subscription does not lapse if the network or the backend is briefly unavailable).</summary>
    public bool IsSubscriber { get; init; } = IsSubscriber;

    /// <summary>True when a License Key is saved on this device, whether or not the subscription is verified.</summary>
    public bool HasLicenseKey { get; init; } = HasLicenseKey;

    /// <summary>An obfuscated rendering of the key (never the whole key), or null when no key is saved.</summary>
    public string? MaskedKey { get; init; } = MaskedKey;

    /// <summary>Provider's subscription status, for display only; null when unknown (e.g. never verified).</summary>
    public string? Status { get; init; } = Status;

    /// <summary>When the current paid period ends, from the provider; null when unknown.</summary>
    public DateTimeOffset? CurrentPeriodEnd { get; init; } = CurrentPeriodEnd;

    /// <summary>True when the subscription is set to lapse at period end rather than renew.</summary>
    public bool CancelAtPeriodEnd { get; init; } = CancelAtPeriodEnd;

    /// <summary>When the app last confirmed this subscription with the backend; null if it never has. This is
    /// what makes "verified" a time-limited, point-of-use claim rather than a permanent fact.
    /// <c>SubscriptionSnapshot.VerifiedAt</c>.</summary>
    public DateTimeOffset? LastVerifiedAt { get; init; } = LastVerifiedAt;

    /// <summary>When this device's remembered verification stops being trusted — <c>LastVerifiedAt</c>
    /// plus the offline grace window. After this the app falls back to the free tier until it verifies
    /// again. Computed by the caller (which knows the grace window constant).</summary>
    public DateTimeOffset? AccessValidUntil { get; init; } = AccessValidUntil;

    /// <summary>How many devices are currently activated on this subscription; null when the backend did
    /// not say. Shown against <c>MaxDevices</c> so the customer can see how close they are to the cap.</summary>
    public int? DevicesUsed { get; init; } = DevicesUsed;

    /// <summary>The backend's device cap for this subscription; null when the backend did not say. The
    /// website, not this app, is the place to manage which devices are using a seat.</summary>
    public int? MaxDevices { get; init; } = MaxDevices;

    /// <summary>True when a purchase is completed at the provider but not yet verified on this
    /// device; drives the honest "can take a moment" wording.</summary>
    public bool PurchasePending { get; init; } = PurchasePending;

    /// <summary>A problem to display; null when there is none.</summary>
    public string? Problem { get; init; } = Problem;

    // --- Account sign-in ---

    /// <summary>True when this device is signed in to an account — an account credential, as
    /// distinct from the pasted License Key. A sign-in proves the account, not the subscription (only the
    /// backend's verification result does), so the page reads it to decide what to offer: a signed-in,
    /// unverified subscriber gets a "verify now" action instead of "Unlock" (which can only re-enter a key
    /// never pasted on an account device). Sourced from <c>SubscriptionSnapshot.SignedInToAccount</c>.</summary>
    public bool SignedInToAccount { get; init; } = SignedInToAccount;

    // --- Forced account entitlement ---

    /// <summary>True when the verified subscription is the store free trial rather than a paid plan, per
    /// the backend's <c>status</c> (<c>MiravexBackendClient.SubscriptionStatusResult.Trialing</c>).
    /// The page words this honestly ("Free trial — keeps every Premium tool until …") instead of
    /// implying a charge that has not started. Cleared by a real paid verification.</summary>
    public bool IsTrial { get; init; } = IsTrial;

    /// <summary>When the trial ends, from <c>…TrialEnd</c>; null when unknown. Rendered as the date the
    /// trial converts or lapses back to the free tier.</summary>
    public DateTimeOffset? TrialEndsAt { get; init; } = TrialEndsAt;

    /// <summary>True once while a captured <c>reason=subscription_ended</c> is pending — a previously
    /// active subscription ended on a device signed in to the account. The page shows that the plan has
    /// ended and there is a chance to renew; the caller clears the pending state when this view is built
    /// (see <c>AccountSubscriptionVerifier</c>), so it does not repeat on every recalculation.</summary>
    public bool ShowTrialEndedNotice { get; init; } = ShowTrialEndedNotice;

    /// <summary>True when the backend reports this install is now registered on this license key at
    /// another location (desktop: machine; phone: this phone) — the account-portal moved the seat. The
    /// page words it plainly instead of the generic "can't reach the account service" fallthrough, even
    /// though the stale local verification is still on screen; only a fresh Unlock clears it (resubmitting
    /// the account-resolved key succeeds and this is cleared by the paid activation). See
    /// <c>MiravexBackendClient.DeviceRegisteredElsewhereException</c>.</summary>
    public bool RegisteredElsewhere { get; init; } = RegisteredElsewhere;

    /// <summary>True when the account entitlement has genuinely ended and no trial remains — past a known
    /// access end, or the provider reports the subscription canceled/expired (the same
    /// <c>IsProviderEnded</c> recognition <c>SignedOutDeviceEntitlement</c> uses). The page shows a
    /// "your access has ended" state with an obvious renew action, rather than the generic
    /// "verification is needed again" fallback. False while a trial is still running.</summary>
    public bool AccessEnded { get; init; } = AccessEnded;

    // --- Provider plan display ---

    /// <summary>The provider's own display name of the plan currently running this subscription
    /// (<c>SubscriptionSnapshot.PlanDisplay</c>) — Creem's product <c>billing_label</c> or, failing that, its
    /// <c>name</c> — shown verbatim so the catalogue name lives in one place (the catalogue), not hard-coded
    /// here. Null when the provider has nothing usable, or when the snapshot predates this field.</summary>
    public string? PlanDisplay { get; init; } = PlanDisplay;

    /// <summary>The plan's durable billing interval (<c>SubscriptionSnapshot.PlanInterval</c>): "monthly",
    /// "yearly", or "lifetime" — distinguishes a repurchase of the same plan's other term.</summary>
    public string? PlanInterval { get; init; } = PlanInterval;

    // --- Derived state: computed once here, then bound (not re-derived in the page) ---

    /// <summary>True when a License Key OR a signed-in account credential is saved on this device —
    /// the page's "nothing entered yet" welcome must not appear for an account-only (sign-in-only) device,
    /// which holds no key at all. Keyed off <see cref="SignedInToAccount"/> (the account flag), never off
    /// subscriber state, because signed-in-and-verified is IDENTICAL in snapshot shape to the retained
    /// grace-period subscriber a lapsed key leaves behind — keying off subscriber state is exactly how the
    /// welcome stays hidden for a no-key account device that never paid.</summary>
    public bool HasCredential => HasLicenseKey || SignedInToAccount;

    /// <summary>The Settings "Paid subscriber" judgement: a provider-verified subscription that is a real
    /// paid plan, not the store free trial. A trialing, verified backend returns
    /// <c>IsSubscriber = true</c> (see <c>MiravexBackendClient.SubscriptionStatusResult.Trialing</c>),
    /// so <c>IsSubscriber</c> alone would call a trialist a paid subscriber
    /// and not drive the early-renewal surface. This property adds the <c>IsTrial</c> carry so the
    /// distinction stops being coincidental.</summary>
    public bool IsPaidSubscriber => IsSubscriber && !IsTrial;

    /// <summary>"Subscription expired" in the Settings lookup row: the signed-in account's backend lookup
    /// ended with an explicit non-renewal verdict — past an access end, or a genuine provider-ended state
    /// (<c>IsProviderEnded</c>) — on a DEFINITIVE attempt, with no trial remaining and nothing to unlock, so
    /// the row shows "Subscription expired" instead of the looping "Refreshing…". <c>RegisteredElsewhere</c>
    /// is excluded: that attempt ended before a verdict (the install moved to another location), so the page
    /// shows that distinct message rather than calling the subscription expired here. Covers the
    /// signed-in-with-key case (<c>IsSubscriber</c> false). Derived from <c>AccessEnded</c> (false while a
    /// trial is running).</summary>
    public bool IsExpired => !IsSubscriber && AccessEnded && !RegisteredElsewhere;
}
