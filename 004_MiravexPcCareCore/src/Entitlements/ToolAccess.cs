namespace Miravex.PcCare.Core.Entitlements;

/// <summary>The gate used when none is handed in: always open.</summary>
public static class ToolAccess
{
    public static IToolAccess Unrestricted { get; } = new UnrestrictedAccess();

    private sealed class UnrestrictedAccess : IToolAccess
    {
        public bool IsUnlocked => true;

        public void Demand(ToolArea area)
        {
        }
    }
}
