namespace Miravex.PcCare.Security.Mrt;

/// <summary>
/// Whether the Microsoft Malicious Software Removal Tool is installed and locatable. Distinct from UAC (refusing it
/// isn't "missing") and from any of Defender's own state - MRT doesn't care whether Defender is running.
/// </summary>
public enum MrtAvailability
{
    /// <summary>
    /// NotVerified below is treated exactly like NotInstalled, but stays a separate value so the
    /// reason remains distinguishable.
    /// </summary>
    Available,
    NotInstalled,

    /// <summary>Something is there at a path we'd use, but it isn't a trustworthy Microsoft program - so it's treated
    /// exactly like not being there.</summary>
    NotVerified
}
