namespace Miravex.PcCare.Browsers;

/// <summary>What the analysis found for one category. Only Ready is cleaned.</summary>
public enum CategoryStatus
{
    Ready,
    Empty,
    Unavailable,
    InUse,
    Unsupported,
}
