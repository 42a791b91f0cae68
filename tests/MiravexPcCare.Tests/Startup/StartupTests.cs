/*
 * Tests the startup-entry rules: StartupClassifier deciding which entries get a switch,
 * CommandLineParser finding the program in a command, StartupControl writing each kind of switch,
 * and the refusal under a locked plan. Three dictionary-backed classes take the place of the
 * approved-list keys, scheduled tasks and packaged-app states, so a test can read back exactly
 * what StartupControl wrote. The Entry helper builds an enabled current-user Run entry, and each
 * test changes only the fields it is about.
 */
using Microsoft.Win32;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Startup;

namespace Miravex.PcCare.Tests.Startup;

/// <summary>Stands for the StartupApproved keys: what was written, read back from the same place.</summary>
internal sealed class FakeApprovedStore : IStartupApprovedStore
{
    /// <summary>
    /// Keyed by list name and item key only; the hive passed to Read is ignored, so both scopes
    /// share one set of values.
    /// </summary>
    public Dictionary<(string List, string Key), bool> Values { get; } = new();
    /// <summary>
    /// When set, Write throws it before storing anything, so a refused write leaves the earlier
    /// values in place.
    /// </summary>
    public Exception? Refuse { get; set; }
    /// <summary>
    /// Null means the item was never written, as opposed to written as off.
    /// </summary>
    public bool? Read(RegistryHive hive, string list, string itemKey) => Values.TryGetValue((list, itemKey), out var on) ? on : null;
    public void Write(string list, string itemKey, bool enabled, DateTimeOffset now)
    {
        if (Refuse is not null) throw Refuse;
        Values[(list, itemKey)] = enabled;
    }
}

internal sealed class FakeTasks : IStartupTaskSwitch
{
    public Dictionary<string, bool> Tasks { get; } = new();
    /// <summary>
    /// Null for a task path that was never set.
    /// </summary>
    public bool? IsEnabled(string taskPath) => Tasks.TryGetValue(taskPath, out var on) ? on : null;
    public void SetEnabled(string taskPath, bool enabled) => Tasks[taskPath] = enabled;
}

internal sealed class FakePackaged : IPackagedStartupStore
{
    public Dictionary<(string Family, string Task), int> States { get; } = new();
    /// <summary>
    /// Null when no state was stored for that package family and task id.
    /// </summary>
    public int? ReadState(string packageFamilyName, string taskId) => States.TryGetValue((packageFamilyName, taskId), out var s) ? s : null;
    public void WriteState(string packageFamilyName, string taskId, int state) => States[(packageFamilyName, taskId)] = state;
}

public sealed class StartupTests
{
    /// <summary>
    /// Passed to Classify for every entry.
    /// </summary>
    private const string WindowsDir = @"C:\Windows";

