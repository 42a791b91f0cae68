namespace Miravex.PcCare.Controls;

/// <summary>
/// A snapshot of the cameras on this PC and whether Windows lets apps use them.
/// </summary>
public sealed record CameraStatus(ControlAvailability Availability,
                                  IReadOnlyList<CameraInfo> Cameras,
                                  bool? AppsMayUseCamera,
                                  bool ManagedByOrganization,
                                  string Detail);

/// <summary>
/// One camera device. IsEnabled is false when it is turned off in Windows (Device Manager or Camera settings).
/// </summary>
public sealed record CameraInfo(string Name, bool IsEnabled);
