using System.Text.Json;
using Miravex.PcCare.Core.IO;
using Miravex.PcCare.Core.Security;

namespace Miravex.PcCare.Core.Settings;

public enum ScheduleFrequency
{
    Daily,
    Weekly,
    Monthly,
    TwiceWeekly,
}

public enum ThemePreference
{
    MatchWindows,
    Light,
    Dark,
}

public interface ISettingsStore
{
    AppSettings Current { get; }

    /// <summary>
    /// Saves the current settings; listeners hear of it through Saved.
    /// </summary>
    void Save();

    event EventHandler? Saved;
}

/// <summary>The user's settings, saved as one JSON file. Callers change it in place, then Save.</summary>
public sealed class AppSettings
{
    public ScheduleSettings Schedule { get; set; } = new();

    public LowStorageAlertSettings LowStorageAlerts { get; set; } = new();

    public ThemePreference Theme { get; set; }

    public int TextScalePercent { get; set; } = 100;

    public bool ReduceMotion { get; set; }

    public int TempFileMinimumAgeDays { get; set; } = 7;

    /// <summary>The minimum file age kept within 2–90 days, the range the scheduled run uses.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int ClampedFileAgeDays => Math.Clamp(TempFileMinimumAgeDays, 2, 90);

    /// <summary>Null until the user has chosen categories on the Cleanup page.</summary>
    public List<string>? SelectedCleanupCategories { get; set; }

    public bool CheckForUpdatesAutomatically { get; set; } = true;

    public DateTimeOffset? LastUpdateCheck { get; set; }
}
