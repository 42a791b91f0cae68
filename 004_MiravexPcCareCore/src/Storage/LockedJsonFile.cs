using System.Text.Json;

namespace Miravex.PcCare.Core.Storage;

/// <summary>
/// One JSON file shared by the app, the scheduled-task process and the elevated helper. Every
/// read-change-write happens under a lock file opened with FileShare.None, which other processes
/// wait on. The lock is not re-entrant.
/// </summary>
public sealed class LockedJsonFile<T> where T : class, new()
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

    private readonly string _path;
    private readonly string _lockPath;

    public LockedJsonFile(string path)
    {
        _path = Path.GetFullPath(path);
        _lockPath = _path + ".lock";
    }

    /// <summary>The stored value; a missing or corrupt file gives a new T.</summary>
    public T Read()
    {
        using FileStream _ = AcquireLock();
        return Load();
    }

    public void Update(Func<T, T> change) =>
        WithLock<bool>(value => (change(value), true));

    /// <summary>
    /// Reads, calls the action and writes the value it returns as Changed, all under the lock. A null
    /// Changed writes nothing.
    /// </summary>
    public TResult WithLock<TResult>(Func<T, (T? Changed, TResult Result)> action)
    {
        using FileStream _ = AcquireLock();
        (T? changed, TResult result) = action(Load());
        if (changed is not null)
        {
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(changed, Options));
        }

        return result;
    }

    private T Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new T();
            }

            return JsonSerializer.Deserialize<T>(File.ReadAllText(_path), Options) ?? new T();
        }
        catch (JsonException)
        {
            return new T();
        }
    }

    private FileStream AcquireLock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_lockPath)!);
        DateTime deadline = DateTime.UtcNow + LockTimeout;
        while (true)
        {
            try
            {
                return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
        }
    }
}
