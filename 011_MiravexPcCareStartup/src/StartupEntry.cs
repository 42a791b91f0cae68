using System.Text;

namespace Miravex.PcCare.Startup;

/// <summary>
/// How Windows is told to start a program.
/// </summary>
public enum StartupSourceKind
{
    /// <summary>Registry <c>HKCU/HKLM\...\Windows\CurrentVersion\Run</c>.</summary>
    RegistryRun = 0,

    /// <summary>Registry <c>...\RunOnce</c> — runs once, then removes itself.</summary>
    RegistryRunOnce = 1,

    /// <summary>A file or shortcut in the Startup folder.</summary>
    StartupFolder = 2,

    /// <summary>A Task Scheduler task that begins when someone signs in.</summary>
    ScheduledTask = 3,

    /// <summary>A Microsoft Store app that is set to start with Windows.</summary>
    PackagedApp = 4,
}

/// <summary>Who the change would affect.</summary>
public enum StartupScope
{
    /// <summary>
    /// Zero is the default of the enum, so an entry whose scope is never set counts as the current
    /// user only.
    /// </summary>
    CurrentUser = 0,
    /// <summary>
    /// Any value other than CurrentUser is shown as affecting every account, because ScopeDisplay
    /// tests only for CurrentUser.
    /// </summary>
    AllUsers = 1,
}

/// <summary>How the switch for a startup entry is worked.</summary>
public enum StartupControlKind
{
    /// <summary>Windows' own on/off switch for this item.</summary>
    Toggle = 0,

    /// <summary>A setting of this app.</summary>
    Miravex,

    /// <summary>Turning it off has to be done in Windows' own settings page.</summary>
    WindowsSettings,

    /// <summary>There is no way to tell whether it is on.</summary>
    None,
}

/// <summary>
/// One item that starts when Windows starts, however it is registered.
/// </summary>
public sealed record StartupEntry
{
    /// <summary>
    /// What Windows names the item.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Where Windows keeps the registration.
    /// </summary>
    public required StartupSourceKind Source { get; init; }

    /// <summary>
    /// Whether every account on the machine is affected, or only the current one.
    /// </summary>
    public required StartupScope Scope { get; init; }

    /// <summary>
    /// The registry value, the folder, the task name, or the package name.
    /// </summary>
    public required string Location { get; init; }

    /// <summary>
    /// The command line Windows runs.
    /// </summary>
    public required string Command { get; init; }

    /// <summary>
    /// The program the command line starts, or <see langword="null"/> when the command
    /// names nothing of the kind.
    /// </summary>
    public string? TargetPath { get; init; }

    /// <summary>
    /// Whether <see cref="TargetPath"/> is a file that is actually there. <see langword="null"/>
    /// means the command names nothing, so there is nothing to be there.
    /// </summary>
    public bool? TargetExists { get; init; }

    /// <summary>
    /// Who the publisher's company is, as the file itself says.
    /// </summary>
    public string? CompanyFromFileDetails { get; init; }

    /// <summary>
    /// Whether the item currently runs, or <see langword="null"/> when that cannot be
    /// worked out.
    /// </summary>
    public bool? Enabled { get; init; }

    /// <summary>
    /// A caution worth showing next to the checkbox.
    /// </summary>
    public string? Notes { get; init; }

    /// <summary>
    /// How the switch shown next to the item works.
    /// </summary>
    public StartupControlKind Control { get; init; } = StartupControlKind.WindowsSettings;

    /// <summary>
    /// What to say when <see cref="Control"/> is not <see cref="StartupControlKind.Toggle"/>.
    /// </summary>
    public string? ControlNote { get; init; }

    /// <summary>
    /// The key Windows stores the switched-on/switched-off state against, which is not
    /// always the same as <see cref="Name"/>. <see langword="null"/> means the name itself.
    /// </summary>
    public string? ItemKey { get; init; }

    /// <summary>
    /// A stable key for the row, so a second refresh can be matched to the same row.
    /// </summary>
    public string Id => $"{Source}|{Scope}|{Location}|{ItemKey ?? Name}";

    /// <summary>
    /// The friendly name of the program the command line starts, from the file's own
    /// details, or <see langword="null"/> when there is nothing to read.
    /// </summary>
    public string? FriendlyName { get; init; }

    /// <summary>
    /// What to call the item on the list: the friendly name if there is one, otherwise
    /// the bare name Windows uses.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(FriendlyName) ? Name : FriendlyName;

    /// <summary>
    /// What to show against where the item sits, rather than the raw enum constant.
    /// </summary>
    public string SourceDisplay => Source switch
    {
        StartupSourceKind.RegistryRun => "Registry (Run)",
        StartupSourceKind.RegistryRunOnce => "Registry (RunOnce)",
        StartupSourceKind.StartupFolder => "Startup folder",
        StartupSourceKind.ScheduledTask => "Scheduled task at sign-in",
        StartupSourceKind.PackagedApp => "Microsoft Store app",
        _ => Source.ToString(),
    };

    /// <summary>
    /// What to show for the scope, rather than the raw enum constant.
    /// </summary>
    public string ScopeDisplay => Scope != StartupScope.CurrentUser
        ? "All accounts on this PC"
        : "Your account";

    /// <summary>
    /// What to show for the switched-on state.
    /// </summary>
    public string StateDisplay => Enabled switch
    {
        true => "On",
        false => "Off",
        null => "Unknown",
    };

    /// <summary>
    /// This is written out by hand so the output begins with the plain type name and a brace.
    /// PrintMembers returns false when there is nothing to print, and then no extra space goes
    /// before the closing brace, so an empty record prints as "StartupEntry { }".
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();

        // This names the type outright and does not read it from the instance. The record is
        // sealed, so no derived type can need a different name here.
        sb.Append("StartupEntry");
        sb.Append(" { ");
        // PrintMembers writes every public member, including the computed Id, DisplayName,
        // SourceDisplay, ScopeDisplay and StateDisplay. A new public property therefore shows up
        // in this text without any change here.
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append('}');

        return sb.ToString();
    }
}
