using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Tests;

/// <summary>A log that keeps nothing, for the services the tests build.</summary>
internal sealed class QuietLog : IAppLog
{
    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message, Exception? exception = null) { }
}

/// <summary>A plan without a trial or subscription; <see cref="Access"/> is the gate the program builds on it.</summary>
internal sealed class LockedPlan : IEntitlementService
{
    public static IToolAccess Access => new EntitlementToolAccess(new LockedPlan());
    public Entitlement Current => Entitlement.Locked;
    public event EventHandler? Changed { add { } remove { } }
}
