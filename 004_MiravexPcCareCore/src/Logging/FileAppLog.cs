using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Core.Logging;

/// <summary>
/// Appends time-stamped lines to a daily file in the logs folder. Other processes may write the same
/// file, so each line is appended under a short retry; a failure to log is dropped, never thrown.
/// </summary>
public sealed class FileAppLog : IAppLog
{
    private readonly string _directory;
    private readonly string _source;
    private readonly object _gate = new();

    public FileAppLog(AppPaths paths, string source)
    {
        _directory = paths.LogsDirectory;
        _source = source;
    }

    public void Info(string message) => Write("INFO", message, null);

    public void Warn(string message) => Write("WARN", message, null);

    public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private void Write(string level, string message, Exception? exception)
    {
        DateTimeOffset now = DateTimeOffset.Now;
        string line = $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} [{_source}] {message}"
            + (exception is null ? "" : Environment.NewLine + exception) + Environment.NewLine;
        string file = Path.Combine(_directory, $"pccare-{now:yyyyMMdd}.log");

        lock (_gate)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(_directory);
                    using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
                    using var writer = new StreamWriter(stream);
                    writer.Write(line);
                    return;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Thread.Sleep(10);
                }
            }
        }
    }
}
