namespace Miravex.PcCare.Controls;

/// <summary>
/// Reads the cameras installed on this PC and whether Windows lets apps use them.
/// </summary>
public interface ICameraStatusReader
{
    /// <summary>
    /// Callers act only when Availability is Available; the rest go through PcControls.Explain for
    /// the sentence shown.
    /// </summary>
    Task<CameraStatus> GetAsync();
}
