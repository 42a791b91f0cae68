namespace Miravex.PcCare.Security.Execution;

/// <summary>Runs a tool process, normally or elevated, and reports how it ended.</summary>
public interface IToolRunner
{
    /// <summary>
    /// Cancelling stopWaiting ends only the wait. The result is StoppedWaiting and the tool may
    /// still be running; onStarted reports the process once it exists.
    /// </summary>
    Task<ToolRunResult> RunAsync(ToolCommand command, Action<ToolProcessInfo>? onStarted = null, CancellationToken stopWaiting = default);

    Task<ToolRunResult> RunElevatedAsync(ToolCommand command, bool showWindow = false, Action<ToolProcessInfo>? onStarted = null, CancellationToken stopWaiting = default);
}
