using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Miravex.PcCare.Security.Execution;

/// <summary>How the wait for a tool ended.</summary>
public enum ToolRunStatus
{
    /// <summary>The tool ran and exited. <see cref="ToolRunResult.ExitCode"/> says how.</summary>
    Exited,
    /// <summary>Windows reported the tool as started, but no ID could be read.</summary>
    StartedWithoutProcessId,
    /// <summary>The elevation prompt was declined.</summary>
    ElevationDeclined,
    /// <summary>PC Care stopped waiting. The tool may still be running.</summary>
    StoppedWaiting,
    /// <summary>The tool couldn't be started at all.</summary>
    FailedToStart,
}

/// <summary>
/// What running one tool reported.
/// </summary>
/// <remarks>
/// <c>Win32Error</c> is set for <see cref="ToolRunStatus.ElevationDeclined"/>
/// and <see cref="ToolRunStatus.FailedToStart"/>, where Windows has a number to give. For
/// <see cref="ToolRunStatus.Exited"/> the number is <see cref="ToolRunResult.ExitCode"/>, because the
/// tool itself has reported that.
/// </remarks>
public sealed record ToolRunResult(
    ToolRunStatus Status,
    int? ExitCode = null,
    string Output = "",
    int? Win32Error = null,
    string? Error = null)
{
    /// <summary>
    /// A run that never started, from the Win32 error Windows returned.
    /// </summary>
    public static ToolRunResult NotStarted(int? win32Error, string error) =>
        new(ToolRunStatus.FailedToStart, Output: "", Win32Error: win32Error, Error: error);
}

/// <summary>
/// Runs a fixed tool to completion with its standard output captured.
/// </summary>
public sealed class ToolRunner : IToolRunner
{
    /// <summary>`ERROR_CANCELLED`: someone declined an elevation prompt.</summary>
    public const int ErrorCancelled = 1223;

    /// <summary>
    /// Starts the tool unelevated with both output streams captured, reporting the process through
    /// started once it runs. Cancelling stopWaiting ends the wait only and leaves the tool running.
    /// </summary>
    public async Task<ToolRunResult> RunAsync(ToolCommand command, Action<ToolProcessInfo>? started, CancellationToken stopWaiting)
    {
        var startInfo = CreateStartInfo(command);
        // Redirecting output requires UseShellExecute to be false, and CreateNoWindow only takes
        // effect when it is false too.
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;

        using var process = new Process { StartInfo = startInfo };

        try
        {
            if (!process.Start())
            {
                return ToolRunResult.NotStarted(null, "Windows didn't start the tool.");
            }
        }
        catch (Win32Exception exception)
        {
            return ToolRunResult.NotStarted(exception.NativeErrorCode, exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            return ToolRunResult.NotStarted(null, exception.Message);
        }
        finally
        {
            // The executable handle is disposed whether or not the start succeeded, so it is never
            // used past this point.
            command.Executable.Dispose();
        }

        // started runs after Start has succeeded, so the process has an ID here; its start time is
        // null if it can't be read.
        started?.Invoke(new ToolProcessInfo(process.Id, TryStartTime(process)));

        var output = new StringBuilder();

        // Both streams are drained as the tool writes, so a tool that fills a pipe buffer can't stall.
        var stdout = PumpAsync(process.StandardOutput, output);
        var stderr = PumpAsync(process.StandardError, output);

        try
        {
            // When stopWaiting is cancelled only the wait ends, and the tool is neither killed nor
            // signalled.
            await process.WaitForExitAsync(stopWaiting);
            // The readers are awaited after exit so the last lines written before exit are in the
            // output.
            await Task.WhenAll(stdout, stderr).WaitAsync(stopWaiting);
        }
        catch (OperationCanceledException)
        {
            // The output is whatever arrived before the wait stopped, and no exit code is given
            // because the tool may still be running.
            return new ToolRunResult(ToolRunStatus.StoppedWaiting, Output: Snapshot(output));
        }

        return new ToolRunResult(ToolRunStatus.Exited, process.ExitCode, Snapshot(output));
    }

    /// <summary>
    /// Starts the tool through the shell with the runas verb, which shows an elevation prompt. No
    /// output can be captured this way, so a result here always has empty output.
    /// </summary>
    public async Task<ToolRunResult> RunElevatedAsync(ToolCommand command, bool showWindow, Action<ToolProcessInfo>? started, CancellationToken stopWaiting)
    {
        var startInfo = CreateStartInfo(command);
        startInfo.UseShellExecute = true;
        // runas needs UseShellExecute to be true; with it false the verb is ignored and no prompt
        // appears.
        startInfo.Verb = "runas";
        startInfo.WindowStyle = showWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return new ToolRunResult(
                ToolRunStatus.ElevationDeclined,
                Win32Error: exception.NativeErrorCode,
                Error: "Administrator approval was declined.");
        }
        catch (Win32Exception exception)
        {
            return ToolRunResult.NotStarted(exception.NativeErrorCode, exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            return ToolRunResult.NotStarted(null, exception.Message);
        }
        finally
        {
            command.Executable.Dispose();
        }

        // With shell execution Start returns null when Windows hands back no process, so there is
        // nothing to wait on.
        if (process is null)
        {
            return ToolRunResult.NotStarted(null, "Windows didn't report the started tool.");
        }

        using (process)
        {
            started?.Invoke(new ToolProcessInfo(process.Id, TryStartTime(process)));

            try
            {
                await process.WaitForExitAsync(stopWaiting);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the wait leaves the elevated tool running, and no exit code is
                // reported.
                return new ToolRunResult(ToolRunStatus.StoppedWaiting);
            }

            int? exitCode;
            // An elevated process may refuse the exit-code query, so the run still counts as
            // exited, just without a code.
            try { exitCode = process.ExitCode; } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { exitCode = null; }

            return new ToolRunResult(ToolRunStatus.Exited, exitCode, "");
        }
    }

    private static ProcessStartInfo CreateStartInfo(ToolCommand command)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = command.Executable.Path,
            WorkingDirectory = Path.GetDirectoryName(command.Executable.Path)!,
        };
        foreach (var argument in command.Arguments)
        {
            // ArgumentList quotes each argument once, so a path with spaces is one argument and a
            // path with a quote or trailing backslash can't split into two or escape the call.
            startInfo.ArgumentList.Add(argument);
        }
        return startInfo;
    }

    private static async Task PumpAsync(StreamReader reader, StringBuilder sink)
    {
        while (true)
        {
            var line = await reader.ReadLineAsync();
            if (line is null)
            {
                return;
            }
            // Both pumps write to one builder at once, so appends and snapshots take its lock.
            lock (sink)
            {
                // Capture stops once about 64K characters have collected, and the line that
                // crosses the limit is still added. Reading carries on so the pipe keeps draining.
                if (sink.Length < 65536)
                {
                    sink.AppendLine(line);
                }
            }
        }
    }

    private static string Snapshot(StringBuilder sink)
    {
        lock (sink)
        {
            return sink.ToString();
        }
    }

    internal static DateTimeOffset? TryStartTime(Process process)
    {
        try
        {
            return new DateTimeOffset(process.StartTime);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // The process may already have exited, or its start time may not be readable.
            return null;
        }
    }
}
