using Miravex.PcCare.Core.Entitlements;

namespace Miravex.PcCare.Diagnostics.Inventory;

/// <summary>
/// The PC Inventory product surface: reads an inventory snapshot from its source.
/// </summary>
public sealed class SystemInventoryService
{
    private readonly IInventorySource _source;
    private readonly IToolAccess _access;

    public SystemInventoryService(IInventorySource source, IToolAccess? access = null)
    {
        _source = source;
        // With no access given, every tool area is allowed.
        _access = access ?? ToolAccess.Unrestricted;
    }

    /// <summary>Collects one inventory snapshot off the UI thread.</summary>
    public Task<PcInventory> CollectAsync(CancellationToken cancellationToken)
    {
        // The entitlement check runs on the caller's thread before any work is queued, so a denial
        // surfaces from this call itself.
        _access.Demand(Core.Entitlements.ToolArea.CheckMyPc);

        // The token is passed both to the source and to Task.Run, so a cancellation before the
        // task starts means Read never runs.
        return Task.Run(() => _source.Read(cancellationToken), cancellationToken);
    }
}
