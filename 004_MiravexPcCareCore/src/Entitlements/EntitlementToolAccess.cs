namespace Miravex.PcCare.Core.Entitlements;

/// <summary>The plan gate in front of every tool: open while the entitlement is a subscriber's.</summary>
public sealed class EntitlementToolAccess : IToolAccess
{
    private readonly IEntitlementService _entitlements;

    public EntitlementToolAccess(IEntitlementService entitlements)
    {
        _entitlements = entitlements;
    }

    public bool IsUnlocked => _entitlements.Current.IsSubscriber;

    public void Demand(ToolArea area)
    {
        if (!IsUnlocked)
        {
            throw new ToolsLockedException(area);
        }
    }
}
