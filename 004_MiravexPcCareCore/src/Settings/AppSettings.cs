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
