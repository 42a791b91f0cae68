namespace Miravex.PcCare.Licensing;

/// <summary>
/// This machine's device identity for license claims.
/// Abstracted so tests can fake the hardware.
/// </summary>
public interface IDeviceIdentity
{
    /// <summary>The current device id.</summary>
    string DeviceHash { get; }

    /// <summary>
    /// The previous device id when this machine's identity changed, so the server can re-pin the
    /// new one; <c>null</c> on the normal path.
    /// </summary>
    string? PreviousDeviceHash => null;

    /// <summary>
    /// A descriptive label sent for convenience only. Null if unavailable.
    /// </summary>
    string? DeviceLabel => null;
}
