using System;
using System.Threading.Tasks;

using Microsoft.Win32;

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