    /// <summary>
    /// The default item key "" means "use the name", so a test can still pass null to get an entry
    /// with no item key. Command is the name plus ".exe", and Enabled is always true.
    /// </summary>
    private static StartupEntry Entry(string name, StartupSourceKind source = StartupSourceKind.RegistryRun,
        StartupScope scope = StartupScope.CurrentUser, string? itemKey = "", string? company = null,
        StartupControlKind control = StartupControlKind.WindowsSettings, string location = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run") => new()
    {
        Name = name, Source = source, Scope = scope, Location = location, Command = name + ".exe",
        ItemKey = itemKey == "" ? name : itemKey, CompanyFromFileDetails = company, Control = control, Enabled = true,
    };

    [Fact]
    public void Classifier_offers_a_switch_only_for_the_users_own_entries_windows_can_switch()
    {
        // Shortcut that keeps only the control kind the classifier picks.
        StartupControlKind Kind(StartupEntry e) => StartupClassifier.Classify(e, WindowsDir).Control;

        // The app's own Run value becomes its own control kind with a fixed display name.
        var own = StartupClassifier.Classify(Entry(StartupClassifier.MiravexValueName), WindowsDir);
        Assert.Equal((StartupControlKind.Miravex, "Miravex PC Care"), (own.Control, own.DisplayName));
        Assert.Equal(StartupControlKind.Toggle, Kind(Entry("Chat")));
        // These entries get no switch: one by its name, one because of its company, and a RunOnce
        // entry.
        Assert.Equal(StartupControlKind.None, Kind(Entry("SecurityHealth")));
        Assert.Equal(StartupControlKind.None, Kind(Entry("Guard", company: "NortonLifeLock Inc.")));
        Assert.Equal(StartupControlKind.None, Kind(Entry("Setup", StartupSourceKind.RegistryRunOnce)));
        // All-users entries and entries without an item key keep pointing at Windows settings
        // instead of getting a toggle.
        Assert.Equal(StartupControlKind.WindowsSettings, Kind(Entry("Driver", scope: StartupScope.AllUsers)));
        Assert.Equal(StartupControlKind.WindowsSettings, Kind(Entry("Nameless", itemKey: null)));
        // A packaged app that already has a toggle keeps it.
        Assert.Equal(StartupControlKind.Toggle, Kind(Entry("Store", StartupSourceKind.PackagedApp, control: StartupControlKind.Toggle)));
        // A built-in task keeps its own note and stays without a switch.
        var builtIn = StartupClassifier.Classify(Entry("Task", StartupSourceKind.ScheduledTask, control: StartupControlKind.None) with { ControlNote = "Part of Windows." }, WindowsDir);
        Assert.Equal((StartupControlKind.None, "Part of Windows."), (builtIn.Control, builtIn.ControlNote));
    }

    [Fact]
    public void Command_line_parser_finds_the_program_in_quoted_and_unquoted_commands()
    {
        // A quoted path ends at the closing quote even though it contains a space, and the
        // arguments after it are dropped.
        Assert.Equal(@"C:\My Programs\Driver.exe", CommandLineParser.ExtractExecutable("\"C:\\My Programs\\Driver.exe\" /background"));
        // When the existence check finds nothing, an unquoted command is cut at the first space.
        Assert.Equal(@"C:\Tools\Updater.exe", CommandLineParser.ExtractExecutable(@"  C:\Tools\Updater.exe -tray", _ => false));
        // The existence check confirms that a prefix with spaces is the real program.
        Assert.Equal(@"C:\Program Files\App\run.exe", CommandLineParser.ExtractExecutable(
            @"C:\Program Files\App\run.exe --min", p => p == @"C:\Program Files\App\run.exe"));
        // The shortest existing prefix wins over a shorter one that only looks like a program.
        Assert.Equal(@"C:\a.exe b\c.exe", CommandLineParser.ExtractExecutable(@"C:\a.exe b\c.exe x", p => p.EndsWith(@"c.exe")));
        // A quote that is never closed takes the rest of the text as the path.
        Assert.Equal(@"C:\Open Quote\x.exe", CommandLineParser.ExtractExecutable("\"C:\\Open Quote\\x.exe"));
        // A bare name without an extension is returned as written.
        Assert.Equal("rundll32", CommandLineParser.ExtractExecutable("rundll32 shell32.dll,Control_RunDLL", _ => false));
        // Whitespace alone yields null.
        Assert.Null(CommandLineParser.ExtractExecutable("   "));
    }

    [Fact]
    public void SetEnabled_writes_each_kind_of_switch_where_windows_keeps_it_and_reads_it_back()
    {
        var store = new FakeApprovedStore();
        var tasks = new FakeTasks();
        var packaged = new FakePackaged();
        // The approved store, task switch and packaged store are kept here so each write can be
        // checked in the store it should reach.
        var control = new StartupControl(store, tasks, packaged: packaged);

        // A Run entry is switched off in the "Run" list under its item key, and the result reports
        // success with the new state off.
        var run = control.SetEnabled(Entry("Chat", control: StartupControlKind.Toggle), enabled: false);
        Assert.Equal((true, (bool?)false), (run.Succeeded, run.EnabledNow));
        Assert.False(store.Values[("Run", "Chat")]);

        // A startup-folder entry uses its own list and its file-name item key.
        control.SetEnabled(Entry("Notes", StartupSourceKind.StartupFolder, itemKey: "Notes.lnk", control: StartupControlKind.Toggle), false);
        Assert.False(store.Values[("StartupFolder", "Notes.lnk")]);

        // For a scheduled task, Location is used as the task path.
        control.SetEnabled(Entry("Sync", StartupSourceKind.ScheduledTask, control: StartupControlKind.Toggle, location: @"\Vendor\Sync"), false);
        Assert.False(tasks.Tasks[@"\Vendor\Sync"]);

        // For a packaged app, Location is the package family and ItemKey the task id, and the
        // stored state is DisabledByUser.
        var app = control.SetEnabled(Entry("Player", StartupSourceKind.PackagedApp, itemKey: "PlayerTask", control: StartupControlKind.Toggle, location: "Player_abc"), false);
        Assert.Equal(PackagedStartupState.DisabledByUser, packaged.States[("Player_abc", "PlayerTask")]);
        Assert.Equal((bool?)false, app.EnabledNow);

        // An entry without Windows' own switch is left as it is and says why.
        var settings = control.SetEnabled(Entry("Driver", scope: StartupScope.AllUsers) with { ControlNote = "Use Windows settings." }, false);
        Assert.Equal((false, (bool?)true, "Use Windows settings."), (settings.Succeeded, settings.EnabledNow, settings.Message));
        Assert.DoesNotContain(("Run", "Driver"), store.Values.Keys);

        // A refused write is a result, not a throw, and the state stays as it was.
        store.Refuse = new UnauthorizedAccessException("denied");
        var refused = control.SetEnabled(Entry("Mail", control: StartupControlKind.Toggle), false);
        Assert.Equal((false, (bool?)true), (refused.Succeeded, refused.EnabledNow));
    }

    [Fact]
    public void A_locked_plan_refuses_switching_and_listing_before_anything_is_touched()
    {
        var store = new FakeApprovedStore();
        // The same control, built with LockedPlan.Access.
        var control = new StartupControl(store, new FakeTasks(), LockedPlan.Access, packaged: new FakePackaged());

        // The lock is checked before any store is touched, which is why the store is still empty
        // afterwards.
        var refused = Assert.Throws<ToolsLockedException>(() => control.SetEnabled(Entry("Chat", control: StartupControlKind.Toggle), false));
        Assert.Equal(ToolArea.StartupApps, refused.Area);
        Assert.Empty(store.Values);

        // The returned task is discarded and never awaited, so the assertion passes only if
        // CollectAsync throws synchronously, before handing back a task.
        var inventory = new StartupInventoryService(new QuietLog(), LockedPlan.Access, store, new FakePackaged());
        Assert.Equal(ToolArea.StartupApps,
            Assert.Throws<ToolsLockedException>(() => { _ = inventory.CollectAsync(false, default); }).Area);
    }
}
