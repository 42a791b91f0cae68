using System.Text.Json.Serialization;

namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// The person's reminder choices, kept in <c>reminders.json</c>. Compared by value, so an
/// unchanged copy equals the stored one.
/// </summary>
public sealed record ReminderSettings
{
    /// <summary>The three times offered when none has been saved.</summary>
    public static IReadOnlyList<TimeOnly> DefaultCleanupTimes { get; } = [new(10, 0), new(14, 0), new(18, 0)];

    /// <summary>Every optional reminder is switched off.</summary>
    public bool OptionalOff { get; init; }

    /// <summary>Null until the person (or the quiet-hours migration) has chosen.</summary>
    public DoNotDisturbSetting? DoNotDisturb { get; init; }

    [JsonIgnore]
    public bool DoNotDisturbOn => DoNotDisturb?.On == true;

    /// <summary>The legacy quiet-hours window, folded into Do Not Disturb once and then cleared.</summary>
    public TimeOnly? QuietHoursStart { get; init; }
    public TimeOnly? QuietHoursEnd { get; init; }

    /// <summary>A notice left by the migration until the person dismisses it.</summary>
    public string? QuietHoursNotice { get; init; }

    public CleanupReminderMode CleanupMode { get; init; } = CleanupReminderMode.OnceDaily;

    /// <summary>The saved times; empty means the defaults.</summary>
    public IReadOnlyList<TimeOnly> CleanupTimes { get; init; } = [];

    /// <summary>
    /// The times cleanup reminders may come at: none when off, the first time once a day, up to
    /// three otherwise.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<TimeOnly> EffectiveCleanupTimes
    {
        get
        {
            IReadOnlyList<TimeOnly> times = CleanupTimes.Count > 0 ? CleanupTimes : DefaultCleanupTimes;
            return CleanupMode switch
            {
                CleanupReminderMode.Off => [],
                CleanupReminderMode.OnceDaily => [times[0]],
                _ => [.. times.Take(3)],
            };
        }
    }

    /// <summary>The daily cap for trial countdown notices, 0 to 2.</summary>
    public int TrialNoticesPerDay { get; init; } = 1;

    /// <summary>Null follows the plan.</summary>
    public bool? SupportReminders { get; init; }

    public bool HidePaidOffers { get; init; }

    /// <summary>Null until the person has answered.</summary>
    public bool? OpenForOffers { get; init; }

    /// <summary>Nothing is offered until the person has said yes.</summary>
    [JsonIgnore]
    public bool OpenForOffersEffective => OpenForOffers ?? false;

    public DateTimeOffset? ChangedAt { get; init; }
}

/// <summary>
/// Do Not Disturb as chosen: <paramref name="Source"/> is <c>"user"</c> or
/// <c>"quiet_hours_migration"</c>.
/// </summary>
public sealed record DoNotDisturbSetting(bool On, string Source, DateTimeOffset ChangedAt);
