/*
 * Serializes maintenance across processes with a named semaphore of count one, which the Local\
 * prefix scopes to the current Windows session. TryAcquire waits up to the timeout and returns a
 * holder only when it took the slot; otherwise it returns null. Disposing the holder gives the
 * slot back and closes the handle.
 */
using System.Security.Principal;

namespace Miravex.PcCare.Core.Concurrency;

public interface ISecurityActivity
{
    bool IsSecurityOperationActive { get; }

    DateTimeOffset? LastThreatReportedAt { get; }
}

public sealed class NoSecurityActivity : ISecurityActivity
{
    public static readonly NoSecurityActivity Instance = new();

    public bool IsSecurityOperationActive => false;

    public DateTimeOffset? LastThreatReportedAt => null;
}

public sealed class MaintenanceLock : IDisposable
{
    private readonly Semaphore _semaphore;
    private bool _held;

    private MaintenanceLock(Semaphore semaphore)
    {
        _semaphore = semaphore;
        _held = true;
    }

    public static MaintenanceLock? TryAcquire(
        TimeSpan timeout,
        string name = @"Local\MiravexPcCare-Maintenance")
    {
        var semaphore = new Semaphore(1, 1, name);
        if (semaphore.WaitOne(timeout))
        {
            return new MaintenanceLock(semaphore);
        }

        semaphore.Dispose();
        return null;
    }

    public void Dispose()
    {
        // _held makes a repeat Dispose skip Release, so the slot is returned only once.
        if (_held)
        {
            _held = false;
            _semaphore.Release();
        }

        _semaphore.Dispose();
    }
}
