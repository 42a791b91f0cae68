namespace Miravex.PcCare.Security.Defender;
/// <summary>
/// Microsoft Defender Antivirus's own record of what it has detected on this PC.
/// </summary>
/// <param name="Available">Whether the record could be read at all.</param>
/// <param name="Detections">Defender's own record of what it has seen.</param>
/// <param name="Problem">When <paramref name="Available"/> is false: why the record couldn't be read.</param>
public sealed record DetectionHistory(
    bool Available,
    IReadOnlyList<DefenderDetection> Detections,
    string? Problem);
