/*
 * Builds a snapshot of everything set to start automatically. It reads the registry Run and
 * RunOnce keys (the current user's hive, plus the machine hive in both the 64-bit and 32-bit
 * views), the per-user and common Startup folders, Task Scheduler tasks with logon or boot
 * triggers, and packaged apps supplied through an injected store. Every reader appends to one
 * shared entry list and writes failures as text into one shared problems list rather than
 * throwing, so one unreadable source doesn't lose the others. Each entry passes through Describe,
 * which adds details from the program file and then classifies it. Collect runs the readers in a
 * fixed order on a thread-pool task and checks cancellation between stages. It then keeps one
 * entry per id, sorts the result and reports how many built-in items it left out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.Startup;

/// <summary>
/// Finds everything that starts automatically when the computer boots or someone signs in:
/// the registry Run and RunOnce keys, the Startup folders, scheduled tasks and Store apps.
/// The place each entry was read from is kept with it.
/// </summary>
public sealed class StartupInventoryService : IStartupInventoryService
{
    /// <summary>
    /// Both hives are opened with these relative paths. For the 32-bit machine view, the
    /// WOW6432Node form appears only in the Location text that ReadRegistry builds.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    /// <summary>
    /// These are compared with the Task Scheduler trigger and action Type values in
    /// ReadScheduledTasks, and TaskEnumHidden is the flag passed to GetTasks.
    /// </summary>
    private const int TaskTriggerBoot = 8;
    private const int TaskTriggerLogon = 9;
    private const int TaskActionExec = 0;
    private const int TaskEnumHidden = 1;

    private readonly IAppLog _log;
    private readonly IToolAccess _access;
    /// <summary>
    /// The approved store supplies the on/off flag for registry and folder entries. The packaged
    /// store is only handed on to PackagedStartupReader.
    /// </summary>
    private readonly IStartupApprovedStore _approved;
    private readonly IPackagedStartupStore _packaged;

    public StartupInventoryService(
        IAppLog log,
        IToolAccess? access = null,
        IStartupApprovedStore? approved = null,
        IPackagedStartupStore? packaged = null)
    {
        _log = log;
        // Any dependency left null falls back to a default, so only the log must be supplied.
        _access = access ?? ToolAccess.Unrestricted;
        _approved = approved ?? new RegistryStartupApprovedStore();
        _packaged = packaged ?? new RegistryPackagedStartupStore();
    }

    public Task<StartupInventory> CollectAsync(
        bool includeBuiltInWindowsTasks, CancellationToken cancellationToken)
    {
        // If Demand throws, the exception comes from CollectAsync itself, because no task has been
        // queued yet.
        _access.Demand(ToolArea.StartupApps);
        // The token can also stop the task before it starts. Once Collect is running, it checks
        // the token itself between stages.
        return Task.Run(() => Collect(includeBuiltInWindowsTasks, cancellationToken), cancellationToken);
    }

    private StartupInventory Collect(bool includeBuiltIn, CancellationToken cancellationToken)
    {
        // Every reader shares these two lists, and the order of the reads below decides which
        // entry survives when ids repeat.
        var entries = new List<StartupEntry>();
        var problems = new List<string>();

        // Registry Run keys.
        ReadRegistry(RegistryHive.CurrentUser, RegistryView.Registry64, RunKey,
            StartupSourceKind.RegistryRun, StartupScope.CurrentUser, entries, problems);
        // The current user's keys are read only in the 64-bit view. The machine keys below are
        // read in both views.
        ReadRegistry(RegistryHive.CurrentUser, RegistryView.Registry64, RunOnceKey,
            StartupSourceKind.RegistryRunOnce, StartupScope.CurrentUser, entries, problems);

        // The machine-wide keys are read in both the 64-bit and the 32-bit registry view.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            ReadRegistry(RegistryHive.LocalMachine, view, RunKey,
                StartupSourceKind.RegistryRun, StartupScope.AllUsers, entries, problems);
            ReadRegistry(RegistryHive.LocalMachine, view, RunOnceKey,
                StartupSourceKind.RegistryRunOnce, StartupScope.AllUsers, entries, problems);
        }

        // Cancellation is only checked between stages (and once per task folder), so a stage
        // already under way finishes first.
        cancellationToken.ThrowIfCancellationRequested();

        // Start-up folders.
        ReadStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            StartupScope.CurrentUser, entries, problems);
        ReadStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            StartupScope.AllUsers, entries, problems);

        cancellationToken.ThrowIfCancellationRequested();

        // Scheduled tasks.
        var hidden = ReadScheduledTasks(includeBuiltIn, entries, problems, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        // Windows Store apps that have asked to start with the computer.
        hidden += ReadPackagedApps(includeBuiltIn, entries, problems);

        // Entries with the same id are listed once.
        var distinct = entries
            .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First());

        // GroupBy keeps first-seen order, so for a repeated id the entry from the earliest read
        // wins. The list is then ordered by scope, then source enum order, then name in the
        // current culture. The last argument counts only the built-in tasks and Windows apps that
        // were left out.
        return new StartupInventory(
            distinct
                .OrderBy(e => e.Scope)
                .ThenBy(e => e.Source)
                .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList(),
            problems,
            DateTimeOffset.Now,
            hidden);
    }

    private void ReadRegistry(RegistryHive hive, RegistryView view, string subKey,
        StartupSourceKind kind, StartupScope scope, List<StartupEntry> entries, List<string> problems)
    {
        var hiveName = hive == RegistryHive.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
        // Example: the 32-bit view of the machine Run key is shown as
        // HKEY_LOCAL_MACHINE\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run. The key is
        // still opened with the plain subKey plus the view.
        var display = hive == RegistryHive.LocalMachine && view == RegistryView.Registry32
            ? subKey.Replace(@"Software\", @"Software\WOW6432Node\", StringComparison.Ordinal)
            : subKey;
        var where = hiveName + "\\" + display;

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(subKey);
            // A missing key is not treated as a problem, and nothing is added to the problems
            // list.
            if (key == null) return;

            foreach (var name in key.GetValueNames())
            {
                // Values that are not strings, and blank commands, are skipped without a note.
                if (key.GetValue(name) is not string command || string.IsNullOrWhiteSpace(command))
                    continue;

                var target = CommandLineParser.ExtractExecutable(command);
                // This chooses which approved-state branch holds the flag: the 32-bit machine view
                // uses "Run32" and everything else uses "Run". RunOnce entries never consult it
                // and are always on.
                var branch = hive == RegistryHive.LocalMachine && view == RegistryView.Registry32
                    ? "Run32" : "Run";

                // The empty value name is shown as "(unnamed)", but ItemKey keeps the empty string
                // so that lookups by name still match the registry.
                entries.Add(Describe(new StartupEntry
                {
                    Name = string.IsNullOrEmpty(name) ? "(unnamed)" : name,
                    Source = kind,
                    Scope = scope,
                    Location = where,
                    Command = command,
                    TargetPath = target,
                    ItemKey = name,
                    // RunOnce items have no switch of their own, so they count as on.
                    Enabled = kind == StartupSourceKind.RegistryRunOnce
                        ? true : _approved.Read(hive, branch, name) ?? true,
                    Notes = kind == StartupSourceKind.RegistryRunOnce
                        ? "Runs once at the next sign-in, then Windows removes it." : null
                }));
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Only security, access and I/O failures are caught. The message names the display
            // path, including WOW6432Node where it applies.
            problems.Add($"Couldn't read {where}: {ex.Message}");
        }
    }

    private void ReadStartupFolder(string? folder, StartupScope scope,
        List<StartupEntry> entries, List<string> problems)
    {
        // An empty path or a missing folder is skipped quietly, without recording a problem.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;

        try
        {
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var filename = Path.GetFileName(path);
                if (filename.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                var command = path;
                var target = path;
                // Shortcuts are reported as what they launch. Example: a target of C:\App\a.exe
                // with arguments /min gives the command "C:\App\a.exe" /min. If there is no
                // target, the command stays as the .lnk path, TargetPath is null and DescribeFile
                // adds no file details.
                if (Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    var (linkTarget, arguments) = ShellLink.Resolve(path);
                    target = linkTarget;
                    command = linkTarget == null ? path
                        : string.IsNullOrEmpty(arguments) ? linkTarget : $"\"{linkTarget}\" {arguments}";
                }

                // The on/off flag is looked up in the hive that matches the scope, under
                // "StartupFolder", by file name with its extension.
                entries.Add(Describe(new StartupEntry
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Source = StartupSourceKind.StartupFolder,
                    Scope = scope,
                    Location = folder,
                    Command = command,
                    TargetPath = target,
                    // The folder's own switch is named after the file it controls.
                    ItemKey = filename,
                    Enabled = _approved.Read(scope == StartupScope.CurrentUser
                        ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
                        "StartupFolder", filename) ?? true
                }));
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            problems.Add($"Couldn't read the Startup folder {folder}: {ex.Message}");
        }
    }

    /// <summary>
    /// dynamic on purpose: the COM type is created from its ProgID at run time, so there is
    /// no interop type for the compiler to check against.
    /// </summary>
    private int ReadScheduledTasks(bool includeBuiltIn, List<StartupEntry> entries,
        List<string> problems, CancellationToken cancellationToken)
    {
        var notShown = 0;       // Windows's own tasks, left out unless asked for
        var blocked = 0;        // folders Windows wouldn't show
        var unreadable = 0;     // one bad task must not stop the rest
        // This is the bare account name. It is matched against the end of a logon trigger's user
        // id.
        var currentUser = Environment.UserName;

        // The variable is declared outside the try so the finally block can release the service
        // object on every path.
        dynamic? service = null;
        try
        {
            var serviceType = Type.GetTypeFromProgID("Schedule.Service");
            // When the ProgID isn't registered, the method records a problem and returns zero; the
            // finally block still runs with service null.
            if (serviceType == null)
            {
                problems.Add("Task Scheduler isn't available, so scheduled tasks aren't listed.");
                return 0;
            }

            service = Activator.CreateInstance(serviceType)!;
            service.Connect();
            // An explicit stack walks the folder tree depth-first from the root without recursion.
            // Each folder pushes its subfolders before its own tasks are read.
            var folders = new Stack<dynamic>();
            folders.Push(service.GetFolder(@"\"));

            while (folders.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var folder = folders.Pop();

                string folderPath = folder.Path;
                // The path is tested by prefix, so every folder below \Microsoft also counts as
                // built in.
                var fromMicrosoft = folderPath.StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase);

                // Subfolders too. Many vendors keep their tasks in their own sub-folder, and
                // reading only the folder already open would hide those from this list.
                try
                {
                    // If listing subfolders fails, the folder is counted as blocked, but its own
                    // tasks are still read.
                    foreach (var sub in folder.GetFolders(0)) folders.Push(sub);
                }
                catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
                {
                    blocked++;
                }

                dynamic tasks;
                // If the tasks can't be listed, the folder is counted as blocked and skipped.
                // Subfolders pushed above are still visited.
                try { tasks = folder.GetTasks(TaskEnumHidden); }
                catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
                {
                    blocked++;
                    continue;
                }

                foreach (var task in tasks)
                {
                    try
                    {
                        dynamic definition = task.Definition;

                        // A task counts only if it starts at logon or at boot.
                        var startsAtLogonOrBoot = false;
                        string? runAs = null;

                        // With several logon triggers, the last user id read wins. If reading it
                        // fails, runAs keeps its earlier value.
                        foreach (var trigger in definition.Triggers)
                        {
                            int t = trigger.Type;
                            if (t == TaskTriggerLogon)
                            {
                                startsAtLogonOrBoot = true;
                                try { runAs = trigger.UserId as string; }
                                catch (COMException) { }
                                continue;
                            }
                            if (t == TaskTriggerBoot) startsAtLogonOrBoot = true;
                        }

                        if (!startsAtLogonOrBoot) continue;

                        // Tasks kept under \Microsoft are Windows's own; they're listed only
                        // when asked for.
                        if (fromMicrosoft && !includeBuiltIn) { notShown++; continue; }

                        string? target = null;
                        var command = "";
                        // Only the first exec action is used. The path has its quotes trimmed and
                        // then environment variables expanded, so "%WINDIR%\x.exe" becomes a full
                        // path under the Windows folder.
                        foreach (var action in definition.Actions)
                        {
                            if ((int)action.Type != TaskActionExec) continue;
                            target = Environment.ExpandEnvironmentVariables(
                                ((string?)action.Path ?? "").Trim('"'));
                            string? args = action.Arguments;
                            command = string.IsNullOrEmpty(args) ? target : $"\"{target}\" {args}";
                            break;
                        }

                        // A task without an exec action keeps a null target, so DescribeFile
                        // leaves it without file details.
                        if (target == null)
                            command = "(runs a Windows component, not a program file)";

                        // Example: with runAs "PC\alice" and user name "alice", the entry gets
                        // CurrentUser scope. A boot-only task, or one with no user id, gets
                        // AllUsers.
                        var whose = !string.IsNullOrEmpty(runAs) && runAs.EndsWith(currentUser, StringComparison.OrdinalIgnoreCase)
                            ? StartupScope.CurrentUser
                            : StartupScope.AllUsers;

                        // Built-in tasks get no switch, so they are listed but can't be toggled
                        // from here.
                        entries.Add(Describe(new StartupEntry
                        {
                            Name = (string)task.Name,
                            Source = StartupSourceKind.ScheduledTask,
                            Scope = whose,
                            Location = (string)task.Path,
                            Command = command,
                            TargetPath = target,
                            ItemKey = (string)task.Name,
                            Enabled = (bool)task.Enabled,
                            Notes = fromMicrosoft ? "Built into Windows." : null,
                            Control = fromMicrosoft ? StartupControlKind.None : StartupControlKind.Toggle
                        }));
                    }
                    catch (Exception ex) when (ex is COMException or UnauthorizedAccessException
                        or RuntimeBinderException)
                    {
                        // RuntimeBinderException covers a member that the dynamic COM object
                        // doesn't expose. Such a task is counted rather than reported on its own.
                        unreadable++;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
        {
            // This is reached when Connect, the root folder or enumeration fails outright. Entries
            // already added stay in the list.
            problems.Add($"Couldn't read scheduled tasks: {ex.Message}");
            _log.Warn($"Scheduled task inventory failed: {ex}");
        }
        finally
        {
            // Only the service object is released explicitly here; folder and task objects are
            // left to the runtime.
            if (service != null) Marshal.FinalReleaseComObject(service);
        }

        // Blocked folders and unreadable tasks are reported together in one message, and neither
        // is added to the returned count.
        if (unreadable > 0 || blocked > 0)
            problems.Add($"Your account can't see the details of {unreadable + blocked} " +
                $"scheduled task item(s). This is normal for tasks owned by other accounts or by Windows itself.");

        return notShown;
    }

    /// <summary>
    /// The Store apps that have asked to start with the computer. Those that are part of
    /// Windows are left out and counted unless they were asked for.
    /// </summary>
    private int ReadPackagedApps(bool includeBuiltIn, List<StartupEntry> entries, List<string> problems)
    {
        var notShown = 0;

        foreach (var entry in PackagedStartupReader.Read(_packaged, problems))
        {
            // A Windows component is counted and skipped unless built-in items were requested.
            if (entry.IsWindowsComponent && !includeBuiltIn) { notShown++; continue; }

            // "Disabled by policy" can't be overridden from here at all, so offer no switch
            // for it and say why, rather than showing a control that does nothing.
            var byPolicy = PackagedStartupState.IsPolicy(entry.State);

            // FriendlyName is set first, so DescribeFile won't replace it with the file
            // description. The publisher is only a fallback: a CompanyName from the file overrides
            // it. Windows components and policy-set states get no switch, and the note says why.
            entries.Add(Describe(new StartupEntry
            {
                Name = entry.DisplayName,
                FriendlyName = entry.DisplayName,
                Source = StartupSourceKind.PackagedApp,
                Scope = StartupScope.CurrentUser,
                Location = entry.PackageFamilyName,
                Command = entry.ExecutablePath ?? $"(Microsoft Store app {entry.PackageFamilyName})",
                TargetPath = entry.ExecutablePath,
                CompanyFromFileDetails = entry.Publisher,
                ItemKey = entry.TaskId,
                Enabled = PackagedStartupState.IsOn(entry.State),
                Control = entry.IsWindowsComponent ? StartupControlKind.None
                        : byPolicy ? StartupControlKind.None : StartupControlKind.Toggle,
                ControlNote = entry.IsWindowsComponent ? "Part of Windows."
                        : byPolicy ? "Set by your organization, so it can't be changed here." : null
            }));
        }

        return notShown;
    }

    /// <summary>
    /// Fills in what the program file says about the entry, then classifies it.
    /// </summary>
    private static StartupEntry Describe(StartupEntry entry)
    {
        // The classifier receives the entry with its file details, existence flag and notes
        // already filled in, along with the Windows folder path.
        entry = DescribeFile(entry);

        return StartupClassifier.Classify(entry,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows));
    }

    private static StartupEntry DescribeFile(StartupEntry entry)
    {
        // Entries with no target path, such as Store apps without an executable or tasks without
        // an exec action, are returned unchanged.
        if (string.IsNullOrWhiteSpace(entry.TargetPath)) return entry;

        var file = entry.TargetPath;

        bool exists;
        // If the existence check throws, the entry is returned as it was and TargetExists is not
        // set at all.
        try { exists = File.Exists(file); }
        catch (Exception ex) when (ex is ArgumentException or IOException) { return entry; }

        string? publisher = null, title = null;
        if (exists)
        {
            // FileVersionInfo reads the version resource without running the program.
            try
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                // Blank version fields become null, so a company name supplied earlier survives
                // the merge below.
                publisher = string.IsNullOrWhiteSpace(info.CompanyName) ? null : info.CompanyName.Trim();
                title = string.IsNullOrWhiteSpace(info.FileDescription) ? null : info.FileDescription.Trim();
            }
            catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException)
            {
                // Leave the file details unresolved.
            }
        }

        // The with-expression returns a changed copy. Example: Notes "Built into Windows." for a
        // missing file become "Built into Windows. The program file it points to wasn't found."
        return entry with
        {
            TargetExists = exists,
            CompanyFromFileDetails = publisher ?? entry.CompanyFromFileDetails,
            // The file description, when no friendly name is known yet.
            FriendlyName = entry.FriendlyName ?? title,
            Notes = exists
                ? entry.Notes
                : AppendNote(entry.Notes, "The program file it points to wasn't found.")
        };
    }

    /// <summary>
    /// Notes are joined with a single space, and a null or empty existing note yields just the new
    /// one.
    /// </summary>
    private static string AppendNote(string? existing, string note) =>
        string.IsNullOrEmpty(existing) ? note : existing + " " + note;
}
