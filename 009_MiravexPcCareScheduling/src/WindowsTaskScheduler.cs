using System;
using System.IO;
using System.Runtime.InteropServices;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Scheduling;

/// <summary>
/// The Task Scheduler over the classic <c>Schedule.Service</c> COM API, late-bound. Tasks live in the
/// root folder and are registered to run with the registering user's interactive logon token.
/// </summary>
public sealed class WindowsTaskScheduler : IScheduledTaskService
{
    // TASK_CREATE_OR_UPDATE for ITaskFolder.RegisterTask
    private const int TaskCreateOrUpdate = 6;

    // TaskLogonType.InteractiveToken — the task runs as the registering user, when they are signed in.
    private const int TaskLogonInteractiveToken = 3;

    // The zero DateTime means "never" for the classic API.
    private static readonly DateTime NeverRun = new(1899, 12, 30);

    private readonly IAppLog _log;

    public WindowsTaskScheduler(string taskName, IAppLog log)
    {
        TaskName = taskName;
        _log = log;
    }

    /// <summary>The cleanup task's name under <c>\</c>, for one owner's SID.</summary>
    public static string CleanupTaskName(string userSid) => $"Miravex PC Care maintenance ({userSid})";

    /// <summary>The notifications task's name under <c>\</c>, for one owner's SID.</summary>
    public static string NotificationsTaskName(string userSid) => $"Miravex PC Care notifications ({userSid})";

    public string TaskName { get; }

    public void Register(string taskXml) => WithService(service =>
    {
        dynamic folder = service.GetFolder("\\");
        // Create-or-update lets a second registration replace the existing definition under the
        // same name instead of failing on a duplicate.
        folder.RegisterTask(TaskName, taskXml, TaskCreateOrUpdate, null, null, TaskLogonInteractiveToken, null);
        _log.Info($"Registered scheduled task '{TaskName}'.");
        return 0;
    });

    public void Unregister() => WithService(service =>
    {
        dynamic folder = service.GetFolder("\\");
        try
        {
            folder.DeleteTask(TaskName, 0);
            _log.Info($"Removed scheduled task '{TaskName}'.");
        }
        catch (COMException ex) when (IsNotFound(ex))
        {
            // Already gone — unregistering is idempotent.
        }
        catch (FileNotFoundException)
        {
            // Already gone.
        }

        return 0;
    });

    public ScheduledTaskStatus GetStatus() => WithService(service =>
    {
        dynamic folder = service.GetFolder("\\");
        dynamic task;
        try
        {
            task = folder.GetTask(TaskName);
        }
        catch (COMException ex) when (IsNotFound(ex))
        {
            // A missing task is a normal state here rather than an error, so status reads never
            // throw for a task that was never registered.
            return new ScheduledTaskStatus(ScheduledTaskState.NotRegistered, null, null, null);
        }
        catch (FileNotFoundException)
        {
            return new ScheduledTaskStatus(ScheduledTaskState.NotRegistered, null, null, null);
        }

        // The COM properties arrive as object through dynamic binding; the casts pin them to int
        // and DateTime so the switch and comparisons below are statically typed.
        int state = (int)task.State;
        DateTime lastRun = (DateTime)task.LastRunTime;
        int lastResult = (int)task.LastTaskResult;
        DateTime nextRun = (DateTime)task.NextRunTime;

        return new ScheduledTaskStatus(
            state switch
            {
                1 => ScheduledTaskState.Disabled,
                2 => ScheduledTaskState.Queued,
                3 => ScheduledTaskState.Ready,
                4 => ScheduledTaskState.Running,
                _ => ScheduledTaskState.Unknown,
            },
            lastRun > NeverRun ? lastRun : null,
            lastResult,
            nextRun > NeverRun ? nextRun : null);
    });

    public void RunNow() => WithService(service =>
    {
        dynamic folder = service.GetFolder("\\");
        // Unlike GetStatus, a missing task is not caught here; running an unregistered task
        // surfaces the not-found fault to the caller.
        dynamic task = folder.GetTask(TaskName);
        task.Run(null);
        return 0;
    });

    public void Validate(string taskXml) => WithService(service =>
    {
        // Zero is the only flags value NewTask accepts; the definition is never registered, so
        // validation leaves the scheduler unchanged.
        dynamic definition = service.NewTask(0);
        // The scheduler checks the XML when it is loaded into a task definition; a fault there is a
        // malformed document, surfaced as a COMException to the caller.
        definition.XmlText = taskXml;
        return 0;
    });

    /// <summary>
    /// Runs <paramref name="action"/> against a connected Task Scheduler service, then releases the COM
    /// object. Throws <see cref="InvalidOperationException"/> when the Scheduler COM API isn't registered.
    /// </summary>
    private static T WithService<T>(Func<dynamic, T> action)
    {
        Type serviceType = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("Windows Task Scheduler isn't available on this PC.");
        dynamic service = Activator.CreateInstance(serviceType)!;
        try
        {
            // Connect with no arguments binds to the local machine as the current user, which
            // every operation below relies on.
            service.Connect();
            return action(service);
        }
        finally
        {
            // FinalReleaseComObject drops every reference the runtime holds on the service, so the
            // dynamic value must not be touched after action returns; anything action returns
            // should be plain data, not a live COM object.
            Marshal.FinalReleaseComObject(service);
        }
    }

    /// <summary>
    /// Whether a COM fault reports a missing task: <c>ERROR_FILE_NOT_FOUND</c> or
    /// <c>ERROR_PATH_NOT_FOUND</c> as an HRESULT.
    /// </summary>
    private static bool IsNotFound(COMException ex) =>
        ex.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003);
}
