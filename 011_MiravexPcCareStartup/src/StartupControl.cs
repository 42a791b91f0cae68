/*
 * Holds the collaborators the rest of StartupControl relies on to change startup entries: the
 * StartupApproved store, the task switch, tool access, a clock and the packaged-app store.
 */
using Miravex.PcCare.Core.Entitlements;

namespace Miravex.PcCare.Startup;

public sealed record StartupChangeResult(bool Succeeded, bool? EnabledNow, string Message);

public sealed partial class StartupControl : IStartupControl
{
    private readonly IStartupApprovedStore _store;
    private readonly IStartupTaskSwitch _tasks;
    private readonly IToolAccess _access;
    private readonly TimeProvider _time;
    private readonly IPackagedStartupStore _packaged;

    public StartupControl(IStartupApprovedStore store, IStartupTaskSwitch tasks, IToolAccess? access = null, TimeProvider? time = null,
        IPackagedStartupStore? packaged = null)
    {
        _store = store;
        _tasks = tasks;
        // Only store and tasks are required; omitted access, time and packaged values fall back to
        // ToolAccess.Unrestricted, the system clock and a registry-backed packaged store.
        _access = access ?? ToolAccess.Unrestricted;
        _time = time ?? TimeProvider.System;
        _packaged = packaged ?? new RegistryPackagedStartupStore();
    }
}
