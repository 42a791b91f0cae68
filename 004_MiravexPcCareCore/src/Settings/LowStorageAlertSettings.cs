namespace Miravex.PcCare.Core.Settings;

/// <summary>Alerts when free space falls below a share of a drive (a subscriber feature).</summary>
public sealed class LowStorageAlertSettings
{
    /// <summary>The thresholds the Settings page offers, in percent free; the second is the default.</summary>
    public static IReadOnlyList<int> ThresholdChoices { get; } = [5, 10, 15, 20, 25];

    public bool Enabled { get; set; }

    public int ThresholdPercent { get; set; } = ThresholdChoices[1];

    /// <summary>All fixed drives rather than the system drive alone.</summary>
    public bool AllDrives { get; set; }
}
