using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;

using Microsoft.Win32;
using Miravex.PcCare.Core.Entitlements;

namespace Miravex.PcCare.Startup;

/// <summary>
/// How an asked close turned out, for <see cref="IRunningApps.RequestCloseAsync"/>.
/// </summary>
public enum CloseAppOutcome
{
    /// <summary>It was running and was closed.</summary>
    Closed = 0,

    /// <summary>It was running but would not close.</summary>
    StillRunning,

    /// <summary>It was not running.</summary>
    NotRunning,

    /// <summary>Running, but no window was asked.</summary>
    NoWindow,
}

/// <summary>
/// Which running program owns a file.
/// </summary>
public interface IRunningApps
{
    /// <summary>
    /// What is running from <paramref name="programPath"/>.
    /// </summary>
    RunningAppInfo Find(string programPath);

    /// <summary>
    /// Asks what is running from <paramref name="programPath"/> to close itself.
    /// </summary>
    Task<CloseAppOutcome> RequestCloseAsync(string programPath, TimeSpan wait, System.Threading.CancellationToken cancellationToken);
}

/// <summary>
/// The startup switches Windows keeps — the ones that say on and off in the
/// Settings page.
/// </summary>
public interface IStartupApprovedStore
{
    /// <summary>
    /// How a switch is currently set, or <see langword="null"/> when it has never been
    /// touched.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">Windows refused to show it.</exception>
    bool? Read(RegistryHive hive, string list, string itemKey);

    /// <summary>
    /// Sets a switch.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">Windows refused to keep it.</exception>
    void Write(string list, string itemKey, bool enabled, DateTimeOffset now);
}

/// <summary>
/// Whether a Task Scheduler task will run at sign-in.
/// </summary>
public interface IStartupTaskSwitch
{
    /// <summary>
    /// Whether it is switched on, or <see langword="null"/> when that cannot be worked
    /// out.
    /// </summary>
    bool? IsEnabled(string taskPath);

    /// <summary>
    /// Switches it on or off.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">Windows refused.</exception>
    void SetEnabled(string taskPath, bool enabled);
}

/// <summary>
/// Port over which the "what starts with Windows" list reads what Windows registered.
/// </summary>
public interface IStartupInventoryService
{
    /// <summary>
    /// What Windows is set to start when someone signs in.
    /// </summary>
    /// <param name="includeBuiltInWindowsTasks">
    /// Whether Windows' own built-in tasks are included; otherwise they are left out.</param>
    Task<StartupInventory> CollectAsync(bool includeBuiltInWindowsTasks, System.Threading.CancellationToken cancellationToken);
}

/// <summary>
/// Port over switching a startup entry on or off.
/// </summary>
public interface IStartupControl
{
    /// <summary>
    /// Turns an entry on or off, where Windows offers a way to.
    /// </summary>
    StartupChangeResult SetEnabled(StartupEntry entry, bool enabled);
}

/// <summary>
/// The switching half of <see cref="StartupControl"/>: an entry is changed where Windows keeps its
/// switch, then read back, so the row shows what Windows now holds rather than what was asked.
/// </summary>
public sealed partial class StartupControl
{
    public StartupChangeResult SetEnabled(StartupEntry entry, bool enabled)
    {
        _access.Demand(ToolArea.StartupApps);

        // Only entries with Windows' own switch are changed here; the others keep their state and
        // say where the change is made instead.
        if (entry.Control != StartupControlKind.Toggle)
        {
            return new StartupChangeResult(false, entry.Enabled,
                entry.ControlNote ?? "PC Care can't switch this one. Change it in Windows settings.");
        }

        var itemKey = entry.ItemKey ?? entry.Name;
        try
        {
            bool? enabledNow;
            switch (entry.Source)
            {
                case StartupSourceKind.RegistryRun:
                case StartupSourceKind.StartupFolder:
                    var list = ApprovedList(entry);
                    _store.Write(list, itemKey, enabled, _time.GetUtcNow());
                    // The store writes only to the current user's hive, so that is where it is read back.
                    enabledNow = _store.Read(RegistryHive.CurrentUser, list, itemKey);
                    break;
                case StartupSourceKind.ScheduledTask:
                    // Location holds the task's full path in Task Scheduler.
                    _tasks.SetEnabled(entry.Location, enabled);
                    enabledNow = _tasks.IsEnabled(entry.Location);
                    break;
                case StartupSourceKind.PackagedApp:
                    // Location holds the package family name and the item key the startup task id.
                    _packaged.WriteState(entry.Location, itemKey,
                        enabled ? PackagedStartupState.Enabled : PackagedStartupState.DisabledByUser);
                    enabledNow = PackagedStartupState.IsOn(_packaged.ReadState(entry.Location, itemKey));
                    break;
                default:
                    return new StartupChangeResult(false, entry.Enabled, "Windows has no switch PC Care can use for this one.");
            }

            // A value read back the other way means Windows didn't keep the change; an unknown one
            // is reported as unknown.
            return enabledNow == !enabled
                ? new StartupChangeResult(false, enabledNow, $"Windows didn't keep the change to {entry.DisplayName}.")
                : new StartupChangeResult(true, enabledNow, enabled
                    ? $"{entry.DisplayName} will start with Windows."
                    : $"{entry.DisplayName} won't start with Windows from the next sign-in.");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException
            or COMException or InvalidOperationException)
        {
            return new StartupChangeResult(false, entry.Enabled, $"Windows didn't allow the change to {entry.DisplayName}: {ex.Message}");
        }
    }

    /// <summary>
    /// The StartupApproved list that holds the entry's switch: the Startup folder's, the 32-bit
    /// machine Run key's own branch, or Run.
    /// </summary>
    private static string ApprovedList(StartupEntry entry) =>
        entry.Source == StartupSourceKind.StartupFolder ? "StartupFolder"
        : entry.Location.Contains(@"\WOW6432Node\", StringComparison.OrdinalIgnoreCase) ? "Run32"
        : "Run";
}
