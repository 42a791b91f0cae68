using System.Security.Principal;

namespace Miravex.PcCare.Core.Security;

/// <summary>The current Windows account and whether this process runs elevated.</summary>
public static class ProcessElevation
{
    /// <summary>The account's SID, which names the per-user scheduled tasks.</summary>
    public static string CurrentUserSid()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value
            ?? throw new InvalidOperationException("The current user's SID could not be read.");
    }

    public static bool IsElevated()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
