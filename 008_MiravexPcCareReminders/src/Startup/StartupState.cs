namespace Miravex.PcCare.Reminders.Startup;

/// <summary>
/// What the toggle in Control Center should show. Three, not two, because
/// <see cref="OffInWindows"/> is not a state we chose: the entry is fine and
/// Windows has decided, under a name we did not give it, not to start it.
/// Presenting that as plain "off" would put the wrong remedy before the
/// person — re-enabling, when the thing that stopped them is in Windows'
/// Startup settings.
/// </summary>
public enum StartupState
{
    /// <summary>
    /// The entry is live and Windows approves it. The background process then
    /// watches for another process of the same name and backs off, so there
    /// are not two notifiers for one person — which is why this needs no
    /// per-process switch of its own.
    /// </summary>
    On,

    /// <summary>
    /// No entry. The background process stays closed until the next time the
    /// person opens PC Care, which depends on Task Scheduler's logon trigger
    /// rather than on anything this app keeps running.
    /// </summary>
    Off,

    /// <summary>
    /// The entry exists and looks right, but the approved-list entry says
    /// Windows is not running it.
    /// </summary>
    OffInWindows,
}
