using System.Diagnostics;

namespace Miravex.PcCare.Startup;

public sealed class RunningApps : IRunningApps
{
    public RunningAppInfo Find(string programPath)
    {
        var processes = Matching(programPath);
        try
        {
            var withWindow = processes.Count(p => SafeHasWindow(p));
            return new RunningAppInfo(processes.Count, withWindow);
        }
        finally
        {
            // Every matched process is disposed even if counting throws, since each holds an OS
            // handle.
            processes.ForEach(p => p.Dispose());
        }
    }

    public async Task<CloseAppOutcome> RequestCloseAsync(string programPath, TimeSpan wait, CancellationToken cancellationToken)
    {
        var processes = Matching(programPath);
        try
        {
            if (processes.Count == 0) return CloseAppOutcome.NotRunning;

            var requested = 0;
            foreach (var p in processes.Where(SafeHasWindow))
            {
                // CloseMainWindow only posts a close message; false means it was not delivered, so
                // that copy is not counted as asked.
                try { if (p.CloseMainWindow()) requested++; }
                catch (InvalidOperationException) { }
            }
            // No process could be asked to close (windowless host): don't claim success.
            if (requested == 0) return CloseAppOutcome.NoWindow;

            // The wait is measured from after the close requests; polls run every 500 ms, so a 2 s
            // wait gives about four checks before StillRunning.
            var deadline = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < deadline)
            {
                // Cancellation surfaces as an exception from Delay rather than as an outcome; the
                // finally still disposes the snapshot.
                await Task.Delay(500, cancellationToken);
                var still = Matching(programPath);
                // A successful poll returns without disposing the polled list; the outer finally
                // only disposes the original snapshot.
                if (still.Count == 0) return CloseAppOutcome.Closed;
                still.ForEach(p => p.Dispose());
            }
            return CloseAppOutcome.StillRunning;
        }
        finally
        {
            processes.ForEach(p => p.Dispose());
        }
    }

    // HasExited / MainWindowHandle throw for a process that exited between enumeration and this
    // call (e.g. it quit during the Delay); treat a vanished process as "no window".
    private static bool SafeHasWindow(Process p)
    {
        try { return !p.HasExited && p.MainWindowHandle != IntPtr.Zero; }
        catch (InvalidOperationException) { return false; }
    }

    // Match processes by executable path (not just name), so an unrelated app that happens to
    // share the image name can't be counted or closed. Processes we can't read are skipped.
    private static List<Process> Matching(string programPath)
    {
        var name = Path.GetFileNameWithoutExtension(programPath);
        var result = new List<Process>();
        foreach (var p in Process.GetProcessesByName(name))
        {
            string? path = null;
            try { path = p.MainModule?.FileName; }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
            {
                // Can't read it — most likely a different account's process, which we can't
                // signal anyway.
            }
            // Both paths are normalised and compared case-insensitively, so relative input or
            // differing case still match the same file.
            if (path is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(programPath), StringComparison.OrdinalIgnoreCase))
                result.Add(p);
            else
                p.Dispose();
        }
        return result;
    }
}
