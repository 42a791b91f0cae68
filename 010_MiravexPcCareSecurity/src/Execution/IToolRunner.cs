namespace Miravex.PcCare.Security.Execution;

/// <summary>Runs a tool process, normally or elevated, and reports how it ended.</summary>
public interface IToolRunner
{
    /// <summary>
    /// Cancelling stopWaiting ends only the wait. The result is StoppedWaiting and the tool may
    /// still be running; started reports the process once it exists.
    /// </summary>
    Task<ToolRunResult> RunAsync(ToolCommand command, Action<ToolProcessInfo> started, CancellationToken stopWaiting);

    Task<ToolRunResult> RunElevatedAsync(ToolCommand command, bool showWindow, Action<ToolProcessInfo> started, CancellationToken stopWaiting);
}

/// <summary>Why an elevated-tool invocation ended.</summary>
public enum ToolRunStatus
{
    /// <summary>The process started and finished.</summary>
    Exited,

    /// <summary>Windows refused to start it.</summary>
    FailedToStart,

    /// <summary>The UAC prompt was shown and declined.</summary>
    ElevationDeclined,

    /// <summary>We stopped waiting; the tool may still be running.</summary>
    StoppedWaiting
}
