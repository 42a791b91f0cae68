using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Reminders.Startup;

/// <summary>
/// The start-with-Windows switch as the person set it: the entry itself, and a record of the choice
/// (<c>startup.json</c>) to report with the other preferences.
/// </summary>
public sealed class StartupPreference(StartWithWindows startup, LockedJsonFile<StartupChoice> choice, TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public StartupState State => startup.State;

    /// <summary>The last choice made; null when none has been.</summary>
    public StartupChoice? Choice => choice.Read() is { Enabled: not null } c ? c : null;

    /// <summary>
    /// Writes or removes the entry, records the choice, and returns the state that results, which
    /// may be <see cref="StartupState.OffInWindows"/>. A registry refusal throws before
    /// anything is recorded.
    /// </summary>
    public StartupState Set(bool on)
    {
        if (on)
        {
            startup.Enable();
        }
        else
        {
            startup.Disable();
        }
        DateTimeOffset now = _time.GetUtcNow();
        choice.Update(_ => new StartupChoice { Enabled = on, Source = "settings", ChangedAt = now });
        return startup.State;
    }
}

/// <summary>A start-with-Windows choice: whether, where it was made, and when.</summary>
public sealed record StartupChoice
{
    public bool? Enabled { get; init; }
    public string? Source { get; init; }
    public DateTimeOffset? ChangedAt { get; init; }
}
