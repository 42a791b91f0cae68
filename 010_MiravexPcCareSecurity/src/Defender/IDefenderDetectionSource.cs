namespace Miravex.PcCare.Security.Defender;

/// <summary>
/// Reads Defender's recorded detection history (MSFT_MpThreat + MSFT_MpThreatDetection, WMI-only like every
/// other read here). Split from <see cref="IDefenderStatusSource"/> so a list query can time out and fall back
/// without putting the status read's contract at risk.
/// </summary>
public interface IDefenderDetectionSource
{
    /// <summary>
    /// On a failed query WmiDefenderSource returns an unread, empty history with a message.
    /// </summary>
    DetectionHistory ReadDetections();
}
