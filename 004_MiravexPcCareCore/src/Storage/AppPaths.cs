/*
 * Turns one root folder into fixed locations for the program's log, export and update folders and
 * its JSON state files, each a direct child of that root. The properties only combine strings;
 * folders appear when EnsureCreated runs, and no file is created here.
 */
namespace Miravex.PcCare.Core.Storage;

/// <summary>
/// Where the program keeps its state: one root folder under the user's local application data, with
/// the log, export and update folders and every state file inside it.
/// </summary>
public sealed class AppPaths
{
    /// <summary>
    /// A non-null baseDirectory becomes the root unchanged; only null falls back to Miravex\PcCare
    /// under the user's local application data folder.
    /// </summary>
    public AppPaths(string? baseDirectory)
    {
        Root = baseDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Miravex", "PcCare");
    }

    public string Root { get; }

    public string LogsDirectory => Path.Combine(Root, "Logs");

    public string ExportsDirectory => Path.Combine(Root, "Exports");

    public string UpdatesDirectory => Path.Combine(Root, "Updates");

    /// <summary>
    /// Renaming any of these files hides existing state stored under the old name.
    /// </summary>
    public string SettingsFile => Path.Combine(Root, "settings.json");

    public string HistoryFile => Path.Combine(Root, "history.json");

    public string AccountFile => Path.Combine(Root, "account.json");

    public string AgreementsFile => Path.Combine(Root, "agreements.json");

    public string AlertsFile => Path.Combine(Root, "alerts.json");

    public string DeviceIdFile => Path.Combine(Root, "device-id.json");

    public string InstallationFile => Path.Combine(Root, "installation.json");

    public string LicenseFile => Path.Combine(Root, "license.json");

    public string MessagesFile => Path.Combine(Root, "messages.json");

    public string PlanFile => Path.Combine(Root, "plans.json");

    public string ReminderScheduleFile => Path.Combine(Root, "reminder-ledger.json");

    public string ReminderSettingsFile => Path.Combine(Root, "reminders.json");

    public string RemindersFile => Path.Combine(Root, "upgrade-reminders.json");

    public string ScheduleRunsFile => Path.Combine(Root, "schedule-runs.json");

    public string SecurityFile => Path.Combine(Root, "security.json");

    public string StartupChoiceFile => Path.Combine(Root, "startup.json");

    public string SupportFile => Path.Combine(Root, "support.json");

    /// <summary>
    /// CreateDirectory leaves existing folders alone and creates missing parents, so this can run
    /// repeatedly; the state files are not created here.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(ExportsDirectory);
        Directory.CreateDirectory(UpdatesDirectory);
    }
}
