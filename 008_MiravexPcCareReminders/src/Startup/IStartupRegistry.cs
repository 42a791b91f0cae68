namespace Miravex.PcCare.Reminders.Startup;

/// <summary>
/// The per-user place Windows keeps the programs it starts at logon. A
/// registry, not a service, because a value is all a program needs to put
/// itself there — and all anyone needs to take it back out.
/// </summary>
public interface IStartupRegistry
{
    /// <summary>
    /// The command Windows will run at logon, exactly as it was written,
    /// including its quotes and every argument. Null when there is no entry.
    /// </summary>
    string? GetRunValue(string name);

    /// <summary>
    /// Writes the command. The command is given quoted where quotes are needed;
    /// this does not quote for the reader, because it cannot know what a
    /// correct command is for any file it has not seen.
    /// </summary>
    void SetRunValue(string name, string command);

    /// <summary>
    /// Removing an entry that is not there is nothing to do, not a failure.
    /// </summary>
    void DeleteRunValue(string name);

    /// <summary>
    /// Whether Windows has approved the program in its own "Apps that can
    /// start automatically" list, which is what the person does in Settings.
    /// Null when there is no approved-list entry at all — and then there is no
    /// start delay either, so the approval is not what is stopping it.
    /// </summary>
    bool? IsApprovedByWindows(string name);
}
