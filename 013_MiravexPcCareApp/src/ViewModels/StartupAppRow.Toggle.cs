using Miravex.PcCare.Startup;

namespace Miravex.PcCare.App.ViewModels;

public sealed partial class StartupAppRow
{
    /// <summary>
    /// Whether the switch acts from here: Windows' own switch or PC Care's own entry, and only once the
    /// current state is known, so a switch never claims a state nobody could read.
    /// </summary>
    public bool CanToggle => Entry.Control is StartupControlKind.Toggle or StartupControlKind.Miravex && Entry.Enabled is not null;
}
