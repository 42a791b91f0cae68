using Miravex.PcCare.Scheduling;
using Miravex.PcCare.Startup;

namespace Miravex.PcCare.Reminders.Startup;

/// <summary>
/// PC Care's own entry in the logon list: it starts the program quietly in the notification area,
/// so reminders can appear without the window being opened.
/// </summary>
public sealed class StartWithWindows(IStartupRegistry registry, string exePath)
{
    /// <summary>The value name the Startup page recognises as PC Care's own.</summary>
    public const string ValueName = StartupClassifier.MiravexValueName;

    /// <summary>The command written to the entry.</summary>
    public string Command { get; } = $"\"{exePath}\" {LaunchSwitches.Tray}";

    /// <summary>
    /// On when the entry holds this program's command and Windows has not switched it off;
    /// an entry left by another copy of the program counts as off.
    /// </summary>
    public StartupState State
    {
        get
        {
            if (!string.Equals(registry.GetRunValue(ValueName), Command, StringComparison.OrdinalIgnoreCase))
            {
                return StartupState.Off;
            }
            return registry.IsApprovedByWindows(ValueName) == false ? StartupState.OffInWindows : StartupState.On;
        }
    }

    public void Enable() => registry.SetRunValue(ValueName, Command);

    public void Disable() => registry.DeleteRunValue(ValueName);
}
