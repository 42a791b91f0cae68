namespace Miravex.PcCare.Startup;

/// <summary>
/// Windows keeps one integer per packaged app's startup task under <c>AppModel\SystemAppData</c>
/// — the value Settings → Apps → Startup displays.
/// </summary>
public static class PackagedStartupState
{
    /// <summary>
    /// Values as Windows stores them; any other integer is reported as unknown by IsOn.
    /// </summary>
    public const int Disabled = 0;
    public const int DisabledByUser = 1;
    public const int Enabled = 2;
    public const int DisabledByPolicy = 3;
    public const int EnabledByPolicy = 4;

    /// <summary>True when the app is set to start with Windows, false when it is not, and null
    /// when Windows holds a value this code does not recognise and says nothing about.</summary>
    public static bool? IsOn(int? state)
        => state switch
        {
            Enabled or EnabledByPolicy => true,
            Disabled or DisabledByUser or DisabledByPolicy => false,
            _ => null,
        };

    /// <summary>
    /// Policy states are set by administration, so callers can tell they are not the user's choice.
    /// </summary>
    public static bool IsPolicy(int? state)
        => state is DisabledByPolicy or EnabledByPolicy;
}
