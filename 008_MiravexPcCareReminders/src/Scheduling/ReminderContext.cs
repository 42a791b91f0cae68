namespace Miravex.PcCare.Reminders.Scheduling;

/// <summary>
/// The moment a reminder decision is made in: the time, the plan, and what the app and Windows
/// allow right now.
/// </summary>
public sealed record ReminderContext
{
    public required DateTimeOffset Now { get; init; }

    /// <summary>Decides calendar days, overnight hours and cleanup slot times.</summary>
    public required TimeZoneInfo Zone { get; init; }

    public required ReminderAccess Access { get; init; }

    public DateTimeOffset? TrialEndsAt { get; init; }

    /// <summary>True shows reminders in the app; false sends them to Windows.</summary>
    public bool AppInForeground { get; init; }

    public bool Busy { get; init; }

    public bool WindowsAllowsNotifications { get; init; }

    /// <summary>The Windows subscription reminder is due by the upgrade rules.</summary>
    public bool SubscriptionOfferDue { get; init; }

    /// <summary>A support number is known and the person agreed to support offers.</summary>
    public bool SupportOffersAllowed { get; init; }
}
