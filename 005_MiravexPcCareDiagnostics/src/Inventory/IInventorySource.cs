namespace Miravex.PcCare.Diagnostics.Inventory;

/// <summary>
/// Reads the machine's inventory. The
/// <paramref name="cancellationToken" /> is the app's shutdown signal.
///
/// Data only — no thresholds, scores, badges, or repairs.
/// </summary>
public interface IInventorySource
{
    /// <summary>
    /// Reads the inventory in one bounded pass.
    /// </summary>
    PcInventory Read(CancellationToken cancellationToken);
}
