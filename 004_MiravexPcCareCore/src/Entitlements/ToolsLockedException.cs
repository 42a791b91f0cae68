namespace Miravex.PcCare.Core.Entitlements;

/// <summary>Thrown when a tool runs without an active trial or subscription.</summary>
public sealed class ToolsLockedException : Exception
{
    public ToolsLockedException(ToolArea area)
        : base($"{area} needs an active trial or subscription.")
    {
        Area = area;
    }

    public ToolArea Area { get; }
}
