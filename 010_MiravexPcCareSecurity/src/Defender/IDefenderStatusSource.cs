namespace Miravex.PcCare.Security.Defender;

/// <summary>
/// Seam over reading Defender status, so the interpretation rules stay unit-testable without a live Defender.
/// </summary>
public interface IDefenderStatusSource
{
    /// <summary>
    /// WmiDefenderSource returns a status for missing, refused and failed reads instead of
    /// throwing.
    /// </summary>
    DefenderStatus ReadStatus();
}
