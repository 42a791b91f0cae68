using Miravex.PcCare.Core.Configuration;

namespace Miravex.PcCare.Core.Entitlements;

public enum EntitlementLevel
{
    Locked,
    Subscriber,
}

public enum ToolArea
{
    Cleanup,
    BrowserCleanup,
    StartupApps,
    Security,
    Diagnostics,
    CheckMyPc,
    History,
    ScheduledCleanup,
    PcControls,
}

/// <summary>
/// Unknown is separate from Locked, so a failed check is not the same as a lapsed subscription.
/// </summary>
public enum SubscriptionStatus
{
    Subscriber,
    Locked,
    ActivationPending,
    Unknown,
}

public interface IToolAccess
{
    bool IsUnlocked { get; }

    /// <summary>
    /// Called before a tool area runs, to require that the area is unlocked.
    /// </summary>
    void Demand(ToolArea area);
}

public interface IEntitlementService
{
    Entitlement Current { get; }

    event EventHandler? Changed;
}

public interface ISubscriptionStatusChecker
{
    Task<SubscriptionStatus> CheckAsync(CancellationToken cancellationToken);
}

/// <summary>What this PC may use, from the verified licence token. A trial counts as a subscriber.</summary>
public sealed record Entitlement(EntitlementLevel Level, DateTimeOffset? ExpiresAt, string? Status)
{
    public static Entitlement Locked { get; } = new(EntitlementLevel.Locked, null, null);

    public bool IsSubscriber => Level == EntitlementLevel.Subscriber;

    /// <summary>The token's own rule: a trial is the status "trial".</summary>
    public bool IsTrial => Status == "trial";
}
