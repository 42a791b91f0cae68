/*
 * Reads and sets a scheduled task's Enabled flag through the late-bound Schedule.Service COM
 * object; both public methods go through WithTask, which connects, finds the task by folder and
 * name, runs the action, then releases the service.
 */
using System.Runtime.InteropServices;

namespace Miravex.PcCare.Startup;

/// <summary>
/// Disable/enable a logon task through the Task Scheduler COM service.
/// </summary>
public sealed class WindowsStartupTaskSwitch : IStartupTaskSwitch
{
    public bool? IsEnabled(string taskPath)
        => WithTask(taskPath, task => (bool?)task.Enabled);

    public void SetEnabled(string taskPath, bool enabled)
        => WithTask<object?>(taskPath, task => { task.Enabled = enabled; return null; });

    private static T WithTask<T>(string taskPath, Func<dynamic, T> action)
    {
        dynamic service = Activator.CreateInstance(
            Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Task Scheduler isn't available."))!;
        try
        {
            service.Connect();
            var slash = taskPath.LastIndexOf('\\');
            var folder = taskPath[..(slash + 1)];
            // For \Vendor\Updater, slash is 7, folder \Vendor\ trims to \Vendor and the name is
            // Updater; \Task or a bare name gives folder \.
            var task = service.GetFolder(folder.Length > 1 ? folder.TrimEnd('\\') : "\\").GetTask(taskPath[(slash + 1)..]);
            return action(task);
        }
        finally
        {
            Marshal.FinalReleaseComObject(service);
        }
    }
}
