using System;

namespace Miravex.PcCare.Startup;

/// <summary>
/// Where the Microsoft-Store startup switches are kept.
/// </summary>
public interface IPackagedStartupStore
{
    /// <summary>
    /// How a packaged app's startup switch is set for one task.
    /// </summary>
    /// <returns>
    /// The number Windows filed it under, or <see langword="null"/> when it was never
    /// touched — which is not the same as off.
    /// </returns>
    /// <exception cref="UnauthorizedAccessException">Windows refused to show it.</exception>
    int? ReadState(string packageFamilyName, string taskId);

    /// <summary>
    /// Sets a packaged app's startup switch for one task.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">Windows refused to keep it.</exception>
    /// <exception cref="InvalidOperationException">Windows holds no record for the app.</exception>
    void WriteState(string packageFamilyName, string taskId, int state);
}
