using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.Reminders.Scheduling;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// One reminder banner: its category, wording and the commands behind its buttons.
/// </summary>
public sealed class ReminderBanner
{
    public required ReminderCategory Category { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }

    /// <summary>
    /// One quiet line under the wording and above the buttons (a blank one shows nothing).
    /// </summary>
    public string? Detail { get; init; }

    public required string PrimaryLabel { get; init; }
    public required ICommand PrimaryCommand { get; init; }

    public string? SecondaryLabel { get; init; }
    public ICommand? SecondaryCommand { get; init; }
    public string? TertiaryLabel { get; init; }
    public ICommand? TertiaryCommand { get; init; }
    public required ICommand CloseCommand { get; init; }

    /// <summary>Opens the settings for this banner's <see cref="ReminderCategory"/>.</summary>
    public ICommand? SettingsCommand { get; init; }

    public bool HasSettings => SettingsCommand is not null;

    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    /// <summary>
    /// Visibility follows the label alone. A label without a command still shows a button, and a
    /// command without a label shows none.
    /// </summary>
    public bool HasSecondary => SecondaryLabel is not null;

    public bool HasTertiary => TertiaryLabel is not null;

    /// <summary>
    /// Title and body together, for screen readers.
    /// </summary>
    public string AccessibleName => Title + " " + Body;
}
